/*
 * Builds the WordprocessingML markup for tables and lists in this partial MsWordDocument: w:tbl
 * elements with their properties, grid, rows and cells, cell merges, spacer paragraphs, list
 * definitions and list instances. Widths are stored in twips. Pixels are multiplied by 15, points
 * by 20, and a percentage becomes fiftieths of a percent, or a twip share of the table's width,
 * which falls back to the section's text width. Cell widths read the table's w:tblW and its grid
 * columns, so AddTable and AddTableGrid with its columns should run before AddTableCell for a
 * column width to be found. Lists pair w:listDef entries with w:list instances, and both take
 * their ids from the count of existing siblings.
 */
using System;
using System.Xml;
using TELTATRO.CssKit;

namespace TELTATRO.MsWordKit
{
    public partial class MsWordDocument
    {
        /// <summary>
        /// Creates the table and its w:tblPr. A div table, or one with no style, gets an auto
        /// width; any other takes the user width. Style margins, borders and shading are applied
        /// only when a style is given.
        /// </summary>
        public XmlNode AddTable(XmlNode parent, IInheritedStyle style, bool isDivTable, bool noSideCellPadding)
        {
            XmlNode table = InsertInSection(parent, CreateElement("w:tbl"));
            XmlNode tblPr = AddElement(table, "w:tblPr");
            // In right-to-left boxes the table is marked bidi-visual so its columns run from right
            // to left.
            if (BoxDirection == CssDirection.Rtl)
                AddElement(tblPr, "w:bidiVisual");
            SetWidth(AddElement(tblPr, "w:tblW"), style == null || isDivTable ? null : style.UserWidth);
            if (style != null)
            {
                XmlNode ind = AcquireChild(tblPr, "w:tblInd");
                // The indent uses the margin on the start side: the right margin in RTL, the left
                // margin otherwise.
                SetAttribute(ind, "w:w", Twips(BoxDirection == CssDirection.Rtl ? style.Margin.Right : style.Margin.Left));
                SetAttribute(ind, "w:type", "dxa");
                SetBorders(tblPr, "w:tblBorders", style);
                SetShading(tblPr, style);
            }
            XmlNode mar = AcquireChild(tblPr, "w:tblCellMar");
            // Only the left and right cell margins are written. 108 twips is 5.4pt, and
            // noSideCellPadding sets both to 0.
            foreach (string side in new[] { "w:left", "w:right" })
            {
                XmlNode m = AddElement(mar, side);
                SetAttribute(m, "w:w", noSideCellPadding ? 0 : 108);
                SetAttribute(m, "w:type", "dxa");
            }
            return table;
        }

        public void AddParagraphSpacerBeforeCollapsed(XmlNode parent, float points)
        {
            // The spacer's space sits after the spacer paragraph (w:after), and its w:before is
            // zero.
            AddSpacer(parent, 0, Twips(points));
        }

        public void AddParagraphSpacerAfterCollapsed(XmlNode parent, float points)
        {
            // The mirror case: the space sits before the spacer paragraph, and w:after is zero.
            AddSpacer(parent, Twips(points), 0);
        }

        /// <summary>An empty paragraph one twentieth of a point high whose spacing gives the margin around a table.</summary>
        private void AddSpacer(XmlNode parent, int before, int after)
        {
            // AddParagraph places the paragraph through InsertInSection, as tables are placed.
            XmlNode p = AddParagraph(parent);
            XmlNode pPr = AddElement(p, "w:pPr");
            XmlNode spacing = AddElement(pPr, "w:spacing");
            SetAttribute(spacing, "w:before", before);
            SetAttribute(spacing, "w:after", after);
            // An exact line rule of 20 twips fixes the paragraph's line height no matter what its
            // text would need.
            SetAttribute(spacing, "w:line", 20);
            SetAttribute(spacing, "w:line-rule", "exact");
            // A run font size of 2 half-points (1pt) keeps the paragraph mark small.
            SetVal(AddElement(pPr, "w:rPr"), "w:sz", "2");
        }

