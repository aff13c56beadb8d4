using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CssKit
{
    /// <summary>A style sheet of a topic: a &lt;link rel="stylesheet" href&gt; (Url set) or a &lt;style&gt; element (Url null).</summary>
    public partial class CssStylesheetLink
    {
        public CssStylesheetLink(XmlNode node, IUrl url)
        {
            XmlNode = node;
            Url = url;
        }

        public XmlNode XmlNode { get; }

        public IUrl Url { get; }
    }

    /// <summary>The style sheets that a topic's head names, in document order.</summary>
    public partial class CssStylesheetLinkList : List<CssStylesheetLink>
    {
        /// <summary>Adds the style sheet links and style elements of the head of <paramref name="root"/>; hrefs resolve against <paramref name="baseUrl"/>'s folder, or <paramref name="sourceUrl"/>'s when null.</summary>
        public static void CollectHtmlStylesheets(IUrl sourceUrl, XmlNode root, IUrl baseUrl, StylesheetType type, CssStylesheetLinkList result)
        {
            XmlNode head = null;
            foreach (XmlNode child in root.ChildNodes)
            {
                if (child.LocalName == "head")
                    head = child;
            }
            if (head == null)
                return;
            foreach (XmlNode node in head.ChildNodes)
            {
                if (node.LocalName == "style")
                    result.Add(new CssStylesheetLink(node, null));
                else if (node.LocalName == "link" && node is XmlElement e && e.HasAttribute("href")
                    && e.GetAttribute("rel").Equals("stylesheet", StringComparison.OrdinalIgnoreCase))
                    result.Add(new CssStylesheetLink(node, new Url((baseUrl ?? sourceUrl).ToFolder(), e.GetAttribute("href"))));
            }
        }
    }
}
