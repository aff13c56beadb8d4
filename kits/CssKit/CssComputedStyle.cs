/*
 * Builds one element's property map in a fixed order: copy the cascaded values, add the parent's
 * values for the inheritable properties the element lacks, replace "inherit" with the parent's
 * value, then turn font-size into points. Parents are themselves computed styles, so every value
 * copied down is already resolved and font-size already reads "Npt". The lookup methods read the
 * map, some walking the Parent chain, and the typed accessors turn values into Value objects,
 * booleans or enum members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace TELTATRO.CssKit
{
    /// <summary>The property values of one element (lower-case names, values as written).</summary>
    public partial interface ICssStyle
    {
        XmlNode Element { get; }
        CssComputedStylesheet Stylesheet { get; }
        IDictionary<string, string> Properties { get; }
    }

    /// <summary>An element's computed style: its cascaded values plus the inherited properties of its parent's style.</summary>
    public partial class CssComputedStyle : ICssStyle
    {
        const float kMediumFontSize = 12f;
        /// <summary>
        /// Properties not listed here, such as margins, are never copied down from the parent.
        /// </summary>
        static readonly HashSet<string> kInherited = new HashSet<string>
        {
            "font-family", "font-size", "font-style", "font-weight", "font-variant", "color", "text-align", "text-indent",
            "direction", "list-style-type", "list-style-position", "list-style-image", "line-height", "text-transform",
            "visibility", "white-space", "letter-spacing", "word-spacing", "caption-side", "border-collapse", "border-spacing",
            "empty-cells", "quotes", "orphans", "widows", "hyphens",
            "mc-footnote-position", "mc-footnote-style", "mc-footnote-comment-style"
        };
        /// <summary>
        /// Keyword sizes in points; they are matched case-sensitively, as written.
        /// </summary>
        static readonly Dictionary<string, float> kFontSizes = new Dictionary<string, float>
        {
            { "xx-small", 7f }, { "x-small", 7.5f }, { "small", 10f }, { "medium", kMediumFontSize }, { "large", 13.5f }, { "x-large", 18f }, { "xx-large", 24f }
        };

        public CssComputedStyle(CssComputedStylesheet stylesheet, XmlNode element, CssComputedStyle parent, IDictionary<string, string> cascaded)
        {
            Stylesheet = stylesheet;
            Element = element;
            Parent = parent;
            Properties = new Dictionary<string, string>(cascaded);
            if (parent != null)
            {
                foreach (KeyValuePair<string, string> p in parent.Properties)
                {
                    if (kInherited.Contains(p.Key) && !Properties.ContainsKey(p.Key))
                        Properties[p.Key] = p.Value;
                }
            }
            // The keys are copied to a list because entries are changed or removed inside the
            // loop. "inherit" works for any property, inheritable or not; when there is no parent
            // or the parent lacks a value, the property is removed.
            foreach (string key in new List<string>(Properties.Keys))
            {
                if (Properties[key] == "inherit")
                {
                    string value = parent?.LookupString(key);
                    if (value == null)
                        Properties.Remove(key);
                    else
                        Properties[key] = value;
                }
            }
            // A missing font-size keeps the parent's size (12 at the root) and is not written to
            // Properties.
            float parentSize = parent == null ? kMediumFontSize : parent.FontSizePoints;
            FontSizePoints = parentSize;
            if (Properties.TryGetValue("font-size", out string size))
            {
                Value v = new Value(size);
                // Keywords are checked first, then smaller and larger as the parent size divided
                // or multiplied by 1.2, then a number or length through Value.GetPointValue with
                // the parent's size; any other value keeps the parent's size. Example: a 12pt
                // parent with "larger" gives 14.4.
                FontSizePoints = kFontSizes.TryGetValue(size, out float named) ? named
                    : size == "smaller" ? parentSize / 1.2f : size == "larger" ? parentSize * 1.2f
                    : v.IsNumber ? v.GetPointValue(parentSize) : parentSize;
                // Written back in invariant points, such as "14.4pt", so children inherit an
                // absolute size.
                Properties["font-size"] = FontSizePoints.ToString(CultureInfo.InvariantCulture) + "pt";
            }
        }

        /// <summary>A copy of <paramref name="style"/>; with <paramref name="withParent"/> it keeps the parent chain of a computed style.</summary>
        public CssComputedStyle(ICssStyle style, bool withParent)
            : this(style.Stylesheet, style.Element, null, style.Properties)
        {
            // The base call passes no parent, so nothing is inherited again, and "inherit" entries
            // in a non-computed style are dropped. For a computed style the font size is taken
            // from it rather than recomputed, and Parent is set only when withParent is true.
            CssComputedStyle computed = style as CssComputedStyle;
            if (computed != null)
            {
                FontSizePoints = computed.FontSizePoints;
                if (withParent)
                    Parent = computed.Parent;
            }
        }

        public XmlNode Element { get; }

        public CssComputedStylesheet Stylesheet { get; }

        public CssComputedStyle Parent { get; private set; }

        public IDictionary<string, string> Properties { get; }

        /// <summary>The computed font size in points (12 for medium).</summary>
        public float FontSizePoints { get; private set; }

        public string LookupString(string property, string defaultValue = null)
        {
            return Properties.TryGetValue(property, out string value) ? value : defaultValue;
        }

        /// <summary>The element's value, or else its parent's.</summary>
        public string LookupInheritedString(string property)
        {
            // Looks only one level up, though the parent's map already holds the inheritable
            // values it received.
            return LookupString(property) ?? Parent?.LookupString(property);
        }

        /// <summary>The value of the element or of its nearest ancestor that has one.</summary>
        public string LookupFullyInheritedString(string property)
        {
            for (CssComputedStyle s = this; s != null; s = s.Parent)
            {
                string value = s.LookupString(property);
                if (value != null)
                    return value;
            }
            return null;
        }

        public bool LookupBool(string property, bool defaultValue)
        {
            switch (LookupString(property, "").Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "1": return true;
                // "none" also counts as false; unset or other values give defaultValue.
                case "false": case "no": case "0": case "none": return false;
                default: return defaultValue;
            }
        }

        /// <summary>The property as a number or length; null when unset or not a number ("auto").</summary>
        public Value GetValue(string property)
        {
            Value v = new Value(LookupString(property));
            return v.IsNumber ? v : null;
        }

        /// <summary>The keyword value as the enum value of the same name in kebab case ("list-item" is ListItem); <paramref name="defaultValue"/> otherwise.</summary>
        public T LookupEnum<T>(string property, T defaultValue) where T : struct
        {
            string value = LookupString(property);
            // Hyphens are dropped and case is ignored, so "list-item" parses as ListItem.
            // IsDefined rejects numeric strings such as "5", which TryParse accepts even when no
            // member has that value.
            return value != null && Enum.TryParse(value.Replace("-", ""), true, out T result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;
        }

        /// <summary>
        /// Each of these returns null for unset or non-numeric values such as "auto".
        /// </summary>
        public Value MarginTop => GetValue("margin-top");
        public Value MarginBottom => GetValue("margin-bottom");
        public Value MarginLeft => GetValue("margin-left");
        public Value MarginRight => GetValue("margin-right");
        public Value PaddingLeft => GetValue("padding-left");
        public Value PaddingRight => GetValue("padding-right");
        public CssCaptionSide CaptionSide => LookupEnum("caption-side", CssCaptionSide.None);
        public CssPageBreak PageBreakInside => LookupEnum("page-break-inside", CssPageBreak.Auto);
        public CssAutoNumberPosition AutoNumberPosition => LookupEnum("mc-auto-number-position", CssAutoNumberPosition.None);
    }
}