        public XmlNode AddTableGrid(XmlNode table)
        {
            // Reuses an existing grid, so calling this twice gives the same w:tblGrid.
            XmlNode grid = LookupChild(table, "w:tblGrid");
            if (grid == null)
                grid = table.InsertAfter(CreateElement("w:tblGrid"), LookupChild(table, "w:tblPr"));
            return grid;
        }

        public void AddGridCol(XmlNode grid, float widthPixels)
        {
            // 15 twips per pixel assumes 96 pixels per inch (0.75pt each). For example, 100px
            // gives 1500. The cast truncates fractions.
            AddElement(grid, "w:gridCol", "w:w", ((int)(widthPixels * 15f)).ToString());
        }

        public void AddGridCol(XmlNode grid, Value width)
        {
            // A percent column is resolved against the table that owns the grid. Any other unit
            // goes through points times 20, so 36pt gives 720.
            float twips = width.Unit == Unit.Percent ? ShareOfTableTwips(grid.ParentNode, width) : width.GetPointValue() * 20f;
            AddElement(grid, "w:gridCol", "w:w", ((int)twips).ToString());
        }

        /// <summary>A percent width's share of its table's width, in twips: a grid column's or a cell's.</summary>
        private float ShareOfTableTwips(XmlNode table, Value percent)
        {
            // Example: 25% of a 9000-twip table gives 2250.
            return (float)percent.NumberValue * TableWidthTwips(table) / 100f;
        }

        /// <summary>The width that a percent column is a share of: the table's w:tblW, a share of the text width when pct, the text width when auto.</summary>
        private float TableWidthTwips(XmlNode table)
        {
            // Reads the w:tblW that AddTable, SetWidth or SetTableWidth wrote. A missing w:w
            // counts as 0.
            XmlNode width = LookupChild(LookupChild(table, "w:tblPr"), "w:tblW");
            float w = XmlConvert.ToSingle(GetAttribute(width, "w:w", "0"));
            string type = GetAttribute(width, "w:type");
            // dxa is taken as is. pct is in fiftieths, so 5000 means the full text width: w=2500
            // against 8640 gives 4320. Auto, or a missing type, uses the whole text width.
            return type == "dxa" ? w : type == "pct" ? TextWidthTwips() * w / 5000f : TextWidthTwips();
        }

        /// <summary>The current section's page width less its side margins; a missing value is the 8.5in page or a 1.25in margin, as the Word compiler assumes.</summary>
        private float TextWidthTwips()
        {
            // Prefers the stored section properties, and otherwise looks up w:sectPr in the
            // current section.
            XmlNode sectPr = mSectionProperties ?? LookupChild(AcquireSection(), "w:sectPr");
            XmlNode pgSz = LookupChild(sectPr, "w:pgSz"), pgMar = LookupChild(sectPr, "w:pgMar");
            // With every value missing: 12240 - 1800 - 1800 = 8640 twips.
            return XmlConvert.ToSingle(GetAttribute(pgSz, "w:w", "12240")) - XmlConvert.ToSingle(GetAttribute(pgMar, "w:left", "1800")) - XmlConvert.ToSingle(GetAttribute(pgMar, "w:right", "1800"));
        }

        /// <summary>Sets a w:tblW or w:tcW: a percentage in fiftieths of a percent (pct), else twips (dxa); null gives auto.</summary>
        public void SetWidth(XmlNode widthElement, Value width)
        {
            // A null or non-numeric width (a keyword, for example) becomes auto with w:w 0.
            if (width == null || !width.IsNumber)
            {
                SetAttribute(widthElement, "w:w", 0);
                SetAttribute(widthElement, "w:type", "auto");
            }
            else if (width.Unit == Unit.Percent)
            {
                // 50% becomes 2500. The cast truncates, so 33.33% becomes 1666.
                SetAttribute(widthElement, "w:w", (int)(width.NumberValue * 50));
                SetAttribute(widthElement, "w:type", "pct");
            }
            else
            {
                // Points times 20: 72pt becomes 1440 twips.
                SetAttribute(widthElement, "w:w", (int)(width.GetPointValue() * 20f));
                SetAttribute(widthElement, "w:type", "dxa");
            }
        }

