/*
 * Builds the box tree for an XML document from a computed stylesheet, and keeps a node-to-box map
 * plus lists of boxes that need special handling. Layout drives the build: it creates the root
 * box, then Build picks a box class for each element from its display, position and float.
 * BuildChildren adds text runs and prunes whitespace, and BuildRows lays out table structure. Only
 * after the tree exists are the proxy, auto-number, equation and QR code lists refilled. LookupBox
 * and Boxes reflect the last Layout call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.CssKit.CssDom;
using TELTATRO.XmlKit;

namespace TELTATRO.XmlTextKit
{
    /// <summary>The box tree of a document, built from its XML and its computed stylesheet.</summary>
    public partial class BoxLayout : IDisposable
    {
        /// <summary>
        /// Maps each element to its box. Text runs are never registered, so LookupBox on a text
        /// node gives null.
        /// </summary>
        readonly Dictionary<XmlNode, IBox> mBoxMap = new Dictionary<XmlNode, IBox>();

        static BoxLayout()
        {
            // Runs once, before the first use of BoxLayout, and appends the embedded rules to the
            // static CssComputedStylesheet.DefaultStylesheet.
            using (var stream = typeof(BoxLayout).Assembly.GetManifestResourceStream("TELTATRO.XmlTextKit.Default.css"))
            {
                CssComputedStylesheet.DefaultStylesheet.Rules.AddRange(new CssStylesheet(new System.IO.StreamReader(stream).ReadToEnd()).Rules);
            }
        }

        public BoxLayout(BoxDocument document, CssComputedStylesheet stylesheet, IUrl baseUrl, LayoutSettings settings)
        {
            BoxDocument = document;
            Stylesheet = stylesheet;
            BaseUrl = baseUrl;
            // A null settings argument gets the defaults, so Settings is never null.
            Settings = settings ?? new LayoutSettings();
        }

        public BoxDocument BoxDocument { get; }
        public CssComputedStylesheet Stylesheet { get; }
        public IUrl BaseUrl { get; }
        public LayoutSettings Settings { get; }
        public EditorBehavior EditorBehavior { get; } = new EditorBehavior();
        public SharedResourcesManager SharedResourcesManager { get; } = new SharedResourcesManager();
        public bool FullLayout { get; set; }
        public RootBox RootBox { get; private set; }
        public List<IBox> ProxyBoxes { get; } = new List<IBox>();
        public List<IBox> AutoNumberedBoxes { get; } = new List<IBox>();
        public List<IBox> EquationBoxes { get; } = new List<IBox>();
        public List<IBox> QrCodeBoxes { get; } = new List<IBox>();

        /// <summary>Gives the value of a variable by its "Set.Name"; null leaves the variable's own text.</summary>
        public Func<string, string> VariableResolver { get; set; }

        /// <summary>
        /// Pre-order walk that is rebuilt lazily on each enumeration; Tree decides where positioned
        /// boxes appear.
        /// </summary>
        public IEnumerable<IBox> Boxes => RootBox == null ? Enumerable.Empty<IBox>() : Tree(RootBox);

        public IBox LookupBox(XmlNode node)
        {
            IBox box;
            return node != null && mBoxMap.TryGetValue(node, out box) ? box : null;
        }

        /// <summary>Builds (again) the box tree of the document.</summary>
        public void Layout()
        {
            // Clearing first means boxes from an earlier layout are no longer found by LookupBox.
            mBoxMap.Clear();
            XmlElement root = BoxDocument.XmlDocument.DocumentElement;
            BoxStyle style = new BoxStyle(StyleOf(root, null));
            RootBox = new RootBox(this, root, style, CssDisplayType.Block);
            // The root is right-to-left through its CSS direction or its dir attribute only;
            // unlike HasRTL, its text is not scanned.
            RootBox.HasRTL = style.Direction == CssDirection.Rtl || DirOf(root) == "rtl";
            Register(RootBox);
            BuildChildren(root, RootBox);
            ProxyBoxes.Clear();
            AutoNumberedBoxes.Clear();
            EquationBoxes.Clear();
            QrCodeBoxes.Clear();
            foreach (Box box in Boxes)
            {
                // Drops any cached ContainerWidth so it is worked out again from the finished
                // tree.
                box.mContainerWidth = null;
                // Text runs, inner table boxes, anchors and display:none boxes are never listed; a
                // popup-body InvisibleBox is not display none, so it can be listed.
                if (box is StringSimpleBox || box is TableBox || box is AbsolutePositionAnchorBox || box.UsedDisplayType == CssDisplayType.None)
                    continue;
                if (IsSet(box.CachedStyle.Style.LookupString("mc-proxy")))
                    ProxyBoxes.Add(box);
                if (IsSet(box.CachedStyle.Style.LookupString("mc-auto-number-format")))
                    AutoNumberedBoxes.Add(box);
                if (box.UsedDisplayType == CssDisplayType.InlineEquation)
                    EquationBoxes.Add(box);
                // The namespace must match exactly, while the local name is compared ignoring
                // case.
                if (box.SourceNode.NamespaceURI == Box.kTorbeTraUri && box.SourceNode.LocalName.Equals("qrcode", StringComparison.OrdinalIgnoreCase))
                    QrCodeBoxes.Add(box);
            }
        }

        public void Dispose()
        {
            mBoxMap.Clear();
            RootBox = null;
        }

        static bool IsSet(string value)
        {
            // Empty, missing and "none" all count as not set.
            return !string.IsNullOrEmpty(value) && value != "none";
        }

        static IEnumerable<IBox> Tree(IBox box)
        {
            var anchor = box as AbsolutePositionAnchorBox;
            // An anchor yields itself and then the positioned box's subtree in its place, because
            // the positioned box is in no child list. Other boxes yield themselves and then each
            // child's subtree in order.
            return new[] { box }.Concat(anchor != null ? Tree(anchor.APBox) : box.ChildBoxes.SelectMany(Tree));
        }

        void Register(Box box)
        {
            // A later registration for the same node replaces the earlier one.
            if (!(box is StringSimpleBox))
                mBoxMap[box.SourceNode] = box;
        }

        static void Adopt(Box parent, Box child)
        {
            // Sets both links so that ParentBox and ChildBoxes agree.
            child.mParent = parent;
            parent.mChildBoxes.Add(child);
        }

        void BuildChildren(XmlNode node, Box box)
        {
            // Elements become boxes. Text, CDATA and whitespace nodes become text runs that share
            // this box's style. Comments and processing instructions get no box.
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement element)
                    Build(element, box);
                else if (child is XmlCharacterData && !(child is XmlComment))
                    Adopt(box, new StringSimpleBox(this, child, box.CachedStyle));
            }
            string whiteSpace = box.CachedStyle.Style.LookupString("white-space");
            // Spans and pre or pre-wrap content keep all their whitespace runs.
            if (box is SpanBox || whiteSpace == "pre" || whiteSpace == "pre-wrap")
                return;
            List<IBox> children = box.mChildBoxes;
            // Indexes refer to the list before filtering, which ToList materializes before the
            // Clear below.
            Func<int, bool> inline = i => i >= 0 && i < children.Count && (children[i] is SpanBox && !(children[i] is InvisibleBox) || children[i] is StringSimpleBox);
            // A whitespace-only run survives only between two inline neighbours, where it
            // separates words. Text, space, span keeps the space; paragraph, newline, paragraph
            // drops the newline's box.
            var kept = children.Where((c, i) => !(c is StringSimpleBox && c.SourceNode.Value.Trim().Length == 0 && !(inline(i - 1) && inline(i + 1)))).ToList();
            children.Clear();
            children.AddRange(kept);
            // These trims change the Value of the text nodes in the source XML document itself.
            // XmlWhitespace nodes are not XmlText, so they are left untouched.
            if (children.FirstOrDefault() is StringSimpleBox first && first.SourceNode is XmlText)
                first.SourceNode.Value = first.SourceNode.Value.TrimStart();
            if (children.LastOrDefault() is StringSimpleBox last && last.SourceNode is XmlText)
                last.SourceNode.Value = last.SourceNode.Value.TrimEnd();
        }

        void Build(XmlElement element, Box parent)
        {
            // The style cascades from the parent box's style, so inherited properties follow the
            // box tree.
            BoxStyle style = new BoxStyle(StyleOf(element, parent.CachedStyle));
            CssDisplayType display = DisplayOf(element, style);
            string position = style.Style.LookupString("position");
            string floating = style.Style.LookupString("float");
            bool absolute = position == "absolute" || position == "fixed";
            bool isFloating = floating == "left" || floating == "right";
            Box box;
            // A display:none element gets an InvisibleBox and no boxes for its descendants,
            // because the method returns before BuildChildren.
            if (display == CssDisplayType.None)
            {
                box = new InvisibleBox(this, element, style, display);
                Register(box);
                Adopt(parent, box);
                return;
            }
            // Order matters: a custom action beats a table display, and absolute or floating
            // elements become blocks even when their display is inline.
            if (CustomProcessingBox.HasAction(element))
                box = new CustomProcessingBox(this, element, style);
            else if (display == CssDisplayType.Table || display == CssDisplayType.InlineTable)
                box = new TableOuterBox(this, element, style, display);
            else if (display == CssDisplayType.TorbeTraPopupBody)
                box = new InvisibleBox(this, element, style, display);
            else if (absolute || isFloating || !IsInline(display))
                box = new BlockBox(this, element, style, display);
            else
                box = new SpanBox(this, element, style, display);
            box.mFloating = isFloating;
            box.mAbsolute = absolute;
            box.HasRTL = HasRTL(element, style);
            Register(box);
            // The anchor keeps the element's place among its siblings. The positioned box keeps a
            // parent link without being a child, so its ContainerWidth resolves against the same
            // parent.
            if (absolute)
            {
                var anchor = new AbsolutePositionAnchorBox(this, element, style, box);
                Adopt(parent, anchor);
                box.mParent = parent;
            }
            else
            {
                Adopt(parent, box);
            }
            // The resolved variable value is stored as generated content, and the element's own
            // children still get boxes below.
            if (box is SpanBox span && display == CssDisplayType.TorbeTraVariable)
                span.GeneratedAfterContent = VariableValue(element);
            if (box is TableOuterBox outer)
            {
                // The inner table copies the outer box's right-to-left flag. A caption, if any, is
                // inserted in front of it by BuildRows, and PlaceCells runs only after all rows
                // exist.
                outer.InnerTable = new TableBox(this, element, style) { HasRTL = box.HasRTL };
                Adopt(outer, outer.InnerTable);
                BuildRows(element, outer.InnerTable, outer);
                outer.InnerTable.PlaceCells();
            }
            else if (display != CssDisplayType.InlineEquation && display != CssDisplayType.InlineImage)
            {
                // Images and equations get no child boxes.
                BuildChildren(element, box);
            }
        }

        void BuildRows(XmlElement element, TableBox table, TableOuterBox outer)
        {
            // For the table element this is the outer box's style. For a row group it is the
            // group's InvisibleBox, which is registered before the recursive call, so rows inherit
            // the group's style.
            BoxStyle parentStyle = (LookupBox(element) as Box)?.CachedStyle ?? table.CachedStyle;
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                BoxStyle style = new BoxStyle(StyleOf(child, parentStyle));
                CssDisplayType display = DisplayOf(child, style);
                // Only the first caption is used; a later one matches no branch and gets no box.
                if (display == CssDisplayType.TableCaption && outer.CaptionBox == null)
                {
                    var caption = new BlockBox(this, child, style, display);
                    Register(caption);
                    // Inserted at the front so the caption comes before the inner table among the
                    // outer box's children.
                    outer.mChildBoxes.Insert(0, caption);
                    caption.mParent = outer;
                    outer.CaptionBox = caption;
                    BuildChildren(child, caption);
                }
                else if (display == CssDisplayType.TableRow)
                {
                    var row = new TableRowBox(this, child, style, table);
                    Register(row);
                    table.Rows.Add(row);
                    Adopt(table, row);
                    foreach (XmlElement cellElement in child.ChildNodes.OfType<XmlElement>())
                    {
                        BoxStyle cellStyle = new BoxStyle(StyleOf(cellElement, style));
                        // Child elements of a row that are not table cells get no box.
                        if (DisplayOf(cellElement, cellStyle) != CssDisplayType.TableCell)
                            continue;
                        var cell = new TableCellBlockBox(this, cellElement, cellStyle, table);
                        cell.HasRTL = HasRTL(cellElement, cellStyle);
                        Register(cell);
                        row.Cells.Add(cell);
                        Adopt(row, cell);
                        BuildChildren(cellElement, cell);
                    }
                }
                else if (display == CssDisplayType.TableRowGroup || display == CssDisplayType.TableHeaderGroup || display == CssDisplayType.TableFooterGroup || display == CssDisplayType.TableColumnGroup || display == CssDisplayType.TableColumn)
                {
                    // Groups and columns are registered but never adopted, and their rows go
                    // straight into the table, so the row list is flat across groups.
                    Register(new InvisibleBox(this, child, style, display));
                    BuildRows(child, table, outer);
                }
            }
        }

        static bool IsInline(CssDisplayType display)
        {
            // These display types give a SpanBox, unless the element is absolute or floating.
            switch (display)
            {
                case CssDisplayType.Inline:
                case CssDisplayType.Image:
                case CssDisplayType.InlineImage:
                case CssDisplayType.InlineEquation:
                case CssDisplayType.TorbeTraVariable:
                case CssDisplayType.TorbeTraFootnoteBody:
                case CssDisplayType.TorbeTraConceptLinkPopup:
                case CssDisplayType.TorbeTraConceptTerm:
                case CssDisplayType.TorbeTraConceptLink:
                case CssDisplayType.TorbeTraKeywordLink:
                case CssDisplayType.TorbeTraRelatedTopicPopup:
                case CssDisplayType.TorbeTraShortcut:
                case CssDisplayType.TorbeTraExpandingBodyInline:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The display type of an element: its CSS display ("list-item" is ListItem); an img is always an InlineImage.</summary>
        internal static CssDisplayType DisplayOf(XmlElement element, BoxStyle style)
        {
            CssDisplayType display = style.Style.LookupEnum("display", CssDisplayType.Inline);
            // An img is forced to InlineImage unless it is display:none, so a block display on an
            // img is overridden.
            if (element.LocalName == "img" && display != CssDisplayType.None)
                display = CssDisplayType.InlineImage;
            return display;
        }

        /// <summary>True when the element runs right to left (CSS direction or dir) or its text holds right-to-left letters.</summary>
        static bool HasRTL(XmlElement element, BoxStyle style)
        {
            // Besides direction and dir, any right-to-left letter in the element's whole text
            // turns the flag on.
            return style.Direction == CssDirection.Rtl || DirOf(element) == "rtl" || BidiHelpers.HasRTL(element.InnerText);
        }

        static string DirOf(XmlElement element)
        {
            // The nearest element with a dir attribute decides, the element itself included; an
            // empty dir stops the search and returns an empty string.
            for (XmlElement e = element; e != null; e = e.ParentNode as XmlElement)
            {
                if (e.HasAttribute("dir"))
                    return e.GetAttribute("dir");
            }
            return null;
        }

        XmlNode VariableValue(XmlElement element)
        {
            // The resolver gets the element's name attribute; with no resolver set, the value is
            // null as well.
            string value = VariableResolver?.Invoke(element.GetAttribute("name"));
            if (value == null)
                return element.HasChildNodes ? element.Clone() : null;
            // The span is created in the same document but not inserted. Setting InnerText stores
            // the value as text, so markup in it is not parsed.
            XmlElement generated = element.OwnerDocument.CreateElement("span");
            generated.InnerText = value;
            return generated;
        }

        internal float GetImageWidth(XmlNode image)
        {
            string src = ((XmlElement)image).GetAttribute("src");
            if (BoxDocument.SourceUrl == null || src.Length == 0)
                return 0f;
            // A relative src is resolved against the folder of the document's source URL.
            var url = new Url(src).ToAbsolute(BoxDocument.SourceUrl.ToFolder());
            try
            {
                // A missing file, or any error while reading the image, gives 0 instead of an
                // exception.
                return url.DoesFileExist() ? ImageUtility.GetImageSize(url.ToFileSystemPath()).Width : 0f;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        CssComputedStyle StyleOf(XmlElement element, BoxStyle parent)
        {
            // The root passes a null parent style.
            return Stylesheet.GetStyle(element, parent?.Style);
        }
    }
}
