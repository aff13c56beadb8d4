using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultProjectKit
{
    /// <summary>The source of condition tags that a layout is handed (the project).</summary>
    public partial interface IConditionTagProvider
    {
    }

    /// <summary>A documentation project: the project file and the files it names.</summary>
    public partial class CatapultProject : IConditionTagProvider
    {
        public IUrl SourceUrl { get; private set; }
        /// <summary>The project's folder; project links are relative to it.</summary>
        public IUrl BaseUrl { get; private set; }
        public XmlDocument Document { get; private set; }
        public List<CatapultTarget> Targets { get; } = new List<CatapultTarget>();
        /// <summary>Variables by long name, "Set.Name".</summary>
        public Dictionary<string, VariableDefinition> Variables { get; } = new Dictionary<string, VariableDefinition>();
        /// <summary>All glossary files of the project merged into one.</summary>
        public CatapultGlossaryFile Glossary { get; private set; }
        /// <summary>Rows of the relationship tables; each row lists topics (path only) related to each other.</summary>
        public List<List<IUrl>> Relationships { get; } = new List<List<IUrl>>();
        public List<MicroContentEntry> MicroContent { get; } = new List<MicroContentEntry>();

        public static CatapultProject Load(string path)
        {
            CatapultProject project = new CatapultProject();
            project.SourceUrl = new Url(Path.GetFullPath(path));
            project.BaseUrl = project.SourceUrl.ToFolder();
            project.Document = new XmlDocument();
            project.Document.Load(project.SourceUrl.ToFileSystemPath());
            project.Glossary = new CatapultGlossaryFile(project);
            foreach (XmlNode node in project.Document.DocumentElement.ChildNodes)
            {
                XmlElement e = node as XmlElement;
                if (e == null)
                {
                    continue;
                }
                IUrl url = project.ResolveLocalLink(e.GetAttribute("File"));
                switch (e.LocalName)
                {
                    case "Target":
                        CatapultTarget target = new CatapultTarget(project);
                        target.Load(url);
                        project.Targets.Add(target);
                        break;
                    case "VariableSet":
                        project.LoadVariableSet(url);
                        break;
                    case "Glossary":
                        project.Glossary.Load(url);
                        break;
                    case "RelationshipTable":
                        project.LoadRelationshipTable(url);
                        break;
                    case "MicroContent":
                        MicroContentEntry.LoadFile(project, url, project.MicroContent);
                        break;
                }
            }
            return project;
        }

        public VariableDefinition LookupVariable(string longName)
        {
            VariableDefinition v;
            return longName != null && Variables.TryGetValue(longName, out v) ? v : null;
        }

        /// <summary>The merged glossary; every target uses all glossaries of the project.</summary>
        public CatapultGlossaryFile GetMergedGlossary(CatapultTarget target)
        {
            return Glossary;
        }

        /// <summary>The target's master TOC, loaded; null when it names none.</summary>
        public CatapultTocFile GetPrimaryToc(CatapultTarget target)
        {
            IUrl url = target.MasterToc;
            if (url == null)
            {
                return null;
            }
            CatapultTocFile toc = new CatapultTocFile(this);
            toc.Load(url);
            return toc;
        }

        public CatapultTarget LookupTarget(string name)
        {
            return Targets.Find(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A link of a project file (TOC, target, glossary ...): relative to the project folder unless absolute.</summary>
        public IUrl ResolveLocalLink(string link)
        {
            return link == null ? null : new Url(link).ToAbsolute(BaseUrl);
        }

        public IUrl ResolveUrl(string link)
        {
            return ResolveLocalLink(link);
        }

        public IUrl GetMasterStylesheetUrl(CatapultTarget target)
        {
            string link = target?.LookupAttribute("MasterStylesheet") ?? Document.DocumentElement.GetAttribute("MasterStylesheet");
            return string.IsNullOrEmpty(link) ? null : ResolveLocalLink(link);
        }

        /// <summary>True when the master stylesheet does not replace the topics' own stylesheets.</summary>
        public bool GetLocalStylesheetOverride(CatapultTarget target)
        {
            string value = target?.LookupAttribute("OverrideLocalStylesheets") ?? Document.DocumentElement.GetAttribute("OverrideLocalStylesheets");
            return value == "true";
        }

        internal static XmlElement LoadRoot(IUrl url)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(url.ToFileSystemPath());
            return doc.DocumentElement;
        }

        private void LoadVariableSet(IUrl url)
        {
            string set = url.NameWithoutExtension;
            foreach (XmlElement e in LoadRoot(url).GetElementsByTagName("Variable"))
            {
                VariableDefinition v = new VariableDefinition(set, e.GetAttribute("Name"), e.GetAttribute("Value"));
                Variables[v.LongName] = v;
            }
        }

        private void LoadRelationshipTable(IUrl url)
        {
            foreach (XmlElement row in LoadRoot(url).GetElementsByTagName("Row"))
            {
                List<IUrl> topics = new List<IUrl>();
                foreach (XmlElement topic in row.GetElementsByTagName("Topic"))
                {
                    topics.Add(ResolveLocalLink(topic.GetAttribute("Link")).ToPathOnly());
                }
                Relationships.Add(topics);
            }
        }
    }

    /// <summary>A target: the root element's attributes are its options.</summary>
    public partial class CatapultTarget
    {
        public CatapultTarget(CatapultProject project)
        {
            Project = project;
        }

        public CatapultProject Project { get; }
        public IUrl SourceUrl { get; private set; }
        public XmlNode XmlRoot { get; private set; }

        public string Name => LookupAttribute("Name") ?? SourceUrl.NameWithoutExtension;
        public string OutputFile => LookupAttribute("OutputFile");
        public bool EmbedImages => LookupAttribute("EmbedImages") == "true";
        public PreserveTrackedChangesType PreserveTrackedChanges =>
            LookupAttribute("PreserveTrackedChanges") == "true" ? PreserveTrackedChangesType.Yes : PreserveTrackedChangesType.No;
        /// <summary>The master TOC, resolved; null when the target names none.</summary>
        public IUrl MasterToc => Project.ResolveLocalLink(LookupAttribute("MasterToc"));

        public void Load(IUrl url)
        {
            SourceUrl = url;
            XmlRoot = CatapultProject.LoadRoot(url);
        }

        /// <summary>The value of an option (an attribute of the target's root), or null.</summary>
        public string LookupAttribute(string name)
        {
            XmlAttribute a = XmlRoot.Attributes[name];
            return a == null || a.Value.Length == 0 ? null : a.Value;
        }
    }
}