        public void SetTableWidth(XmlNode table, float widthPixels)
        {
            // Overwrites any width already set, including one that AddTable wrote from the style.
            XmlNode width = AcquireChild(AcquireChild(table, "w:tblPr"), "w:tblW");
            SetAttribute(width, "w:w", (int)(widthPixels * 15f));
            SetAttribute(width, "w:type", "dxa");
        }

        public XmlNode AddTableRow(XmlNode table, IInheritedStyle style)
        {
            // Rows are appended at the end of the table, and the style is not applied to them.
            return AddElement(table, "w:tr");
        }

        /// <summary>
        /// The cell width is chosen in order: a percent share of a sized table, the laid-out pixel
        /// width, the current grid column's width, and finally the style's user width or auto. Div
        /// cells skip the first two.
        /// </summary>
        public XmlNode AddTableCell(XmlNode row, IInheritedStyle style, bool isDivCell)
        {
            XmlNode cell = AddElement(row, "w:tc");
            XmlNode tcPr = AddElement(cell, "w:tcPr");
            XmlNode width = AddElement(tcPr, "w:tcW");
            // A row not yet attached to a table has no grid, and the grid column step is then
            // skipped.
            XmlNode grid = row.ParentNode == null ? null : LookupChild(row.ParentNode, "w:tblGrid");
            // CurrentColumnIndex must be kept in step by the caller. An index past the last grid
            // column gives no column.
            XmlNode col = grid == null || CurrentColumnIndex >= grid.ChildNodes.Count ? null : grid.ChildNodes[CurrentColumnIndex];
            // A table cell is written at its laid-out width, unscaled: the Word compiler scales the cells' twip
            // widths to the grid once the rows are written. A percent cell of a table with a width,
            // which the compiler does not scale, is a share of that width, as its grid column is.
            if (!isDivCell && style != null && style.UserWidth != null && style.UserWidth.Unit == Unit.Percent && GetAttribute(LookupChild(LookupChild(row.ParentNode, "w:tblPr"), "w:tblW"), "w:type", "auto") != "auto")
            {
                // Example: a 30% cell in a 9000-twip table gives 2700 twips, the same share its
                // grid column received.
                SetAttribute(width, "w:w", (int)ShareOfTableTwips(row.ParentNode, style.UserWidth));
                SetAttribute(width, "w:type", "dxa");
            }
            else if (!isDivCell && style != null && style.WidthPixels > 0)
            {
                // Uses the 15-twips-per-pixel rule, as grid columns do: 120px gives 1800.
                SetAttribute(width, "w:w", (int)(style.WidthPixels * 15f));
                SetAttribute(width, "w:type", "dxa");
            }
            else if (col != null)
            {
                // Copies the grid column's twip width, so the cell matches the column it starts
                // in.
                SetAttribute(width, "w:w", GetAttribute(col, "w:w"));
                SetAttribute(width, "w:type", "dxa");
            }
            else
                SetWidth(width, style == null ? null : style.UserWidth);
            if (style != null)
            {
                SetBorders(tcPr, "w:tcBorders", style);
                SetShading(tcPr, style);
                // Only middle and bottom are written (middle as center). Top, or any other value,
                // keeps Word's default.
                string valign = style.Style.LookupString("vertical-align", null);
                if (valign == "middle" || valign == "bottom")
                    SetVal(tcPr, "w:vAlign", valign == "middle" ? "center" : "bottom");
            }
            return cell;
        }

        private XmlNode AcquireCellProperties(XmlNode cell)
        {
            // w:tcPr must be the first child of w:tc, so a new one is prepended rather than
            // appended.
            return LookupChild(cell, "w:tcPr") ?? cell.PrependChild(CreateElement("w:tcPr"));
        }

