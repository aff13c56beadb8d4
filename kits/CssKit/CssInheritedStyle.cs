/*
 * Reads a computed CSS style as typed values: enums, booleans, hex colours, and lengths in points
 * or pixels. Each property re-reads the wrapped CssComputedStyle on every access and falls back to
 * a default where the property is unset. Margins and border widths go through Edges, which
 * resolves keywords, percentages and ems against the element's width and font size.
 */
using System.Linq;

namespace TELTATRO.CssKit
{
    /// <summary>A computed style read as the typed values that layout and the Word writer use.</summary>
    public partial interface IInheritedStyle
    {
        CssComputedStyle Style { get; }
        CssDirection Direction { get; }
        CssDisplayType DisplayType { get; }
        Value UserWidth { get; }
        float WidthPixels { get; }
        float FontSizePoints { get; }
        Margin Margin { get; }
        Margin BorderWidths { get; }
        CssTextAlign TextAlign { get; }
        CssTextTransform TextTransform { get; }
        string FontFamily { get; }
        bool IsBold { get; }
        bool IsItalic { get; }
        bool IsUnderline { get; }
        string Color { get; }
        string BackgroundColor { get; }
    }

    public partial class CssInheritedStyle : IInheritedStyle
    {
        static readonly string[] kSides = { "top", "right", "bottom", "left" };

        public CssInheritedStyle(ICssStyle style)
        {
            // A style that already is a CssComputedStyle is used as it is; any other ICssStyle is
            // wrapped in a new one.
            Style = style as CssComputedStyle ?? new CssComputedStyle(style, false);
        }

        public CssComputedStyle Style { get; }

        public CssDirection Direction => Style.LookupEnum("direction", CssDirection.Ltr);

        public virtual CssDisplayType DisplayType => Style.LookupEnum("display", CssDisplayType.Inline);

        public Value UserWidth => Style.GetValue("width");

        public Value UserHeight => Style.GetValue("height");

        /// <summary>The width that percentages resolve against: the CSS width when absolute, else 0; a box gives its laid-out width.</summary>
        public virtual float WidthPixels => UserWidth is Value width && width.Unit != Unit.Percent ? width.GetPixelValue(FontSizePoints / 0.75f) : 0f;

        public float FontSizePoints => Style.FontSizePoints;

        /// <summary>Margins in points.</summary>
        public Margin Margin => Edges("margin-{0}");

        /// <summary>Border widths in points; 0 where the border style is none or unset.</summary>
        public Margin BorderWidths => Edges("border-{0}-width");

        Margin Edges(string format)
        {
            float[] e = new float[4];
            for (int i = 0; i < 4; i++)
            {
                string property = string.Format(format, kSides[i]);
                // A border side stays 0 while its style is none, hidden or unset, and its width
                // defaults to medium.
                if (property.StartsWith("border"))
                {
                    string style = Style.LookupString("border-" + kSides[i] + "-style", "none");
                    if (style == "none" || style == "hidden")
                        continue;
                    string w = Style.LookupString(property, "medium");
                    // Width keywords map to 0.75, 2.25 and 3.75 points (1, 3 and 5 pixels); other
                    // widths are read as lengths, with ems of the font size, and give 0 when
                    // absent.
                    e[i] = w == "thin" ? 0.75f : w == "medium" ? 2.25f : w == "thick" ? 3.75f : Style.GetValue(property)?.GetPointValue(FontSizePoints) ?? 0f;
                    continue;
                }
                Value v = Style.GetValue(property);
                // A percentage margin is taken of WidthPixels and turned into points: 10% of 400
                // pixels is 10 * 400 * 0.0075 = 30 points. Unset sides are 0.
                e[i] = v == null ? 0f : v.Unit == Unit.Percent ? (float)v.NumberValue * WidthPixels * 0.0075f : v.GetPointValue(FontSizePoints);
            }
            return new Margin(e[0], e[1], e[2], e[3]);
        }

        public CssTextAlign TextAlign
        {
            get
            {
                // start and end follow the direction: start is Left in ltr and Right in rtl. Other
                // keywords go through the enum, with Left when unknown.
                string align = Style.LookupString("text-align", "start");
                bool rtl = Direction == CssDirection.Rtl;
                return align == "start" ? (rtl ? CssTextAlign.Right : CssTextAlign.Left)
                    : align == "end" ? (rtl ? CssTextAlign.Left : CssTextAlign.Right)
                    : Style.LookupEnum("text-align", CssTextAlign.Left);
            }
        }

        public CssTextTransform TextTransform => Style.LookupEnum("text-transform", CssTextTransform.None);

        public CssListStyleType ListStyleType => Style.LookupEnum("list-style-type", CssListStyleType.Disc);

        public CssListStylePosition ListStylePosition => Style.LookupEnum("list-style-position", CssListStylePosition.Outside);

        public CssCaptionSide CaptionSide => Style.CaptionSide;

        public string AutoNumberFormat => Style.LookupString("mc-auto-number-format", "");

        /// <summary>The first family of font-family, unquoted; null when unset.</summary>
        public string FontFamily => Style.LookupString("font-family")?.Split(',').First().Trim().Trim('"', '\'');

        public bool IsBold
        {
            get
            {
                string w = Style.LookupString("font-weight", "normal");
                // lighter and normal fall to the default 400 and are not bold; numeric weights of
                // 600 and above count as bold.
                return w == "bold" || w == "bolder" || Value.GetIntValue(w, 400) >= 600;
            }
        }

        /// <summary>
        /// Any style other than normal, oblique included, counts as italic.
        /// </summary>
        public bool IsItalic => Style.LookupString("font-style", "normal") != "normal";

        /// <summary>
        /// This is a substring test, so "underline overline" counts.
        /// </summary>
        public bool IsUnderline => Style.LookupString("text-decoration", "").Contains("underline");

        /// <summary>The text colour as "RRGGBB"; null when unset.</summary>
        public string Color => CssColor.ToHex(Style.LookupString("color"));

        public string BackgroundColor => CssColor.ToHex(Style.LookupString("background-color"));
    }
}
