/*
 * Converts a CSS colour string to six upper-case hex digits by trying, in order, the named
 * colours, the two hex forms and an rgb()/rgba() match; anything else yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TELTATRO.CssKit
{
    /// <summary>CSS colours as "RRGGBB" hex (the form Word writes).</summary>
    public static partial class CssColor
    {
        /// <summary>
        /// Groups 1, 3 and 5 hold the channels and groups 2, 4 and 6 an optional '%'. The match is
        /// anchored only at the start, so alpha and anything after it are ignored, while decimals
        /// such as "1.5" fail to match.
        /// </summary>
        static readonly Regex kRgb = new Regex(@"^rgba?\(\s*(\d+)(%?)\s*,\s*(\d+)(%?)\s*,\s*(\d+)(%?)", RegexOptions.IgnoreCase);
        static readonly Dictionary<string, string> kNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "black", "000000" }, { "white", "FFFFFF" }, { "red", "FF0000" }, { "lime", "00FF00" }, { "blue", "0000FF" },
            { "yellow", "FFFF00" }, { "aqua", "00FFFF" }, { "fuchsia", "FF00FF" }, { "gray", "808080" }, { "grey", "808080" },
            { "silver", "C0C0C0" }, { "maroon", "800000" }, { "green", "008000" }, { "navy", "000080" }, { "purple", "800080" },
            { "teal", "008080" }, { "olive", "808000" }, { "orange", "FFA500" }
        };

        /// <summary>"#abc", "#aabbcc", "rgb(1, 2, 3)" or a colour name as "RRGGBB"; null for anything else.</summary>
        public static string ToHex(string color)
        {
            if (string.IsNullOrEmpty(color))
                return null;
            color = color.Trim();
            if (kNames.TryGetValue(color, out string hex))
                return hex;
            if (Regex.IsMatch(color, "^#[0-9a-fA-F]{6}$"))
                return color.Substring(1).ToUpperInvariant();
            if (Regex.IsMatch(color, "^#[0-9a-fA-F]{3}$"))
                return string.Concat(color[1], color[1], color[2], color[2], color[3], color[3]).ToUpperInvariant();
            Match m = kRgb.Match(color);
            if (!m.Success)
                return null;
            string result = "";
            for (int i = 1; i <= 5; i += 2)
            {
                int n = int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
                // Percentages scale by the integer n*255/100, and every channel is clamped to 255:
                // "rgb(100%, 50%, 0)" gives FF, 7F (127) and 00, so "FF7F00".
                result += Math.Min(255, m.Groups[i + 1].Value == "%" ? n * 255 / 100 : n).ToString("X2");
            }
            return result;
        }
    }
}