        /// <summary>A covered cell still needs a paragraph to be valid.</summary>
        private void AddMerge(XmlNode cell, string name, string value)
        {
            // Writes w:hmerge or w:vmerge with restart or continue into the cell properties.
            SetVal(AcquireCellProperties(cell), name, value);
            // Only a continue cell is covered, and it gets an empty paragraph unless it already
            // holds a paragraph or a nested table.
            if (value == "continue" && LookupChild(cell, "w:p") == null && LookupChild(cell, "w:tbl") == null)
                AddElement(cell, "w:p");
        }

        public void SetHmergeStart(XmlNode cell)
        {
            AddMerge(cell, "w:hmerge", "restart");
        }

        public void SetVmergeStart(XmlNode cell)
        {
            AddMerge(cell, "w:vmerge", "restart");
        }

        public void AddHMergeCell(XmlNode cell, bool isLast)
        {
            AddMerge(cell, "w:hmerge", "continue");
        }

        public void AddVMergeCell(XmlNode cell, bool isLast)
        {
            AddMerge(cell, "w:vmerge", "continue");
        }

        public void AddCellRightBorder(XmlNode cell, IInheritedStyle coveringCellStyle)
        {
            // Draws the covering cell's right border on this covered cell, because the covered
            // cell is the one at the merged area's edge.
            SetBorder(AcquireChild(AcquireCellProperties(cell), "w:tcBorders"), "right", coveringCellStyle);
        }

        public void AddCellBottomBorder(XmlNode cell, IInheritedStyle coveringCellStyle)
        {
            // Likewise for the bottom edge of a vertically merged area.
            SetBorder(AcquireChild(AcquireCellProperties(cell), "w:tcBorders"), "bottom", coveringCellStyle);
        }

        public XmlNode AcquireListDefinition()
        {
            XmlNode lists = AcquireLists();
            // The new id is the number of existing definitions, so ids run 0, 1, 2 in the order
            // they are created.
            int id = lists.SelectNodes("w:listDef", mNamespaces).Count;
            XmlNode definition = CreateElement("w:listDef");
            SetAttribute(definition, "w:listDefId", id);
            XmlNode firstList = LookupChild(lists, "w:list");
            // Definitions go before the first list instance. If there is none, InsertBefore with
            // null appends.
            lists.InsertBefore(definition, firstList);
            // Each new definition gets its own list instance at once.
            AddList(definition);
            return definition;
        }

        private XmlNode AcquireLists()
        {
            // Looks up w:lists under the root element, naming w:styles, w:docPr and w:body as the
            // elements it goes before.
            return AcquireChildBefore(mDoc.DocumentElement, "w:lists", "w:styles", "w:docPr", "w:body");
        }

        private XmlNode AddList(XmlNode definition)
        {
            XmlNode lists = AcquireLists();
            XmlNode list = AddElement(lists, "w:list");
            // The count is taken after the append, so instance numbers start at 1: the first
            // w:list gets ilfo 1.
            SetAttribute(list, "w:ilfo", lists.SelectNodes("w:list", mNamespaces).Count);
            // w:ilst links the instance to its definition's w:listDefId.
            SetVal(list, "w:ilst", GetAttribute(definition, "w:listDefId"));
            return list;
        }

        public int LookupLastListId()
        {
            XmlNode list = LookupLastChildWithTagName(AcquireLists(), "w:list");
            // Returns -1 when no list instance exists yet.
            return list == null ? -1 : int.Parse(GetAttribute(list, "w:ilfo"));
        }

        public int LookupListId(XmlNode listDefinition)
        {
            string id = GetAttribute(listDefinition, "w:listDefId");
            // The first instance pointing at the definition wins. Instances added later by
            // MakeListOverride are not returned while an earlier one exists.
            foreach (XmlNode list in AcquireLists().ChildNodes)
                if (list.Name == "w:list" && GetAttribute(LookupChild(list, "w:ilst"), "w:val") == id)
                    return int.Parse(GetAttribute(list, "w:ilfo"));
            return -1;
        }

