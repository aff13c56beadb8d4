/*
 * Models one node of the layout tree and computes its sizes from its computed CSS style. Widths
 * resolve against the content width of the nearest block ancestor, and the root uses the layout's
 * page width. BoxLayout fills the parent and child links while it builds the tree. The subclasses
 * differ mainly in whether they count as inline, which decides how far NearestBlockBox climbs and
 * so which container a width is measured against. Footnote numbers are also formatted here as
 * decimal, alphabetic or roman text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CssKit;

namespace TELTATRO.XmlTextKit
{
    /// <summary>A box of the layout tree: its node, style, display type, parent and children.</summary>
    public partial class Box : IBox
    {
        /// <summary>
        /// Namespace URI an xref element must carry for NearestCrossReferenceBoxIncludingSelf to
        /// match it; BoxLayout tests qrcode elements against it the same way.
        /// </summary>
        internal const string kTorbeTraUri = "http://www.teltatro.com/TorbeTra";
        /// <summary>
        /// Filled through BoxLayout.Adopt; BoxLayout.BuildChildren later rewrites this list in
        /// place to drop whitespace-only text runs.
        /// </summary>
        internal readonly List<IBox> mChildBoxes = new List<IBox>();
        /// <summary>
        /// For an absolutely positioned box this points at the anchor's parent, even though only
        /// the anchor box is in that parent's child list.
        /// </summary>
        internal Box mParent;
        internal bool mFloating;
        internal bool mAbsolute;

        public Box(BoxLayout layout, XmlNode node, BoxStyle style, CssDisplayType displayType)
        {
            Layout = layout;
            SourceNode = node;
            CachedStyle = style;
            UsedDisplayType = displayType;
        }

        public XmlNode SourceNode { get; }
        /// <summary>
        /// Text and whitespace nodes map to their parent element, so name and namespace tests see
        /// the element that holds the text.
        /// </summary>
        public XmlNode SourceElement => SourceNode is XmlText || SourceNode is XmlWhitespace || SourceNode is XmlSignificantWhitespace ? SourceNode.ParentNode : SourceNode;
        public string SourceName => SourceNode?.Name;
        public CssDisplayType UsedDisplayType { get; internal set; }
        public BoxStyle CachedStyle { get; }
        public BoxLayout Layout { get; }
        public IBox ParentBox => mParent;
        public IEnumerable<IBox> ChildBoxes => mChildBoxes;
        public int ChildBoxesCount => mChildBoxes.Count;
        public IBox FirstVisibleChildBox => mChildBoxes.FirstOrDefault(b => b.IsVisible);
        public bool HasRTL { get; set; }
        public virtual bool IsVisible => CachedStyle.Style.LookupString("visibility") != "hidden";
        public bool IsFloatingBox => mFloating;
        public bool IsAbsolutePositionBox => mAbsolute;
        public IBox ListItemPrefixSubbox => null;
        protected virtual bool IsInline => false;

        public IBox NextBox
        {
            get
            {
                if (mParent == null)
                    return null;
                int index = mParent.mChildBoxes.IndexOf(this);
                if (index + 1 < mParent.mChildBoxes.Count)
                    return mParent.mChildBoxes[index + 1];
                // After the last child of a span, the walk continues at the span's own next
                // sibling, so inline content reads across span ends. For any other parent, the end
                // of the list gives null.
                return mParent is SpanBox ? mParent.NextBox : null;
            }
        }

        public Box NearestBlockBox
        {
            get
            {
                Box box = this;
                // Climbs past inline boxes (spans and text runs). The root is returned when every
                // ancestor is inline, so the loop always ends at a box.
                while (box.IsInline && box.mParent != null)
                    box = box.mParent;
                return box;
            }
        }

        public IBox NearestListItemIncludingSelf => Nearest(b => b.UsedDisplayType == CssDisplayType.ListItem);
        public IBox NearestCrossReferenceBoxIncludingSelf => Nearest(b => b.SourceElement is XmlElement e && e.LocalName == "xref" && e.NamespaceURI == kTorbeTraUri);

        public bool IsConsideredList => SourceName == "ul" || SourceName == "ol";

        public CssComputedStyle GetStyle()
        {
            return CachedStyle.Style;
        }

        /// <summary>Width in px: the CSS width, or for a block the content width of its container.</summary>
        public float Width => ComputeWidth();

        /// <summary>
        /// The checks run in order. An explicit CSS width comes first. An inline image then uses
        /// its width attribute, or else the image file's pixel width. Other inline boxes get 0.
        /// Anything else takes the container width less its horizontal margins: a container of 576
        /// with 24 px left and right margins gives 528, never less than 0.
        /// </summary>
        protected virtual float ComputeWidth()
        {
            float container = ContainerWidth;
            float? width = Length("width", container);
            if (width != null)
                return width.Value;
            if (UsedDisplayType == CssDisplayType.InlineImage)
                return ParsePx((SourceNode as XmlElement)?.GetAttribute("width"), container, FontSizePx) ?? Layout.GetImageWidth(SourceNode);
            if (IsInline)
                return 0f;
            Margin margin = ComputeMargin();
            return Math.Max(0f, container - margin.Left - margin.Right);
        }

        internal float ContentWidth
        {
            get
            {
                Margin padding = ComputePadding();
                Margin borders = ComputeBorderWidths();
                // A Width of 528 with 8 px padding and 1 px borders on each side gives 528 − 16 −
                // 2 = 510.
                return Math.Max(0f, Width - padding.Left - padding.Right - borders.Left - borders.Right);
            }
        }

        /// <summary>
        /// Cache for ContainerWidth that BoxLayout.Layout resets to null. Filling it asks the
        /// parent's nearest block for its ContentWidth, which computes that box's own width
        /// recursively up to the root. The root has no parent and uses Settings.PageWidth.
        /// </summary>
        internal float? mContainerWidth;
        internal float ContainerWidth => (mContainerWidth ?? (mContainerWidth = mParent != null ? mParent.NearestBlockBox.ContentWidth : Layout.Settings.PageWidth)).Value;

        public Margin ComputeMargin()
        {
            return Sides("margin-{0}", "");
        }

        public Margin ComputePadding()
        {
            return Sides("padding-{0}", "");
        }

        public Margin ComputeBorderWidths()
        {
            return Sides("border-{0}-width", "border-{0}-style");
        }

        /// <summary>
        /// Percentages on all four sides resolve against the container width, and unset or
        /// non-length values count as 0. When styleFormat is not empty, a side counts only if its
        /// border style is set and is not none or hidden, so a border width without a style adds
        /// nothing.
        /// </summary>
        Margin Sides(string format, string styleFormat)
        {
            float container = ContainerWidth;
            Func<string, float> side = s =>
            {
                if (styleFormat.Length > 0)
                {
                    string borderStyle = CachedStyle.Style.LookupString(string.Format(styleFormat, s));
                    if (borderStyle == null || borderStyle == "none" || borderStyle == "hidden")
                        return 0f;
                }
                return Length(string.Format(format, s), container) ?? 0f;
            };
            return new Margin(side("top"), side("right"), side("bottom"), side("left"));
        }

        /// <summary>A length property of this box in px; null when it is unset or not a length.</summary>
        internal float? Length(string property, float percentBase)
        {
            return ParsePx(CachedStyle.Style.LookupString(property), percentBase, FontSizePx);
        }

        /// <summary>
        /// Converts points to px at 96 dpi (96 / 72 = 4 / 3): 12pt gives 16 px, which is also what
        /// em lengths are multiplied by.
        /// </summary>
        internal float FontSizePx => CachedStyle.Style.FontSizePoints * 4f / 3f;

        internal static float? ParsePx(string text, float percentBase, float emBase)
        {
            Value value = new Value(text);
            if (!value.IsNumber)
                return null;
            // Em lengths are multiplied by emBase here. All other units, percentages included, go
            // to GetPixelValue with percentBase. For example, "2em" with a 12pt font is 2 × 16 =
            // 32.
            return value.Unit == Unit.Em ? (float)value.NumberValue * emBase : value.GetPixelValue(percentBase);
        }

        IBox Nearest(Func<IBox, bool> test)
        {
            // Starts at this box, so the test can match the box itself, then follows parent links
            // up to the root.
            for (Box box = this; box != null; box = box.mParent)
            {
                if (test(box))
                    return box;
            }
            return null;
        }

        /// <summary>The detached number element of a note: its number in the note's mc-footnote-format.</summary>
        public XmlNode GenerateFootnotePrefixXmlFor(XmlNode noteElement, int noteNumber, bool isBlockPrefix)
        {
            XmlDocument doc = noteElement.OwnerDocument;
            // The element is created in the note's document but is not inserted anywhere.
            XmlElement symbol = doc.CreateElement("TorbeTra", "NumberSymbol", kTorbeTraUri);
            // The note's own box style wins when the layout has a box for the note; otherwise this
            // box's style supplies mc-footnote-format.
            string format = Layout?.LookupBox(noteElement)?.CachedStyle.Style.LookupString("mc-footnote-format") ?? CachedStyle.Style.LookupString("mc-footnote-format");
            // Note 3 with format lower-roman as a block prefix gives "iii "; a missing or unlisted
            // format gives "3".
            symbol.InnerText = FormatNumber(noteNumber, format) + (isBlockPrefix ? " " : "");
            return symbol;
        }

        internal static string FormatNumber(int number, string format)
        {
            switch (format)
            {
                case "lower-alpha":
                case "lower-latin": return Alpha(number).ToLowerInvariant();
                case "upper-alpha":
                case "upper-latin": return Alpha(number);
                case "lower-roman": return Roman(number).ToLowerInvariant();
                case "upper-roman": return Roman(number);
                default: return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        static string Alpha(int number)
        {
            string text = "";
            // Bijective base 26: 1 is A, 26 is Z and 27 is AA. For 28, (28 − 1) % 26 = 1 gives B,
            // then number becomes 27 / 26 = 1, which gives A, so the result is AB. Zero or a
            // negative number gives an empty string.
            for (; number > 0; number = (number - 1) / 26)
                text = (char)('A' + (number - 1) % 26) + text;
            return text;
        }

        static string Roman(int number)
        {
            string[] digits = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string text = "";
            // Greedy: each value, largest first and subtractive pairs such as CM included, is
            // taken as often as it fits. 1994 gives M, CM, XC, IV, that is MCMXCIV, and 0 gives an
            // empty string.
            for (int i = 0; i < values.Length; i++)
            {
                for (; number >= values[i]; number -= values[i])
                    text += digits[i];
            }
            return text;
        }
    }

    /// <summary>A block-level box: paragraphs, list items, divs, captions, proxies.</summary>
    public partial class BlockBox : Box
    {
        public BlockBox(BoxLayout layout, XmlNode node, BoxStyle style, CssDisplayType displayType) : base(layout, node, style, displayType)
        {
        }
    }

    /// <summary>The box of the document element; BodyBox is the box of its body.</summary>
    public partial class RootBox : BlockBox
    {
        public RootBox(BoxLayout layout, XmlNode node, BoxStyle style, CssDisplayType displayType) : base(layout, node, style, displayType)
        {
        }

        /// <summary>
        /// The first child built from an element named body, or null when the root has none.
        /// </summary>
        public IBox BodyBox => mChildBoxes.FirstOrDefault(b => b.SourceName == "body");
    }

    /// <summary>An inline box: spans, links, variables, notes, keywords, images.</summary>
    public partial class SpanBox : Box
    {
        public SpanBox(BoxLayout layout, XmlNode node, BoxStyle style, CssDisplayType displayType) : base(layout, node, style, displayType)
        {
        }

        /// <summary>Content generated after the element: a variable's value.</summary>
        public XmlNode GeneratedAfterContent { get; internal set; }
        /// <summary>
        /// Counting as inline makes NearestBlockBox climb past spans and lets NextBox walk out of
        /// them at their end.
        /// </summary>
        protected override bool IsInline => true;
    }

    /// <summary>One text run.</summary>
    public partial class StringSimpleBox : Box
    {
        public StringSimpleBox(BoxLayout layout, XmlNode node, BoxStyle style) : base(layout, node, style, CssDisplayType.Inline)
        {
        }

        protected override bool IsInline => true;
    }

    /// <summary>A box that takes no place in the flow: display none, popup bodies, anchors of positioned boxes.</summary>
    public partial class InvisibleBox : SpanBox
    {
        public InvisibleBox(BoxLayout layout, XmlNode node, BoxStyle style, CssDisplayType displayType) : base(layout, node, style, displayType)
        {
        }

        /// <summary>
        /// Always false whatever the visibility property says, so FirstVisibleChildBox skips these
        /// boxes.
        /// </summary>
        public override bool IsVisible => false;
    }

    /// <summary>Holds the place of an absolutely positioned box, which is APBox.</summary>
    public partial class AbsolutePositionAnchorBox : InvisibleBox
    {
        public AbsolutePositionAnchorBox(BoxLayout layout, XmlNode node, BoxStyle style, Box apBox) : base(layout, node, style, CssDisplayType.None)
        {
            // The anchor stays in the parent's child list, while the positioned box is reached
            // only through APBox; BoxLayout's Tree walk relies on that.
            APBox = apBox;
        }

        public IBox APBox { get; }
    }
}
