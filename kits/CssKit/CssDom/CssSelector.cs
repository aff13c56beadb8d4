/*
 * Parses a selector string once into compound parts, each with the combinator before it, and
 * matches XML elements against it from the rightmost part leftwards. The constructor splits the
 * text into tokens, parses each token into a Compound and adds up Specificity. Matches checks the
 * element against the last part, then walks parent elements for the earlier parts. A selector that
 * has an unparsable token, or no parts, matches nothing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace TELTATRO.CssKit.CssDom
{
    /// <summary>A selector of type, class, id and attribute parts joined by descendant and child combinators.</summary>
    public partial class CssSelector
    {
        /// <summary>
        /// A token is a '&gt;' with its surrounding spaces (group 1), plain whitespace (a
        /// descendant gap) or a compound part (group 2).
        /// </summary>
        static readonly Regex kToken = new Regex(@"\s*(>)\s*|\s+|([^\s>]+)");
        /// <summary>
        /// A part is an optional namespace before '|', then an optional element name or '*', then
        /// any run of .class, #id and [attribute] pieces.
        /// </summary>
        static readonly Regex kPart = new Regex(@"^(?:(\*|[\w-]+)\|)?(\*|[\w-]+)?((?:[.#][\w-]+|\[[^\]]+\])*)$");
        static readonly Regex kSimple = new Regex(@"([.#])([\w-]+)|\[\s*([\w:-]+)\s*(?:=\s*[""']?([^""'\]]*)[""']?\s*)?\]");

        /// <summary>
        /// mParts and mChild run in parallel: mChild[i] is true when part i follows a '&gt;'
        /// combinator, and mChild[0] is always false.
        /// </summary>
        readonly List<Compound> mParts = new List<Compound>();
        readonly List<bool> mChild = new List<bool>();
        readonly bool mValid = true;

        class Compound
        {
            public string Name;
            public bool LocalOnly;
            public List<string> Classes = new List<string>();
            public List<string> Ids = new List<string>();
            public List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
        }

        public CssSelector(string text)
        {
            bool child = false;
            // An escaped colon becomes '|', so "svg\:rect" parses as namespace svg and name rect.
            foreach (Match m in kToken.Matches(text.Replace("\\:", "|")))
            {
                // Whitespace adds nothing, while a '>' token marks the next part as a child of the
                // one before it.
                if (m.Groups[1].Success || !m.Groups[2].Success)
                {
                    child |= m.Groups[1].Success;
                    continue;
                }
                Match p = kPart.Match(m.Groups[2].Value);
                if (!p.Success)
                {
                    mValid = false;
                    break;
                }
                Compound c = new Compound();
                string ns = p.Groups[1].Value, name = p.Groups[2].Value;
                if (name != "" && name != "*")
                {
                    // "*|name" matches the local name in any namespace, and "ns|name" matches the
                    // qualified name "ns:name"; a bare '*' or a missing name tests no name and
                    // adds no specificity.
                    c.Name = ns == "" || ns == "*" ? name : ns + ":" + name;
                    c.LocalOnly = ns == "*";
                    Specificity += 1;
                }
                foreach (Match s in kSimple.Matches(p.Groups[3].Value))
                {
                    if (s.Groups[1].Value == "#")
                    {
                        c.Ids.Add(s.Groups[2].Value);
                        Specificity += 0x10000;
                        continue;
                    }
                    // An attribute with no '=' stores a null value, which MatchCompound treats as
                    // a test for presence only.
                    if (s.Groups[1].Value == ".")
                        c.Classes.Add(s.Groups[2].Value);
                    else
                        c.Attributes.Add(new KeyValuePair<string, string>(s.Groups[3].Value, s.Groups[4].Success ? s.Groups[4].Value : null));
                    // Example: "div > p.note" gives parts div and p.note, mChild false and true,
                    // and specificity 1 + 1 + 256 = 258.
                    Specificity += 0x100;
                }
                // A leading '>' has no part before it, so it is dropped.
                mChild.Add(child && mParts.Count > 0);
                mParts.Add(c);
                child = false;
            }
            // An empty or all-whitespace selector has no parts and never matches.
            mValid &= mParts.Count > 0;
        }

        /// <summary>ids * 65536 + classes and attributes * 256 + element names.</summary>
        public int Specificity { get; }

        public bool Matches(XmlNode element)
        {
            // Non-element nodes and invalid selectors never match.
            return mValid && element is XmlElement e && Match(e, mParts.Count - 1);
        }

        /// <summary>
        /// Matches part i on e, then the earlier parts on its ancestors: only the parent after
        /// '&gt;', otherwise each ancestor in turn until one matches, so a failing near ancestor
        /// does not stop the search.
        /// </summary>
        bool Match(XmlElement e, int i)
        {
            if (!MatchCompound(mParts[i], e))
                return false;
            if (i == 0)
                return true;
            XmlElement parent = e.ParentNode as XmlElement;
            if (mChild[i])
                return parent != null && Match(parent, i - 1);
            for (; parent != null; parent = parent.ParentNode as XmlElement)
            {
                if (Match(parent, i - 1))
                    return true;
            }
            return false;
        }

        static bool MatchCompound(Compound c, XmlElement e)
        {
            // Element names compare case-insensitively; ids, classes and attribute values below
            // compare exactly.
            if (c.Name != null && !string.Equals(c.LocalOnly ? e.LocalName : e.Name, c.Name, StringComparison.OrdinalIgnoreCase))
                return false;
            foreach (string id in c.Ids)
            {
                if (e.GetAttribute("id") != id)
                    return false;
            }
            if (c.Classes.Count > 0)
            {
                // The class attribute is split on whitespace, and every class of the part must be
                // among the pieces.
                string[] classes = e.GetAttribute("class").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                foreach (string cls in c.Classes)
                {
                    if (Array.IndexOf(classes, cls) < 0)
                        return false;
                }
            }
            foreach (KeyValuePair<string, string> a in c.Attributes)
            {
                // Attributes are looked up by their qualified name.
                XmlAttribute attr = e.Attributes[a.Key];
                if (attr == null || (a.Value != null && attr.Value != a.Value))
                    return false;
            }
            return true;
        }
    }
}