        public bool DepthNodesAreEqual(XmlNode a, XmlNode b)
        {
            // Compares the serialized XML, so attribute order and whitespace count. A null on
            // either side is never equal.
            return a != null && b != null && a.OuterXml == b.OuterXml;
        }

        /// <summary>A new list instance of the definition whose level <paramref name="depth"/> is replaced and restarts.</summary>
        public int MakeListOverride(XmlNode listDefinition, int depth, XmlNode depthNode)
        {
            // A fresh instance of the same definition. Paragraphs already using the old instance
            // keep their numbering.
            XmlNode list = AddList(listDefinition);
            XmlNode over = AddElement(list, "w:lvlOverride", "w:ilvl", depth.ToString());
            // The override restarts this level at 1 and replaces its w:lvl with a deep copy, so
            // depthNode itself is left where it is.
            SetVal(over, "w:startOverride", "1");
            over.AppendChild(depthNode.CloneNode(true));
            return int.Parse(GetAttribute(list, "w:ilfo"));
        }

        /// <summary>A w:lvl for one depth of a list: number format or bullet, text, and indent (points).</summary>
        public XmlNode CreateDepthDefinition(int depth, int indent, IInheritedStyle style, CssListStylePosition position, CssListStyleType type)
        {
            XmlNode lvl = CreateElement("w:lvl");
            SetAttribute(lvl, "w:ilvl", depth);
            SetVal(lvl, "w:start", "1");
            // Level text such as "%1." for depth 0 or "%2." for depth 1 shows that level's number
            // followed by a dot.
            string text = string.Format("%{0}.", depth + 1);
            string nfc;
            switch (type)
            {
                case CssListStyleType.Decimal: nfc = "0"; break;
                case CssListStyleType.UpperRoman: nfc = "1"; break;
                case CssListStyleType.LowerRoman: nfc = "2"; break;
                case CssListStyleType.UpperAlpha: nfc = "3"; break;
                case CssListStyleType.LowerAlpha: nfc = "4"; break;
                // None has an empty level text, so no marker is drawn.
                case CssListStyleType.None: nfc = "255"; text = ""; break;
                case CssListStyleType.Circle: nfc = "23"; text = "\u25E6"; break;
                case CssListStyleType.Square: nfc = "23"; text = "\u25AA"; break;
                // Any type not listed here, disc included, gets the round bullet.
                default: nfc = "23"; text = "\u2022"; break;
            }
            SetVal(lvl, "w:nfc", nfc);
            SetVal(lvl, "w:lvlText", text);
            SetVal(lvl, "w:lvlJc", BoxDirection == CssDirection.Rtl ? "right" : "left");
            // Indent points times 20, with a floor of 360 twips: an indent of 10 gives 200, raised
            // to 360, and 36 gives 720.
            int left = Math.Max(indent * 20, 360);
            XmlNode pPr = AddElement(lvl, "w:pPr");
            XmlNode tab = AddElement(AddElement(pPr, "w:tabs"), "w:tab");
            SetAttribute(tab, "w:val", "list");
            // The list tab stop sits at the text indent, so text after the marker starts there.
            SetAttribute(tab, "w:pos", left);
            XmlNode ind = AddElement(pPr, "w:ind");
            SetAttribute(ind, "w:left", left);
            // Outside markers hang 360 twips into the left indent. Inside markers do not hang, so
            // they sit in the text line.
            SetAttribute(ind, "w:hanging", position == CssListStylePosition.Inside ? 0 : 360);
            return lvl;
        }

        public void AddListItem(XmlNode paragraph, int depth, int listId, string itemPrefix, XmlNode changeNode)
        {
            // Creates w:pPr and w:listPr if missing, then sets the paragraph's level and list
            // instance number.
            XmlNode listPr = AcquireChild(AcquireChild(paragraph, "w:pPr"), "w:listPr");
            SetVal(listPr, "w:ilvl", depth.ToString());
            SetVal(listPr, "w:ilfo", listId.ToString());
        }
    }
}
