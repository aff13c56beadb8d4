/*
 * Small XML helpers: element creation that resolves prefixes through XmlNodeWrapper.NamespaceOf, a
 * standalone element whose markup can be swapped, a positional node path that Formatter hashes
 * with a node's text to build paragraph pointers, HTML tag names, and culture text information
 * looked up by language name.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace TELTATRO.XmlKit
{
    public static partial class XmlDocumentWrapper
    {
        /// <summary>Creates an element; a prefix resolves with the document's namespaces.</summary>
        public static XmlElement CreateElement(XmlDocument doc, string qualifiedName)
        {
            // With a document as context an unprefixed name gets no namespace, since only an
            // unprefixed element passes its namespace on.
            return doc.CreateElement(qualifiedName, XmlNodeWrapper.NamespaceOf(doc, qualifiedName));
        }
    }

    /// <summary>An element in a document of its own.</summary>
    public partial class XmlNodeCreator
    {
        private readonly XmlDocument mDocument = new XmlDocument();

        public XmlNodeCreator(string rootElementName)
        {
            // Node starts as the root element of this creator's own document.
            Node = mDocument.AppendChild(mDocument.CreateElement(rootElementName));
        }

        public XmlNode Node { get; private set; }

        public string OuterXml
        {
            get { return Node.OuterXml; }
            set
            {
                XmlElement holder = mDocument.CreateElement("holder");
                // The markup is parsed inside a detached holder element; the first element in it
                // becomes the new root, and leading text or comments are passed over.
                holder.InnerXml = value;
                XmlNode created = holder.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => n.NodeType == XmlNodeType.Element) ?? holder.FirstChild;
                mDocument.ReplaceChild(created, Node);
                Node = created;
            }
        }

        public void SetAttribute(string name, string value)
        {
            // Node is typed XmlNode, so this goes to the XmlNodeWrapper.SetAttribute extension,
            // where a null value removes the attribute.
            Node.SetAttribute(name, value);
        }
    }

    /// <summary>The path of a node from its document's root, by name and position among same-named siblings.</summary>
    public partial class XmlNodePath
    {
        private readonly string mPath;

        public XmlNodePath(XmlNode node)
        {
            StringBuilder path = new StringBuilder();
            // Stops below the document, so a detached node gets a path starting at its topmost
            // ancestor; the path depends only on structure, which keeps Formatter's hash the same
            // across loads.
            for (XmlNode n = node; n != null && n.NodeType != XmlNodeType.Document && n.NodeType != XmlNodeType.DocumentFragment; n = n.ParentNode)
            {
                int index = 1;
                for (XmlNode s = n.PreviousSibling; s != null; s = s.PreviousSibling)
                {
                    if (s.Name == n.Name)
                    {
                        index++;
                    }
                }
                // Example: the second p inside body inside html gives "/html[1]/body[1]/p[2]";
                // text nodes are counted among themselves under the name #text.
                path.Insert(0, "/" + n.Name + "[" + index + "]");
            }
            mPath = path.ToString();
        }

        public override string ToString()
        {
            return mPath;
        }
    }

    public static partial class HtmlTag
    {
        public const string kHtmlImg = "img";
        public const string kHtmlDiv = "div";
        public const string kHtmlP = "p";
    }

    /// <summary>Language information by language name (such as "en-US" or "he").</summary>
    public partial class XmlLanguageManager
    {
        public static XmlLanguageManager Shared { get; } = new XmlLanguageManager();

        public TextInfo this[string language]
        {
            get
            {
                try
                {
                    // A null or empty name gives the invariant culture, and a name the runtime
                    // rejects with CultureNotFoundException falls back to it instead of throwing.
                    return string.IsNullOrEmpty(language) ? CultureInfo.InvariantCulture.TextInfo : new CultureInfo(language).TextInfo;
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.InvariantCulture.TextInfo;
                }
            }
        }
    }
}
