/*
 * Reads micro content entries, each a phrase paired with a response topic, and selects them for
 * FAQ proxies. LoadFile turns each MicroContentEntry element of a file into an entry and loads its
 * response topic at once. MicroContentProxyModel reads a proxy element's file filter and meta tag
 * query. Select keeps the entries that pass both, and OrderByPhraseInPlace can then sort them.
 * ParseMap parses every "Name=Value;..." string here, so entry tags and query tags are trimmed the
 * same way before they are compared.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultProjectKit
{
    /// <summary>A phrase of a micro content file with its response (an XHTML file) and the topic it links to.</summary>
    public partial class MicroContentEntry
    {
        public IUrl File { get; private set; }
        public string Phrase { get; private set; }
        public CatapultTopicFile Response { get; private set; }
        /// <summary>The linked topic, resolved; null when none.</summary>
        public IUrl Link { get; private set; }
        public Dictionary<string, string> MetaTags { get; private set; }

        /// <summary>Reads the MicroContentEntry elements of a micro content file into list.</summary>
        public static void LoadFile(CatapultProject project, IUrl url, List<MicroContentEntry> list)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(url.ToFileSystemPath());
            // MicroContentEntry elements are found anywhere in the document, not only under the
            // root.
            foreach (XmlElement e in doc.GetElementsByTagName("MicroContentEntry"))
            {
                MicroContentEntry entry = new MicroContentEntry();
                // The file URL is kept so that Select can match entries against a proxy's file
                // filter.
                entry.File = url;
                entry.Phrase = e.GetAttribute("Phrase");
                // A missing Link attribute gives null; a present one, even if empty, is resolved
                // against the project folder.
                entry.Link = e.HasAttribute("Link") ? project.ResolveLocalLink(e.GetAttribute("Link")) : null;
                entry.MetaTags = MicroContentHelper.ParseMap(e.GetAttribute("MetaTags"));
                // The response is loaded at once, so a missing or malformed response file throws
                // and stops this file; the entries already added stay in list.
                entry.Response = new CatapultTopicFile(project, project.ResolveLocalLink(e.GetAttribute("Response")));
                list.Add(entry);
            }
        }
    }

    /// <summary>The settings of a FAQ proxy element.</summary>
    public partial class MicroContentProxyModel
    {
        public enum MicroContentQueryType
        {
            None,
            MetaTag
        }

        public MicroContentQueryType QueryType { get; private set; }
        /// <summary>Meta tag name to value that the entries must carry.</summary>
        public Dictionary<string, string> QueryMetaTagMap { get; private set; }
        /// <summary>The micro content file the proxy reads (resolved path), or null for all.</summary>
        public string Filter { get; private set; }
        public string Skin { get; private set; }
        public bool SortAlphabetically { get; private set; }
        public string ProxyTitle { get; private set; }
        public bool AllowMicroContentStylesheets { get; private set; }

        public void Load(XmlNode proxyNode, IUrl baseUrl)
        {
            XmlElement e = (XmlElement)proxyNode;
            string src = e.GetAttribute("src");
            // src is resolved against baseUrl and reduced to a path string, the same form Select
            // builds from entry.File, so the two can be compared as strings; an empty src gives
            // null, meaning every file.
            Filter = src.Length == 0 ? null : new Url(src).ToAbsolute(baseUrl).ToPathOnly().ToString();
            Skin = e.GetAttribute("skin");
            SortAlphabetically = e.GetAttribute("sortAlphabetically") == "true";
            ProxyTitle = e.GetAttribute("title");
            AllowMicroContentStylesheets = e.GetAttribute("allowMicroContentStylesheets") == "true";
            QueryMetaTagMap = MicroContentHelper.ParseMap(e.GetAttribute("metaTagQuery"));
            // Any parsed meta tag pair makes this a MetaTag query; an empty or unparseable query
            // gives None.
            QueryType = QueryMetaTagMap.Count > 0 ? MicroContentQueryType.MetaTag : MicroContentQueryType.None;
        }
    }

    public static partial class MicroContentHelper
    {
        public static void OrderByPhraseInPlace(List<(string phrase, CatapultTopicFile topicFile)> docs)
        {
            // Phrases are compared by current culture ignoring case, so order can depend on the
            // culture; List.Sort is unstable, so equal phrases may swap.
            docs.Sort((x, y) => string.Compare(x.phrase, y.phrase, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>The responses of the file named by filter (all when null) whose meta tags hold every "Name=Value" of additionalFilter.</summary>
        public static List<(string phrase, CatapultTopicFile topicFile)> Select(IEnumerable<MicroContentEntry> entries,
            string filter, string additionalFilter)
        {
            Dictionary<string, string> required = ParseMap(additionalFilter);
            List<(string phrase, CatapultTopicFile topicFile)> list = new List<(string phrase, CatapultTopicFile topicFile)>();
            foreach (MicroContentEntry entry in entries)
            {
                // The file filter is an exact, case-sensitive string comparison.
                bool match = filter == null || entry.File.ToPathOnly().ToString() == filter;
                foreach (KeyValuePair<string, string> pair in required)
                {
                    string value;
                    // Every required pair must be present with exactly the same value; with tags
                    // {Product=A, Level=1}, "Product=A" matches and "Product=B" does not. An empty
                    // additionalFilter requires nothing.
                    match &= entry.MetaTags.TryGetValue(pair.Key, out value) && value == pair.Value;
                }
                if (match)
                {
                    list.Add((entry.Phrase, entry.Response));
                }
            }
            return list;
        }

        /// <summary>"Name=Value;Name=Value" as a map.</summary>
        public static Dictionary<string, string> ParseMap(string text)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Empty parts from ";;" or a trailing ";" are dropped.
            foreach (string part in (text ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // eq > 0 skips parts with no "=" or nothing before it; the split is at the first
                // "=", so "a = 1; b=x=y;=z" gives {a: "1", b: "x=y"}.
                if (eq > 0)
                {
                    // A repeated name keeps its last value.
                    map[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
                }
            }
            return map;
        }
    }
}
