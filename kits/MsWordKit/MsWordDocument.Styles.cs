/*
 * Turns computed CSS styles into Word styles in the styles part, and into direct paragraph and run
 * formatting. Paragraph and character styles are named from the element's name and classes,
 * created once, and found again through the mStyleIds cache. StyleCache records which ids came
 * from each CSS key, and TocHeadings keeps heading levels. The write methods take two styles:
 * which decides which properties are written (those in its own property set), and values supplies
 * what is written. This lets local formatting name only an element's own properties while taking
 * the full values. BoxDirection and Language affect every set of run properties written here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;

namespace TELTATRO.MsWordKit
{
    public partial class MsWordDocument
    {
        /// <summary>
        /// Maps a style id to its w:style element; it is filled by CreateStyle and by hits in
        /// LookupStyle.
        /// </summary>
        private readonly Dictionary<string, XmlNode> mStyleIds = new Dictionary<string, XmlNode>();

        private static int Twips(float points)
        {
            // Twentieths of a point, rounded: 12pt gives 240.
            return (int)Math.Round(points * 20f);
        }

        private static bool Has(IInheritedStyle style, string property)
        {
            // True only when the computed style's Properties holds the exact key.
            return style.Style.Properties.ContainsKey(property);
        }

        private static bool HasAny(IInheritedStyle style, string prefix)
        {
            // A prefix test: "border" matches any border longhand.
            foreach (string key in style.Style.Properties.Keys)
                if (key.StartsWith(prefix))
                    return true;
            return false;
        }

        /// <summary>The CSS key of a style: its element's name, with "_" and its class when it has one ("p_Note").</summary>
        private static string StyleKey(IInheritedStyle style)
        {
            XmlNode element = style.Style.Element;
            // No element gives "p", and a prefixed name such as "m:x" becomes "m_x".
            string key = element == null ? "p" : element.Name.Replace(':', '_');
            string cls = element is XmlElement ? ((XmlElement)element).GetAttribute("class").Trim() : "";
            // Classes are joined with "_": an h1 of class "note big" gives "h1_note_big".
            return cls.Length == 0 ? key : key + "_" + string.Join("_", cls.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>The style id Word gives a style name: "toc 1" is "TOC1", "heading 2" "Heading2", others without spaces.</summary>
        private static string StyleIdOf(string styleName)
        {
            if (styleName.StartsWith("toc "))
                return "TOC" + styleName.Substring(4);
            if (styleName.StartsWith("heading "))
                return "Heading" + styleName.Substring(8);
            // Other names only lose their spaces: "minitoc 2" gives "minitoc2".
            return styleName.Replace(" ", "");
        }

        private XmlNode LookupStyle(string id)
        {
            XmlNode style;
            // On a miss the styles part is scanned; only styles that are found get cached, so a
            // missing id is scanned for again on the next call.
            if (mStyleIds.TryGetValue(id, out style))
                return style;
            foreach (XmlNode node in AcquireStyles().ChildNodes)
                if (node.Name == "w:style" && GetAttribute(node, WordConsts.kStyleId) == id)
                    return mStyleIds[id] = node;
            return null;
        }

        private XmlNode CreateStyle(string type, string id, string name)
        {
            XmlNode style = AddElement(AcquireStyles(), "w:style");
            SetAttribute(style, "w:type", type);
            SetAttribute(style, WordConsts.kStyleId, id);
            SetVal(style, "w:name", name);
            // Paragraph styles are based on Normal, and other styles on DefaultParagraphFont.
            SetVal(style, "w:basedOn", type == "paragraph" ? "Normal" : "DefaultParagraphFont");
            return mStyleIds[id] = style;
        }

        private void CacheStyle(string key, string id)
        {
            StringList ids;
            // Each key gathers each id once, in order of first use; one key can hold paragraph
            // ids, character ids and rtl variants.
            if (!StyleCache.TryGetValue(key, out ids))
                StyleCache[key] = ids = new StringList();
            if (!ids.Contains(id))
                ids.Add(id);
        }

        /// <summary>The paragraph style of the style's CSS class (and direction), made once; headings get their outline level.</summary>
        public XmlNode AcquireParagraphStyle(IInheritedStyle style, bool b)
        {
            string key = StyleKey(style);
            // Rtl boxes get their own style, such as "p_Note_rtl", so both directions of a class
            // can exist side by side.
            string id = BoxDirection == CssDirection.Rtl ? key + "_rtl" : key;
            XmlNode node = LookupStyle(id);
            if (node == null)
            {
                node = CreateStyle("paragraph", id, id);
                int level;
                // A positive mc-heading-level does three things. It bases the style on Heading if
                // InsertBasedOnHeadingStyle ran first, records the level in TocHeadings, and sets
                // a zero-based outline level capped at 8: level 1 gives 0 and level 12 gives 8.
                if (int.TryParse(style.Style.LookupString("mc-heading-level"), out level) && level > 0)
                {
                    if (LookupStyle("Heading") != null)
                        SetVal(node, "w:basedOn", "Heading");
                    TocHeadings[id] = level;
                    SetVal(AcquireChild(node, "w:pPr"), "w:outlineLvl", Math.Min(level - 1, 8).ToString());
                }
                // which and values are the same style, so every property it holds is written into
                // the style.
                WriteParagraphProperties(AcquireChild(node, "w:pPr"), style, style, false);
                WriteRunProperties(AcquireChild(node, "w:rPr"), style, style, false);
            }
            CacheStyle(key, id);
            return node;
        }

        /// <summary>A named paragraph style ("toc 1", "minitoc 2") with the style's properties.</summary>
        public XmlNode AddParagraphStyle(IInheritedStyle style, string styleName)
        {
            string id = StyleIdOf(styleName);
            XmlNode node = LookupStyle(id);
            // An existing style with this id is removed and replaced, not reused; CreateStyle then
            // points the cache at the new node.
            if (node != null)
                node.ParentNode.RemoveChild(node);
            node = CreateStyle("paragraph", id, styleName);
            if (style != null)
            {
                WriteParagraphProperties(AcquireChild(node, "w:pPr"), style, style, false);
                WriteRunProperties(AcquireChild(node, "w:rPr"), style, style, false);
            }
            return node;
        }

        /// <summary>The character style of the style's CSS class, made once; returns its id (null for no style).</summary>
        public string AcquireCharacterStyle(IInheritedStyle style)
        {
            if (style == null)
                return null;
            string key = StyleKey(style);
            // Character ids end in "Char", or in "_rtlChar" for rtl boxes: "p_Note" gives
            // "p_NoteChar".
            string id = key + (BoxDirection == CssDirection.Rtl ? "_rtlChar" : "Char");
            if (LookupStyle(id) == null)
                WriteRunProperties(AddElement(CreateStyle("character", id, id), "w:rPr"), style, style, true);
            CacheStyle(key, id);
            return id;
        }

        /// <summary>A heading base style that heading styles made later are based on.</summary>
        public void InsertBasedOnHeadingStyle()
        {
            // This must run before heading paragraph styles are made, or they are not based on it;
            // keepNext keeps a heading with the paragraph after it.
            if (LookupStyle("Heading") != null)
                return;
            XmlNode heading = CreateStyle("paragraph", "Heading", "heading");
            SetVal(heading, "w:next", "Normal");
            AddElement(AddElement(heading, "w:pPr"), "w:keepNext");
        }

        public XmlNode SetParagraphStyle(IInheritedStyle style, XmlNode paragraph, bool b)
        {
            XmlNode pPr = AcquireChild(paragraph, WordConsts.kPProperties);
            // Creates the class's paragraph style when needed and points pStyle at its id.
            SetVal(pPr, WordConsts.kPStyle, GetAttribute(AcquireParagraphStyle(style, b), WordConsts.kStyleId));
            if (BoxDirection == CssDirection.Rtl)
                AcquireChild(pPr, "w:bidi");
            return paragraph;
        }

        /// <summary>Direct paragraph formatting for the properties that the element's own class or style attribute sets.</summary>
        public void SetLocalParagraphStyle(XmlNode paragraph, CssInheritedStyle localStyle, IInheritedStyle cachedStyle, CssDisplayType displayType, bool isHeaderFooter, bool suppressTopMargin)
        {
            XmlNode pPr = AcquireChild(paragraph, WordConsts.kPProperties);
            // localStyle picks the properties and cachedStyle gives their values; list items get
            // no indents here.
            WriteParagraphProperties(pPr, localStyle, cachedStyle, displayType == CssDisplayType.ListItem);
            // The top margin is zeroed only when spacing was written.
            if (suppressTopMargin && LookupChild(pPr, "w:spacing") != null)
                SetAttribute(LookupChild(pPr, "w:spacing"), "w:before", 0);
            // Page breaks are dropped from header and footer paragraphs.
            if (isHeaderFooter && LookupChild(pPr, "w:pageBreakBefore") != null)
                pPr.RemoveChild(LookupChild(pPr, "w:pageBreakBefore"));
            if (BoxDirection == CssDirection.Rtl)
                AcquireChild(pPr, "w:bidi");
        }

        /// <summary>Direct run formatting for the properties that the style sets.</summary>
        public void SetLocalCharacterStyle(XmlNode rPr, IInheritedStyle style)
        {
            WriteRunProperties(rPr, style, style, true);
        }

        public void SetRunTextAlign(XmlNode pPr, CssTextAlign align, string elementName)
        {
            // Justify gives "both"; Left and any other value give "left".
            SetVal(pPr, elementName, align == CssTextAlign.Center ? "center" : align == CssTextAlign.Justify ? "both" : align == CssTextAlign.Right ? "right" : "left");
        }

        public void AddOutlineLevel(XmlNode pPr, int level)
        {
            SetVal(pPr, "w:outlineLvl", level.ToString());
        }

        /// <summary>
        /// Writes the paragraph properties that <paramref name="which"/> sets, with the values of <paramref name="values"/>:
        /// spacing and indents in twentieths of a point, alignment, borders, shading, page breaks and direction.
        /// </summary>
        private void WriteParagraphProperties(XmlNode pPr, IInheritedStyle which, IInheritedStyle values, bool isListItem)
        {
            CssComputedStyle css = values.Style;
            // Only page-break-before: always and page-break-after: avoid have an effect, and the
            // latter becomes keepNext.
            if (css.LookupString("page-break-before") == "always" && Has(which, "page-break-before"))
                AcquireChild(pPr, "w:pageBreakBefore");
            if (css.LookupString("page-break-after") == "avoid" && Has(which, "page-break-after"))
                AcquireChild(pPr, "w:keepNext");
            // Any border longhand writes all four sides; sides with no width are left out.
            if (HasAny(which, "border"))
                SetBorders(pPr, "w:pBdr", values);
            if (Has(which, "background-color"))
                SetShading(pPr, values);
            if (values.Direction == CssDirection.Rtl && Has(which, "direction"))
                AcquireChild(pPr, "w:bidi");
            Margin margin = values.Margin;
            if (Has(which, "margin-top") || Has(which, "margin-bottom") || Has(which, "line-height"))
            {
                XmlNode spacing = AcquireChild(pPr, WordConsts.kSpacingNode);
                if (Has(which, "margin-top"))
                    SetAttribute(spacing, WordConsts.kSpacingBefore, Twips(margin.Top));
                if (Has(which, "margin-bottom"))
                    SetAttribute(spacing, WordConsts.kSpacingAfter, Twips(margin.Bottom));
                Value line = new Value(css.LookupString("line-height"));
                if (Has(which, "line-height") && line.IsNumber)
                {
                    bool factor = line.Unit == Unit.None || line.Unit == Unit.Percent || line.Unit == Unit.Em;
                    float n = line.Unit == Unit.Percent ? (float)line.NumberValue / 100f : (float)line.NumberValue;
                    // Unitless, percent and em heights are multiples of 240, Word's single line:
                    // 1.5 or 150% gives 360 with rule auto. Other lengths are exact twips, so 14pt
                    // gives 280.
                    SetAttribute(spacing, "w:line", factor ? (int)(n * 240) : Twips(line.GetPointValue(values.FontSizePoints)));
                    SetAttribute(spacing, "w:line-rule", factor ? "auto" : "exact");
                }
            }
            if (!isListItem && (Has(which, "margin-left") || Has(which, "margin-right") || Has(which, "text-indent")))
            {
                XmlNode ind = AcquireChild(pPr, "w:ind");
                if (Has(which, "margin-left"))
                    SetAttribute(ind, "w:left", Twips(margin.Left));
                if (Has(which, "margin-right"))
                    SetAttribute(ind, "w:right", Twips(margin.Right));
                Value indent = css.GetValue("text-indent");
                if (indent != null && Has(which, "text-indent"))
                {
                    int first = Twips(indent.GetPointValue(values.FontSizePoints));
                    // A negative indent becomes a hanging indent of the same size: -18pt gives
                    // w:hanging 360.
                    SetAttribute(ind, first < 0 ? "w:hanging" : "w:first-line", Math.Abs(first));
                }
            }
            if (Has(which, "text-align"))
                SetRunTextAlign(pPr, values.TextAlign, "w:jc");
        }

        /// <summary>Writes the run properties that <paramref name="which"/> sets: font, size, colour, bold, italic, underline, ...</summary>
        private void WriteRunProperties(XmlNode rPr, IInheritedStyle which, IInheritedStyle values, bool isCharacter)
        {
            CssComputedStyle css = values.Style;
            // The first family is written for the ascii, h-ansi and complex-script fonts.
            if (Has(which, "font-family") && values.FontFamily != null)
            {
                XmlNode fonts = AcquireChild(rPr, "w:rFonts");
                foreach (string a in new[] { "w:ascii", "w:h-ansi", "w:cs" })
                    SetAttribute(fonts, a, values.FontFamily);
            }
            // Toggles only add elements when on; an off value writes nothing.
            if (Has(which, "font-weight"))
                SetToggle(rPr, values.IsBold, "w:b", "w:b-cs");
            if (Has(which, "font-style"))
                SetToggle(rPr, values.IsItalic, "w:i", "w:i-cs");
            if (Has(which, "text-transform"))
                SetToggle(rPr, values.TextTransform == CssTextTransform.Uppercase, "w:caps");
            if (Has(which, "font-variant"))
                SetToggle(rPr, css.LookupString("font-variant") == "small-caps", "w:smallCaps");
            if (Has(which, "text-decoration"))
                SetToggle(rPr, css.LookupString("text-decoration", "").Contains("line-through"), "w:strike");
            // display: none and visibility: hidden both hide the text.
            if ((Has(which, "display") && values.DisplayType == CssDisplayType.None) || (Has(which, "visibility") && css.LookupString("visibility") == "hidden"))
                AcquireChild(rPr, "w:vanish");
            if (Has(which, "color") && values.Color != null)
                SetVal(rPr, "w:color", values.Color);
            if (Has(which, "font-size"))
            {
                // w:sz is in half-points: 10.5pt gives 21.
                string half = ((int)Math.Round(values.FontSizePoints * 2)).ToString(CultureInfo.InvariantCulture);
                SetVal(rPr, "w:sz", half);
                SetVal(rPr, "w:sz-cs", half);
            }
            if (Has(which, "text-decoration") && values.IsUnderline)
                SetVal(rPr, "w:u", "single");
            if (Has(which, "background-color") && isCharacter)
                SetShading(rPr, values);
            string valign = css.LookupString("vertical-align");
            if (Has(which, "vertical-align") && (valign == "super" || valign == "sub"))
                SetVal(rPr, "w:vertAlign", valign == "super" ? "superscript" : "subscript");
            // Runs in an rtl box are always marked rtl, whatever the style sets.
            if (BoxDirection == CssDirection.Rtl || (Has(which, "direction") && values.Direction == CssDirection.Rtl))
                AcquireChild(rPr, "w:rtl");
            // A set Language is written uppercased, and in rtl boxes it is also written as the
            // bidi language.
            if (!string.IsNullOrEmpty(Language))
            {
                XmlNode lang = AcquireChild(rPr, "w:lang");
                SetAttribute(lang, "w:val", Language.ToUpperInvariant());
                if (BoxDirection == CssDirection.Rtl)
                    SetAttribute(lang, "w:bidi", Language.ToUpperInvariant());
            }
        }

        private void SetToggle(XmlNode rPr, bool on, params string[] names)
        {
            foreach (string name in names)
                if (on)
                    AcquireChild(rPr, name);
        }

        private void SetShading(XmlNode properties, IInheritedStyle style)
        {
            string fill = style.BackgroundColor;
            if (fill == null)
                return;
            // Shading with a clear pattern shows only the fill colour.
            XmlNode shd = AcquireChild(properties, "w:shd");
            SetAttribute(shd, "w:val", "clear");
            SetAttribute(shd, "w:color", "auto");
            SetAttribute(shd, "w:fill", fill);
        }

        private void SetBorders(XmlNode properties, string name, IInheritedStyle style)
        {
            XmlNode borders = AcquireChild(properties, name);
            // Sides are written in the order top, left, bottom, right.
            foreach (string side in new[] { "top", "left", "bottom", "right" })
                SetBorder(borders, side, style);
            // An empty border container is removed, so no blank w:pBdr is left.
            if (!borders.HasChildNodes)
                properties.RemoveChild(borders);
        }

        /// <summary>One border (w:top, w:left, ...) from the CSS border of that side: width in eighths of a point.</summary>
        private void SetBorder(XmlNode borders, string side, IInheritedStyle style)
        {
            if (style == null)
                return;
            Margin widths = style.BorderWidths;
            float width = side == "top" ? widths.Top : side == "left" ? widths.Left : side == "bottom" ? widths.Bottom : widths.Right;
            if (width <= 0)
                return;
            string borderStyle = style.Style.LookupString("border-" + side + "-style", "solid");
            XmlNode border = AcquireChild(borders, "w:" + side);
            // dashed, dotted and double keep their names, and all other styles become single.
            SetAttribute(border, "w:val", borderStyle == "dashed" ? "dashed" : borderStyle == "dotted" ? "dotted" : borderStyle == "double" ? "double" : "single");
            // w:sz is in eighths of a point with a floor of 2: 0.75pt gives 6 and 0.1pt gives 2.
            SetAttribute(border, "w:sz", Math.Max(2, (int)Math.Round(width * 8)));
            SetAttribute(border, "wx:bdrwidth", Twips(width));
            SetAttribute(border, "w:space", 0);
            // An unset or unrecognised colour gives auto.
            SetAttribute(border, "w:color", CssColor.ToHex(style.Style.LookupString("border-" + side + "-color")) ?? "auto");
        }
    }
}
