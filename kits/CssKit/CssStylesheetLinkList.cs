using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.CssKit
{
    /// <summary>A style sheet of a topic: a &lt;link rel="stylesheet" href&gt; or a &lt;style&gt; element.</summary>
    public partial class CssStylesheetLink
    {
        public CssStylesheetLink(XmlNode node)
        {
            XmlNode = node;
        }

        public XmlNode XmlNode { get; }
    }

    /// <summary>The style sheets that a topic's head names, in document order.</summary>
    public partial class CssStylesheetLinkList : List<CssStylesheetLink>
    {
        /// <summary>Adds the style sheet links and style elements of the head of <paramref name="root"/>.</summary>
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
                    result.Add(new CssStylesheetLink(node));
                else if (node.LocalName == "link" && node is XmlElement e && e.HasAttribute("href")
                    && e.GetAttribute("rel").Equals("stylesheet", StringComparison.OrdinalIgnoreCase))
                    result.Add(new CssStylesheetLink(node));
            }
        }
    }
}
