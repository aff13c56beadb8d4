/*
 * Models a table as an outer box with a caption and an inner grid of rows, cells and computed
 * columns. PlaceCells walks the rows in order and puts each cell in the first free slot of its
 * row, marking every slot its spans cover. It then sizes columns from col elements, cell widths
 * and inline image widths, and shares the leftover table width among unsized columns. Cell and
 * table widths are sums over Columns, so they come out as zero until PlaceCells has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CssKit;

namespace TELTATRO.XmlTextKit
{
    public enum TableAutoFitMethod
    {
        None,
        AutoFitContents,
        AutoFitWindow
    }

    /// <summary>The box of a table element: its caption and the inner table.</summary>
    public partial class TableOuterBox : Box
    {
        public TableOuterBox(BoxLayout layout, XmlNode node, BoxStyle style, CssDisplayType displayType) : base(layout, node, style, displayType)
        {
        }

        public TableBox InnerTable { get; internal set; }
        public IBox CaptionBox { get; internal set; }

        public TableAutoFitMethod AutoFitMethod
        {
            get
            {
                // Only table-layout auto fits at all. Then a percent width fits the window and any
                // other or missing width fits the contents, so auto with width 50% gives
                // AutoFitWindow.
                if (CachedStyle.Style.LookupString("table-layout") != "auto")
                    return TableAutoFitMethod.None;
                return CachedStyle.UserWidth != null && CachedStyle.UserWidth.Unit == Unit.Percent ? TableAutoFitMethod.AutoFitWindow : TableAutoFitMethod.AutoFitContents;
            }
        }
    }

    /// <summary>The grid of a table: columns with widths in px, rows and cells placed by their spans.</summary>
    public partial class TableBox : Box
    {
        public TableBox(BoxLayout layout, XmlNode node, BoxStyle style) : base(layout, node, style, CssDisplayType.Table)
        {
        }

        public TableColumn[] Columns { get; private set; } = new TableColumn[0];
        public List<TableRowBox> Rows { get; } = new List<TableRowBox>();

        public string GetSourceString(string attributeName)
        {
            return (SourceNode as XmlElement)?.GetAttribute(attributeName);
        }

        /// <summary>
        /// Matches only the cell that starts in this row at this column. A slot covered by another
        /// cell's span, or a row out of range, gives null.
        /// </summary>
        public TableCellBlockBox FindCellAt(int rowIndex, int colIndex)
        {
            return rowIndex >= 0 && rowIndex < Rows.Count ? Rows[rowIndex].Cells.FirstOrDefault(c => c.ColIndex == colIndex) : null;
        }

        public TableCellBlockBox FindCellCoveringAt(int rowIndex, int colIndex)
        {
            return Rows.SelectMany(r => r.Cells).FirstOrDefault(c => c.RowIndex <= rowIndex && rowIndex <= c.RowMaxIndex && c.ColIndex <= colIndex && colIndex <= c.ColMaxIndex);
        }

        protected override float ComputeWidth()
        {
            return Columns.Sum(c => c.Width);
        }

        /// <summary>Places the cells on the grid (row and column spans) and sizes the columns.</summary>
        internal void PlaceCells()
        {
            // Slots are keyed as row shifted left 32 bits plus column, so (2, 3) and (3, 2) never
            // collide.
            var taken = new HashSet<long>();
            int columnCount = 0;
            for (int r = 0; r < Rows.Count; r++)
            {
                Rows[r].RowIndex = r;
                int c = 0;
                foreach (TableCellBlockBox cell in Rows[r].Cells)
                {
                    // Skips slots claimed earlier: if the cell at (0, 0) has rowspan 2, the first
                    // cell of row 1 lands in column 1.
                    while (taken.Contains(((long)r << 32) + c))
                        c++;
                    cell.RowIndex = r;
                    cell.ColIndex = c;
                    // Row spans are clamped to the rows left, so rowspan 5 in row 1 of 3 becomes
                    // 2. Column spans are not clamped and widen the grid instead.
                    cell.RowSpan = Math.Max(1, Math.Min(cell.RowSpan, Rows.Count - r));
                    for (int i = r; i <= cell.RowMaxIndex; i++)
                    {
                        for (int j = c; j <= cell.ColMaxIndex; j++)
                            taken.Add(((long)i << 32) + j);
                    }
                    c += cell.ColSpan;
                    columnCount = Math.Max(columnCount, c);
                }
            }
            var columns = new TableColumn[columnCount];
            // Table width comes from the CSS width on mParent, else the table's width attribute,
            // else mParent's content width.
            float tableWidth = mParent.Length("width", mParent.ContainerWidth) ?? AttributePx("width", mParent.ContainerWidth) ?? mParent.ContentWidth;
            // col elements, direct or inside a colgroup, in document order; the i-th one gives
            // column i its width.
            XmlNode[] cols = SourceNode.SelectNodes("*[local-name()='col' or local-name()='colgroup']/descendant-or-self::*[local-name()='col']").Cast<XmlNode>().ToArray();
            float fixedWidth = 0f;
            for (int i = 0; i < columnCount; i++)
            {
                var column = columns[i] = new TableColumn();
                // A col width wins, else the first single-column cell with a CSS or attribute
                // width. Cells spanning several columns never size a column or set its minimum.
                string source = i < cols.Length ? SourceWidthOf(cols[i]) : null;
                foreach (TableCellBlockBox cell in Rows.SelectMany(row => row.Cells).Where(cell => cell.ColIndex == i && cell.ColSpan == 1))
                {
                    source = source ?? SourceWidthOf(cell.SourceNode);
                    column.ContentMinWidth = Math.Max(column.ContentMinWidth, cell.WidestImage());
                }
                column.SourceWidth = source;
                // A parsed width makes the column fixed, kept as percent when the text ends in %
                // and as px otherwise. The used width never drops below the image minimum, so
                // 100px with a 150px image gives 150.
                float? px = ParsePx(source, tableWidth, FontSizePx);
                if (px != null)
                {
                    column.SourceWidthValue = source.Trim().EndsWith("%") ? new Value(float.Parse(source.Trim().TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture), Unit.Percent) : new Value(px.Value, Unit.Pixel);
                    column.Width = Math.Max(px.Value, column.ContentMinWidth);
                    fixedWidth += column.Width;
                }
            }
            // Unsized columns split evenly what the fixed ones leave, each kept at least at its
            // minimum. For example, a 600px table with one 200px column and two unsized ones gives
            // each of them 200. If fixed columns exceed the table width, the others get only their
            // minimum. With no unsized columns the loop body never runs, so there is no division
            // by zero.
            int autoColumns = columns.Count(c => c.SourceWidthValue == null);
            foreach (TableColumn column in columns.Where(c => c.SourceWidthValue == null))
                column.Width = Math.Max(column.ContentMinWidth, Math.Max(0f, tableWidth - fixedWidth) / autoColumns);
            Columns = columns;
        }

        /// <summary>
        /// A CSS width on the node's box wins unless it is empty or auto; next comes the width
        /// attribute. Empty gives null, so the caller falls through to its next source.
        /// </summary>
        string SourceWidthOf(XmlNode node)
        {
            string css = Layout.LookupBox(node)?.GetStyle().LookupString("width");
            if (!string.IsNullOrEmpty(css) && css != "auto")
                return css;
            string attribute = (node as XmlElement)?.GetAttribute("width");
            return string.IsNullOrEmpty(attribute) ? null : attribute;
        }

        float? AttributePx(string name, float percentBase)
        {
            return ParsePx(GetSourceString(name), percentBase, FontSizePx);
        }
    }

    /// <summary>A column of a table grid.</summary>
    public partial class TableColumn
    {
        public float Width { get; internal set; }
        public string SourceWidth { get; internal set; }
        public Value SourceWidthValue { get; internal set; }
        public bool HasPercentWidth => SourceWidthValue != null && SourceWidthValue.Unit == Unit.Percent;
        public float ContentMinWidth { get; internal set; }
    }

    /// <summary>A table row and the cells that start in it.</summary>
    public partial class TableRowBox : Box
    {
        public TableRowBox(BoxLayout layout, XmlNode node, BoxStyle style, TableBox table) : base(layout, node, style, CssDisplayType.TableRow)
        {
            Table = table;
        }

        public TableBox Table { get; }
        public int RowIndex { get; internal set; }
        public List<TableCellBlockBox> Cells { get; } = new List<TableCellBlockBox>();
    }

    /// <summary>A table cell with its place and spans on the grid.</summary>
    public partial class TableCellBlockBox : BlockBox
    {
        public TableCellBlockBox(BoxLayout layout, XmlNode node, BoxStyle style, TableBox table) : base(layout, node, style, CssDisplayType.TableCell)
        {
            Table = table;
            style.Cell = this;
            // A missing or non-numeric span reads as 1, and zero or negative values are raised to
            // 1, so each cell covers at least one slot.
            ColSpan = Math.Max(1, XmlConvertInt(node, "colspan"));
            RowSpan = Math.Max(1, XmlConvertInt(node, "rowspan"));
        }

        public TableBox Table { get; }
        public int RowIndex { get; internal set; }
        public int ColIndex { get; internal set; }
        public int RowSpan { get; internal set; }
        public int ColSpan { get; internal set; }
        public int RowMaxIndex => RowIndex + RowSpan - 1;
        public int ColMaxIndex => ColIndex + ColSpan - 1;

        protected override float ComputeWidth()
        {
            return Table.Columns.Skip(ColIndex).Take(ColSpan).Sum(c => c.Width);
        }

        internal float WidestImage()
        {
            Margin padding = ComputePadding();
            Margin borders = ComputeBorderWidths();
            // DefaultIfEmpty gives 0 when a cell has no inline image. Padding and borders are then
            // not added, so such a cell sets no minimum.
            float widest = Descendants(this).Where(b => b.UsedDisplayType == CssDisplayType.InlineImage).Select(b => b.Width).DefaultIfEmpty(0f).Max();
            return widest > 0f ? widest + padding.Left + padding.Right + borders.Left + borders.Right : 0f;
        }

        static IEnumerable<IBox> Descendants(IBox box)
        {
            return box.ChildBoxes.SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }

        static int XmlConvertInt(XmlNode node, string name)
        {
            int value;
            return int.TryParse((node as XmlElement)?.GetAttribute(name), out value) ? value : 1;
        }
    }
}
