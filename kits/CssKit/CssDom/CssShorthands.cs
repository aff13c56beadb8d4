/*
 * Turns one declaration into the longhand declarations it stands for, which the style sheet's
 * declaration parser stores. Expand picks a rule by property name and splits the value into
 * space-separated tokens outside quotes and parentheses. It then sorts the tokens into longhands
 * by count, keyword or shape. Properties with no rule pass through unchanged, and a shorthand
 * whose tokens fit no rule can yield nothing. The results are lazy sequences.
 */
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.CssKit.CssDom
{
    /// <summary>Expands margin, padding, border, list-style, background and font into their longhand properties.</summary>
    static partial class CssShorthands
    {
        static readonly string[] kSides = { "top", "right", "bottom", "left" };
        static readonly string[] kBorderStyles = { "none", "hidden", "dotted", "dashed", "solid", "double", "groove", "ridge", "inset", "outset" };
        static readonly string[] kFontWords = { "normal", "italic", "oblique", "bold", "bolder", "lighter", "small-caps", "100", "200", "300", "400", "500", "600", "700", "800", "900" };

        public static IEnumerable<KeyValuePair<string, string>> Expand(string property, string value)
        {
            switch (property)
            {
                case "margin":
                case "padding":
                    return FourSides(property + "-{0}", Tokens(value));
                case "border-width":
                case "border-style":
                case "border-color":
                    // Substring(7) drops "border-", so border-width becomes border-top-width,
                    // border-right-width and so on.
                    return FourSides("border-{0}-" + property.Substring(7), Tokens(value));
                case "border":
                    List<string> t = Tokens(value);
                    // The tokens are read once, and the same tokens yield all four sides.
                    return kSides.SelectMany(side => Border("border-" + side, t));
                case "border-top":
                case "border-right":
                case "border-bottom":
                case "border-left":
                    return Border(property, Tokens(value));
                case "list-style":
                    // Each token goes to one longhand: inside or outside to position, url(...) to
                    // image and anything else to type.
                    return Tokens(value).Select(v => Pair(v == "inside" || v == "outside" ? "list-style-position" : v.StartsWith("url(") ? "list-style-image" : "list-style-type", v));
                case "background":
                    // Only the first token that is transparent or a colour that CssColor.ToHex
                    // accepts is kept, as background-color; all other tokens are dropped.
                    return Tokens(value).Where(v => v == "transparent" || CssColor.ToHex(v) != null).Take(1).Select(v => Pair("background-color", v));
                case "font":
                    return Font(Tokens(value));
            }
            return new[] { Pair(property, value) };
        }

        static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }

        static List<string> Tokens(string value)
        {
            // Tabs and newlines count as spaces, and empty pieces from repeated spaces are
            // dropped; "url(a b)" stays one token.
            return CssStylesheet.SplitOutside(value.Replace('\t', ' ').Replace('\n', ' '), ' ').Where(s => s != "").ToList();
        }

        static IEnumerable<KeyValuePair<string, string>> FourSides(string format, List<string> t)
        {
            // No values, or more than four, yields no declaration at all.
            if (t.Count == 0 || t.Count > 4)
                yield break;
            // The CSS side rule: "1pt 2pt 3pt" gives top 1pt, right 2pt, bottom 3pt and left 2pt.
            int[] index = t.Count == 1 ? new[] { 0, 0, 0, 0 } : t.Count == 2 ? new[] { 0, 1, 0, 1 } : t.Count == 3 ? new[] { 0, 1, 2, 1 } : new[] { 0, 1, 2, 3 };
            for (int i = 0; i < 4; i++)
                yield return Pair(string.Format(format, kSides[i]), t[index[i]]);
        }

        static IEnumerable<KeyValuePair<string, string>> Border(string prefix, List<string> t)
        {
            foreach (string v in t)
            {
                // Each token is classed on its own: first as a style keyword, then as a number or
                // width keyword, otherwise as a colour, so "1px solid red" gives width 1px, style
                // solid and color red.
                string part = kBorderStyles.Contains(v) ? "style" : new Value(v).IsNumber || v == "thin" || v == "medium" || v == "thick" ? "width" : "color";
                yield return Pair(prefix + "-" + part, v);
            }
        }

        static IEnumerable<KeyValuePair<string, string>> Font(List<string> t)
        {
            int i = 0;
            // Leading style, variant and weight keywords come first; "normal" is consumed but
            // writes nothing.
            for (; i < t.Count && kFontWords.Contains(t[i]); i++)
            {
                string v = t[i];
                if (v == "italic" || v == "oblique")
                    yield return Pair("font-style", v);
                else if (v == "small-caps")
                    yield return Pair("font-variant", v);
                else if (v != "normal")
                    yield return Pair("font-weight", v);
            }
            if (i >= t.Count)
                yield break;
            // The first token after the keywords is the size, with an optional "/line-height", and
            // the rest is the family list joined by spaces. For example, "bold 12pt/14pt Arial,
            // serif" gives weight bold, size 12pt, line-height 14pt and family "Arial, serif".
            string[] size = t[i].Split('/');
            yield return Pair("font-size", size[0]);
            if (size.Length > 1)
                yield return Pair("line-height", size[1]);
            if (i + 1 < t.Count)
                yield return Pair("font-family", string.Join(" ", t.Skip(i + 1)));
        }
    }
}
