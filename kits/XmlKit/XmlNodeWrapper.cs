/*
 * Reads, writes and looks up attributes and elements on XmlNode, as extensions and static calls.
 * NamespaceOf resolves prefixed names to namespace URIs for the calls that create nodes
 * (SetAttribute, AddChild, ReplaceName and XmlDocumentWrapper.CreateElement), while reads go
 * through FindAttribute, which falls back from the qualified name to the local name. Element
 * lookups match by qualified name through HasName; descendant searches walk a lazy pre-order
 * enumeration, and list results are copied into a NodeList snapshot that later document changes do
 * not alter.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    /// <summary>
    /// Helpers on XmlNode, callable statically or as extensions. A prefixed name resolves with the
    /// namespaces in scope; an attribute read by an unprefixed name also matches by local name.
    /// </summary>
    public static partial class XmlNodeWrapper
    {
        /// <summary>
        /// Last-resort URIs for prefixes not declared in the document, consulted by NamespaceOf
        /// before it makes up "urn:" plus the prefix.
        /// </summary>
        private static readonly Dictionary<string, string> kKnownNamespaces = new Dictionary<string, string>
        {
            { "w", "http://schemas.microsoft.com/office/word/2003/wordml" },
            { "wx", "http://schemas.microsoft.com/office/word/2003/auxHint" },
            { "aml", "http://schemas.microsoft.com/aml/2001/core" },
            { "o", "urn:schemas-microsoft-com:office:office" },
            { "v", "urn:schemas-microsoft-com:vml" },
            { "TorbeTra", "http://www.teltatro.com/TorbeTra" },
        };

        internal static string NamespaceOf(XmlNode context, string qualifiedName)
        {
            int colon = qualifiedName.IndexOf(':');
            if (colon < 0)
            {
                // An unprefixed name inherits the context element's namespace only when that
                // element is itself unprefixed, so a child added to an element in a default
                // namespace stays in it; any other context gives no namespace.
                return context is XmlElement e && e.Prefix.Length == 0 ? e.NamespaceURI : "";
            }
            string prefix = qualifiedName.Substring(0, colon);
            // A document has no namespace scope of its own, so its root element stands in for it.
            XmlNode scope = context is XmlDocument d ? d.DocumentElement : context;
            string ns = scope?.GetNamespaceOfPrefix(prefix);
            // GetNamespaceOfPrefix gives an empty string for an unknown prefix, so null and empty
            // both mean not found; the owning document's root is tried next.
            if (string.IsNullOrEmpty(ns))
            {
                ns = (context.OwnerDocument ?? context as XmlDocument)?.DocumentElement?.GetNamespaceOfPrefix(prefix);
            }
            // Example: "TorbeTra:autonum" in a document that never declares TorbeTra takes the
            // table's URI, and an undeclared "foo:bar" gets "urn:foo".
            return !string.IsNullOrEmpty(ns) ? ns : kKnownNamespaces.TryGetValue(prefix, out ns) ? ns : "urn:" + prefix;
        }

        private static bool HasName(XmlNode node, string name)
        {
            // Only elements match, by qualified name, so a prefixed element must be asked for with
            // its prefix.
            return node.NodeType == XmlNodeType.Element && node.Name == name;
        }

        private static XmlAttribute FindAttribute(XmlNode node, string name)
        {
            if (node?.Attributes == null || name == null)
            {
                return null;
            }
            // Exact qualified name first; an unprefixed name then falls back to the first
            // attribute with that local name, so "autonum" finds TorbeTra:autonum when no plain
            // autonum exists.
            XmlAttribute attr = node.Attributes[name];
            if (attr == null && name.IndexOf(':') < 0)
            {
                attr = node.Attributes.Cast<XmlAttribute>().FirstOrDefault(a => a.LocalName == name);
            }
            return attr;
        }

        public static string GetAttributeString(this XmlNode node, string name, string defaultValue = null, bool flag = false, object context = null, bool preserveProxyString = false)
        {
            // A missing attribute gives defaultValue, while one that is present but empty gives an
            // empty string.
            return FindAttribute(node, name)?.Value ?? defaultValue;
        }

        public static int GetAttributeInt(this XmlNode node, string name, int defaultValue)
        {
            // Missing or unparsable values, such as "1.5", give defaultValue; "12" gives 12.
            return int.TryParse(GetAttributeString(node, name), out int value) ? value : defaultValue;
        }

        public static bool GetAttributeBool(this XmlNode node, string name, bool defaultValue)
        {
            // bool.TryParse accepts only true or false in any letter case, so "yes" or "1" give
            // defaultValue.
            return bool.TryParse(GetAttributeString(node, name)?.Trim(), out bool value) ? value : defaultValue;
        }

        public static void SetAttribute(this XmlNode node, string name, string value)
        {
            // Unlike reads, this lookup is by exact name only, so setting "autonum" adds a new
            // attribute even when TorbeTra:autonum exists.
            XmlAttribute attr = node.Attributes[name];
            if (value == null)
            {
                if (attr != null)
                {
                    node.Attributes.Remove(attr);
                }
                return;
            }
            if (attr == null)
            {
                int colon = name.IndexOf(':');
                // A prefixed name is created in the namespace NamespaceOf resolves; an unprefixed
                // one gets no namespace. The node must be an element with an owner document.
                attr = colon < 0
                    ? node.OwnerDocument.CreateAttribute(name)
                    : node.OwnerDocument.CreateAttribute(name, NamespaceOf(node, name));
                node.Attributes.Append(attr);
            }
            attr.Value = value;
        }

        public static void SetAttributeString(this XmlNode node, string name, string value, bool flag = false, object context = null)
        {
            SetAttribute(node, name, value);
        }

        public static void SetTorbeTraAttribute(this XmlNode node, string localName, bool value)
        {
            // Written in lowercase, which bool.ToString would not give.
            SetAttribute(node, "TorbeTra:" + localName, value ? "true" : "false");
        }

        public static void AddClass(this XmlNode node, string className)
        {
            string classes = GetAttributeString(node, "class");
            // Compares whole space-separated names, case-sensitively: with class "note wide",
            // adding "wide" changes nothing and adding "big" gives "note wide big".
            if (string.IsNullOrEmpty(classes))
            {
                SetAttribute(node, "class", className);
            }
            else if (!classes.Split(' ').Contains(className))
            {
                SetAttribute(node, "class", classes + " " + className);
            }
        }

        public static XmlNode AddChild(this XmlNode parent, string elementName)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            // With a document as parent an unprefixed name gets no namespace; otherwise it follows
            // NamespaceOf's rule for the parent element.
            return parent.AppendChild(doc.CreateElement(elementName, NamespaceOf(parent, elementName)));
        }

        public static XmlNode AppendChild(XmlNode parent, XmlNode child)
        {
            // A child already under this parent is returned where it is, not moved to the end as
            // XmlNode.AppendChild would do.
            if (child.ParentNode == parent)
            {
                return child;
            }
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            // A node from another document is deep-copied in and the copy is returned; the
            // original stays where it was, so callers must use the result.
            return parent.AppendChild(child.OwnerDocument == doc ? child : doc.ImportNode(child, true));
        }

        /// <summary>Parses the markup in the parent's namespace scope and appends its nodes.</summary>
        public static IEnumerable<XmlNode> AppendChildren(this XmlNode parent, string xmlFragment)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
            // Collects prefixed xmlns declarations from the parent outwards; the nearest
            // declaration of a prefix wins because outer ones are skipped once it is known. A
            // default xmlns has an empty prefix and is not collected.
            for (XmlNode n = parent; n != null && n.NodeType == XmlNodeType.Element; n = n.ParentNode)
            {
                foreach (XmlAttribute a in n.Attributes)
                {
                    if (a.Prefix == "xmlns" && nsm.LookupNamespace(a.LocalName) == null)
                    {
                        nsm.AddNamespace(a.LocalName, a.Value);
                    }
                }
            }
            XmlDocumentFragment fragment = doc.CreateDocumentFragment();
            // Fragment conformance allows several top-level nodes and text; the reader shares the
            // document's name table and the collected prefixes, so prefixes in xmlFragment resolve
            // as they would inside the parent. A null fragment reads as empty and appends nothing.
            using (XmlReader reader = XmlReader.Create(new System.IO.StringReader(xmlFragment ?? ""),
                new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, NameTable = doc.NameTable },
                new XmlParserContext(doc.NameTable, nsm, null, XmlSpace.None)))
            {
                while (!reader.EOF)
                {
                    XmlNode read = doc.ReadNode(reader);
                    if (read == null)
                    {
                        break;
                    }
                    fragment.AppendChild(read);
                }
            }
            // Listed before appending, because appending a fragment moves its children out and
            // leaves it empty.
            List<XmlNode> added = fragment.ChildNodes.Cast<XmlNode>().ToList();
            parent.AppendChild(fragment);
            return added;
        }

        /// <summary>Makes an element of the new name with the node's attributes and children, and puts it in the node's place.</summary>
        public static XmlNode ReplaceName(this XmlNode node, string newName)
        {
            XmlDocument doc = node.OwnerDocument;
            // An unprefixed new name keeps the node's own namespace when the node itself is
            // unprefixed.
            XmlElement renamed = doc.CreateElement(newName, NamespaceOf(node, newName));
            foreach (XmlAttribute a in node.Attributes.Cast<XmlAttribute>().ToList())
            {
                // Attributes are cloned, so the old node keeps its own; children are moved, which
                // ends the loop once the old node is empty.
                renamed.Attributes.Append((XmlAttribute)a.CloneNode(true));
            }
            while (node.FirstChild != null)
            {
                renamed.AppendChild(node.FirstChild);
            }
            // A node without a parent leaves the renamed element unattached; either way callers
            // must switch to the returned element.
            node.ParentNode?.ReplaceChild(renamed, node);
            return renamed;
        }

        public static XmlNode LookupChild(this XmlNode parent, string name)
        {
            // Direct children only: the first match in document order, or null for a null parent.
            return parent?.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => HasName(n, name));
        }

        public static XmlNodeList LookupChildren(this XmlNode parent, string name)
        {
            // A snapshot, unlike the live ChildNodes list, so removing found nodes while iterating
            // does not shift the list.
            return new NodeList(parent?.ChildNodes.Cast<XmlNode>().Where(n => HasName(n, name)));
        }

        public static XmlNode LookupChildWithAttribute(this XmlNode parent, string elementName, string attrName, string attrValue)
        {
            return parent?.ChildNodes.Cast<XmlNode>().FirstOrDefault(n => HasName(n, elementName) && Matches(n, attrName, attrValue));
        }

        public static XmlNode LookupDecendant(this XmlNode node, string name)
        {
            return Descendants(node).FirstOrDefault(n => HasName(n, name));
        }

        public static XmlNode LookupDescendantWithAttribute(this XmlNode root, string elementName, string attrName, string attrValue)
        {
            return Descendants(root).FirstOrDefault(n => HasName(n, elementName) && Matches(n, attrName, attrValue));
        }

        public static XmlNode[] LookupDescendantsWithAttribute(this XmlNode root, string elementName, string attrName = null, string attrValue = null)
        {
            return Descendants(root).Where(n => HasName(n, elementName) && Matches(n, attrName, attrValue)).ToArray();
        }

        public static XmlNodeList LookupDescendantsWithAttributeValues(XmlNode root, string elementName, string attrName, StringList values)
        {
            return new NodeList(Descendants(root).Where(n => HasName(n, elementName) && values.Contains(GetAttributeString(n, attrName))));
        }

        private static bool Matches(XmlNode node, string attrName, string attrValue)
        {
            XmlAttribute attr = FindAttribute(node, attrName);
            // A null attrName matches any element of the name; a null attrValue only requires the
            // attribute; otherwise the value must match exactly, letter case included.
            return attrName == null || (attr != null && (attrValue == null || attr.Value == attrValue));
        }

        /// <summary>
        /// Pre-order and lazy, leaving out node itself; nodes of every type are yielded and callers
        /// filter with HasName. Live child lists are walked during enumeration, so results meant
        /// for changing the document are materialised first, as ToArray and NodeList do.
        /// </summary>
        private static IEnumerable<XmlNode> Descendants(XmlNode node)
        {
            if (node == null)
            {
                yield break;
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                yield return child;
                foreach (XmlNode d in Descendants(child))
                {
                    yield return d;
                }
            }
        }

        private sealed class NodeList : XmlNodeList
        {
            private readonly List<XmlNode> mNodes;

            public NodeList(IEnumerable<XmlNode> nodes)
            {
                // A null sequence, as from a null parent, gives an empty list.
                mNodes = nodes?.ToList() ?? new List<XmlNode>();
            }

            public override int Count => mNodes.Count;

            public override XmlNode Item(int index)
            {
                // Out-of-range indexes give null rather than throwing, as XmlNodeList.Item does.
                return index >= 0 && index < mNodes.Count ? mNodes[index] : null;
            }

            public override IEnumerator GetEnumerator()
            {
                return mNodes.GetEnumerator();
            }
        }
    }
}
