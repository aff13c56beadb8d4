/*
 * Models the XML files of a project. FilePath carries where a file comes from and where its output
 * goes; CatapultFile loads one XML document from its source URL and resolves the file's relative
 * links against that file's folder. Its subclasses add stylesheet links for topics, an empty TOC
 * built in memory, and a glossary indexed by term. The remaining classes hold constant names for
 * page types, namespaces, classes and TOC attributes, and VariableDefinition joins a set and a
 * name into the long name that variables are looked up by.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultProjectKit
{
    /// <summary>A file of a build: where it comes from and where it goes.</summary>
    public partial class FilePath
    {
        public IUrl SourceUrl { get; set; }
        public FilePath OutputFile { get; set; }
        public FilePath OutputLink { get; set; }
    }

    /// <summary>An XML file of a project.</summary>
    public partial class CatapultFile : FilePath
    {
        public CatapultFile()
        {
        }

        public CatapultFile(CatapultProject project)
        {
            Project = project;
        }

        public CatapultProject Project { get; }
        public XmlDocument Document { get; set; }
        public XmlNode XmlRoot => Document?.DocumentElement;
        public bool IsExcluded { get; set; }
        /// <summary>The folder relative links of the file resolve against.</summary>
        public IUrl BaseUrl => SourceUrl.ToFolder();

        /// <summary>
        /// SourceUrl is set before loading so BaseUrl works afterwards; Document is replaced before
        /// Load runs, so a missing file or malformed XML throws and leaves an empty document
        /// behind.
        /// </summary>
        public virtual void Load(IUrl url)
        {
            SourceUrl = url;
            Document = new XmlDocument();
            // Only topics keep whitespace-only text nodes, so spacing between inline XHTML
            // elements survives; all other project files load without them.
            Document.PreserveWhitespace = this is CatapultTopicFile;
            Document.Load(url.ToFileSystemPath());
        }
    }

    /// <summary>A topic: XHTML with the TorbeTra namespace.</summary>
    public partial class CatapultTopicFile : CatapultFile
    {
        public const string ExtensionList = "htm;html;xhtml";

        public CatapultTopicFile(CatapultProject project) : base(project)
        {
        }

        public CatapultTopicFile(CatapultProject project, IUrl url) : base(project)
        {
            // The topic is loaded at once, so a bad URL throws from the constructor.
            Load(url);
        }

        /// <summary>The stylesheets the topic links in its head, resolved.</summary>
        public UrlList Stylesheets
        {
            get
            {
                UrlList list = new UrlList();
                foreach (XmlElement link in StylesheetLinks())
                {
                    // Each href resolves against the topic's own folder, e.g. "../css/main.css" in
                    // a topic under /Docs/Content/ gives /Docs/css/main.css; links anywhere in the
                    // document count, not only those in the head.
                    list.Add(new Url(link.GetAttribute("href")).ToAbsolute(BaseUrl));
                }
                return list;
            }
        }

        /// <summary>True when the root says TorbeTra:onlyLocalStylesheets="true" (the master stylesheet is not applied).</summary>
        public bool OnlyLocalStylesheets =>
            Document.DocumentElement.GetAttribute("onlyLocalStylesheets", CatapultConsts.kTorbeTraNamespace) == "true";

        /// <summary>Writes a stylesheet link for each URL into the head, relative to baseUrl; replace drops the old links first.</summary>
        public void AcquireStylesheetLinks(IUrl baseUrl, UrlList stylesheets, bool replace)
        {
            XmlElement root = Document.DocumentElement;
            XmlNode head = null;
            // Only direct children of the root are checked, and when several are named head the
            // last one is used.
            foreach (XmlNode n in root.ChildNodes)
            {
                if (n.LocalName == "head")
                {
                    head = n;
                }
            }
            if (head == null)
            {
                // A missing head is created in the root's namespace and put first, ahead of any
                // body.
                head = root.PrependChild(Document.CreateElement("head", root.NamespaceURI));
            }
            if (replace)
            {
                foreach (XmlElement link in StylesheetLinks())
                {
                    link.ParentNode.RemoveChild(link);
                }
            }
            // Each item is cast to Url, so every entry of stylesheets must be a Url; without
            // replace the new links come after the existing ones.
            foreach (Url url in stylesheets)
            {
                XmlElement link = Document.CreateElement("link", root.NamespaceURI);
                link.SetAttribute("rel", "stylesheet");
                link.SetAttribute("type", "text/css");
                // The href is made relative to baseUrl rather than the topic's folder, so it is
                // right for a file placed in baseUrl's folder; for example /Out/css/a.css against
                // /Out/Content/ gives "../css/a.css".
                link.SetAttribute("href", url.ToRelative(baseUrl).ToString());
                head.AppendChild(link);
            }
        }

        /// <summary>
        /// The matches are copied into a list, because the node list from GetElementsByTagName is
        /// live and removing links while looping over it directly would skip nodes.
        /// </summary>
        private List<XmlElement> StylesheetLinks()
        {
            List<XmlElement> links = new List<XmlElement>();
            foreach (XmlElement link in Document.GetElementsByTagName("link"))
            {
                // rel is compared ignoring case, so "Stylesheet" matches but "alternate
                // stylesheet" does not.
                if (string.Equals(link.GetAttribute("rel"), "stylesheet", StringComparison.OrdinalIgnoreCase))
                {
                    links.Add(link);
                }
            }
            return links;
        }
    }

    /// <summary>A TOC: nested TocEntry elements under CatapultToc.</summary>
    public partial class CatapultTocFile : CatapultFile
    {
        public CatapultTocFile(CatapultProject project) : base(project)
        {
        }

        public static CatapultTocFile CreateTemporary(CatapultProject project)
        {
            CatapultTocFile file = new CatapultTocFile(project);
            file.Document = new XmlDocument();
            // The TOC gets only an empty CatapultToc root and no SourceUrl, so its BaseUrl cannot
            // be used until a source is set.
            file.Document.LoadXml("<CatapultToc/>");
            return file;
        }
    }

    /// <summary>Glossary entries: GlossaryEntry with a Term and SortAs attribute and a Definition (text, or a Link to a topic).</summary>
    public partial class CatapultGlossaryFile : CatapultFile
    {
        public CatapultGlossaryFile(CatapultProject project) : base(project)
        {
        }

        public Dictionary<string, XmlNode> Term2EntryMap { get; } = new Dictionary<string, XmlNode>();

        /// <summary>Loads a glossary file, adding its entries to those already here.</summary>
        public override void Load(IUrl url)
        {
            base.Load(url);
            // Term2EntryMap keeps entries across calls while Document holds only the last file, so
            // a term that appears again replaces the earlier entry. An entry with no Term
            // attribute is stored under the empty string.
            foreach (XmlElement entry in Document.GetElementsByTagName("GlossaryEntry"))
            {
                Term2EntryMap[entry.GetAttribute("Term")] = entry;
            }
        }

        public static string GetSortAs(XmlNode entry)
        {
            // The cast throws when the node is not an element, and a missing SortAs gives an empty
            // string.
            return ((XmlElement)entry).GetAttribute("SortAs");
        }

        public static string GetDefinitionLink(XmlNode entry)
        {
            // Null when the entry has no Definition child, and empty when the Definition has no
            // Link.
            return Definition(entry)?.GetAttribute("Link");
        }

        public static string GetDefinitionInnerText(XmlNode entry)
        {
            return Definition(entry)?.InnerText.Trim();
        }

        /// <summary>A definition link, which like every project link is relative to the project folder.</summary>
        public IUrl ResolveLocalLink(string link, bool unused)
        {
            // The link resolves against the project folder, not the glossary file's folder.
            return Project.ResolveLocalLink(link);
        }

        private static XmlElement Definition(XmlNode entry)
        {
            // The XmlElement indexer returns the first child element named Definition, or null.
            return ((XmlElement)entry)["Definition"];
        }
    }

    /// <summary>Page types of a page layout's pages.</summary>
    public partial class CatapultPageLayoutFile
    {
        public const string NORMAL = "normal";
        public const string LEFT = "left";
        public const string RIGHT = "right";
        public const string FIRST = "first";
        public const string TITLE = "title";
        public const string EMPTY = "empty";
        public const string FIRST_LEFT = "first-left";
        public const string FIRST_RIGHT = "first-right";
        public const string EMPTY_LEFT = "empty-left";
        public const string EMPTY_RIGHT = "empty-right";
    }

    public static partial class CatapultConsts
    {
        public const string kTorbeTraNamespace = "http://www.teltatro.com/TorbeTra";
        public const string kGlossaryPageTermClass = "GlossaryPageTerm";
        public const string kGlossaryPageDefinitionClass = "GlossaryPageDefinition";
        public const string kGlossaryPageHeadingClass = "GlossaryPageHeading";
        public const string kCpaGlossaryHeadings = "mc-glossary-headings";
        public const string kCpaHeadingFormat = "mc-heading-format";
    }

    /// <summary>Attribute names of a TOC entry.</summary>
    public static partial class FrameLink
    {
        public const string kAttrLink = "Link";
        public const string mAttrTitle = "Title";
    }

    /// <summary>A project variable, "Set.Name".</summary>
    public partial class VariableDefinition
    {
        public VariableDefinition(string set, string name, string value)
        {
            Set = set;
            Name = name;
            Value = value;
        }

        public string Set { get; }
        public string Name { get; }
        public string Value { get; set; }
        /// <summary>
        /// A variable named Title in set General gives "General.Title", the key used in the
        /// project's Variables map.
        /// </summary>
        public string LongName => Set + "." + Name;
        public IUrl OutputFile { get; set; }
        public XmlNode VariableNode { get; set; }
        /// <summary>
        /// No formatting is applied; the stored value is returned as it is.
        /// </summary>
        public string FormattedValue => Value;
    }
}
