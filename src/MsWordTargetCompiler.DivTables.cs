/*
 * Turns list items and block divs into Word XML during compilation. ProcessListItem walks up the
 * box tree to find the list depth and indent. It then picks or creates a list definition, tracked
 * on mListDefinitionStack, and adds the item to the current paragraph. ProcessDivAsTable renders a
 * div as a one-row, one-cell table. It pushes table, row and cell onto mBlockStack so child
 * content lands in the cell, pops back out afterwards, and surrounds the table with collapsed
 * spacer paragraphs for vertical margins. ApplyDivTableHorizontalMargin turns a percentage-wide
 * table into a fixed twip width, and AddParagraphAfterTable adds a near-invisible paragraph after
 * nested div tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml;
using TELTATRO;
using TELTATRO.XmlKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlTextApi;

namespace TELTATRO.CatapultCompilerMsWordKit
{
    public partial class MsWordTargetCompiler
    {
        /// <summary>
        /// Depth starts at -1 and grows by one for each ancestor that counts as a list, so an li
        /// directly inside one ol gets depth 0. The indent is the item's own margin plus each
        /// enclosing list's margin. Example: li margin 0 inside an ol with margin 36 gives depth 0
        /// and offset 36.
        /// </summary>
        protected void ProcessListItem(IBox box)
        {
            XmlNode changeNode = RetrieveChangeNode(box.SourceElement);

            int currentListDepth = -1;
            // The item's direction picks the margin side, right for RTL and left otherwise, for
            // its own margin and for every ancestor's.
            float currentListOffset = (box.CachedStyle.Direction == CssDirection.Rtl) ? box.ComputeMargin().Right : box.ComputeMargin().Left;

            //look for other containing ListBoxes
            IBox parentList;
            // Stops at a table cell, so lists outside the enclosing table add neither depth nor
            // indent.
            for (parentList = box.ParentBox; parentList != null; parentList = parentList.ParentBox)
            {
                //end of the table... stop looking for other lists
                if (parentList is TableCellBlockBox)
                    break;

                if (parentList.IsConsideredList)
                {
                    ++currentListDepth;

                    Box parentListBox = parentList as Box;
                    currentListOffset += (box.CachedStyle.Direction == CssDirection.Rtl) ? parentListBox.ComputeMargin().Right : parentListBox.ComputeMargin().Left;
                }
            }

            IBox liBox = box;
            // liBox keeps the original item, whose ListStyleType is used below. Paragraph style
            // and source element come from the first block child when the item itself counts as a
            // list.
            if (box.FirstVisibleChildBox is BlockBox && box.IsConsideredList)
                box = box.FirstVisibleChildBox;

            // Rounds half away from zero, so an offset of 36.5 becomes an indent of 37.
            int indentAmount = (int)Math.Round(currentListOffset, MidpointRounding.AwayFromZero);

            mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
            mCurrentChapter.Language = GetComputedLanguage();

            //list depth definition
            XmlNode listDepthNode = mCurrentChapter.CreateDepthDefinition(currentListDepth, indentAmount, box.CachedStyle, box.CachedStyle.ListStylePosition, liBox.CachedStyle.ListStyleType);
            bool overrideList = false;

            //xhtml may allow <li value='n'> where n is the current li value
            XmlNode liParent = box.SourceElement.ParentNode;
            // The value attribute gives -1 when absent, and -1 is also what gets stored for the
            // depth.
            int value = XmlNodeWrapper.GetAttributeInt(box.CachedStyle.Style.Element, "value", -1);
            // A value that doesn't follow the last one stored at this depth forces a new list.
            // Example: stored 3 and value 4 continues the list; value 7 restarts it. With no
            // stored value, any explicit value restarts.
            if (value != -1)
            {
                int oldValue = -1;
                if (mListValues.TryGetValue(currentListDepth, out oldValue))
                {
                    if (oldValue + 1 != value)
                        overrideList = true;
                }
                else
                    overrideList = true;
            }
            mListValues[currentListDepth] = value;

            bool isFirstLi = false;
            // isFirstLi is set only when this item's source element is the first li child of its
            // parent.
            XmlNodeList liSiblings = XmlNodeWrapper.LookupChildren(liParent, "li");
            for (int i = 0; i < liSiblings.Count; ++i)
            {
                if (liSiblings[i] == box.SourceElement)
                {
                    if (i != 0)
                        break;

                    isFirstLi = true;
                    break;
                }
            }

            int listId = -1;
            XmlNode listDefinition = null;
            // A new definition is started for the first item, a renumbering, or a list style type
            // that differs from the last one used.
            if (isFirstLi || overrideList || box.CachedStyle.ListStyleType != mListStyle)
            {
                //create a new list definition
                listDefinition = mCurrentChapter.AcquireListDefinition();
                mListDefinitionStack.Push(listDefinition);
                mListStyle = box.CachedStyle.ListStyleType;
                listDefinition.AppendChild(listDepthNode);

                listId = mCurrentChapter.LookupLastListId();
            }
            else if (mListDefinitionStack.Count == 0)
            {
                listDefinition = mCurrentChapter.AcquireListDefinition();
                mListDefinitionStack.Push(listDefinition);
                mListStyle = box.CachedStyle.ListStyleType;
                listDefinition.AppendChild(listDepthNode);

                listId = mCurrentChapter.LookupLastListId();
            }
            else
            {
                // Reuses the enclosing definition. For an ol whose stored level at this depth
                // differs from the freshly built one, an override is made and its id used instead.
                listDefinition = mListDefinitionStack.Peek();

                XmlNode nestedLevel = XmlNodeWrapper.LookupChildWithAttribute(listDefinition, "w:lvl", "w:ilvl", currentListDepth.ToString());

                if (liParent.Name == "ol" && !mCurrentChapter.DepthNodesAreEqual(nestedLevel, listDepthNode))
                    listId = mCurrentChapter.MakeListOverride(listDefinition, currentListDepth, listDepthNode);
                else
                    listId = mCurrentChapter.LookupListId(listDefinition);
            }

            // An id of -1 means no branch produced a list id.
            if (listId == -1)
                throw new MsWordCompilerException(StringResources.Get(31, "Word Output List Compiler"), StringResources.Get(32, "Invalid List State"), 110016);

            // Ensures mCurrentParagraph exists before the list item is attached to it.
            AssureParagraph(box, null);

            string itemPrefix = null;
            // The visible prefix text, if any, comes from the prefix subbox's source element.
            if (box.ListItemPrefixSubbox != null)
                itemPrefix = box.ListItemPrefixSubbox.SourceElement.InnerText;

            mCurrentChapter.AddListItem(mCurrentParagraph, currentListDepth, listId, itemPrefix, changeNode);
        }

        /// <summary>
        /// Returns 0 for a missing margin or style. Otherwise it gives floored points, using the
        /// style's width and font size to resolve relative units.
        /// </summary>
        private static float GetMarginPoints(Value cssMargin, IInheritedStyle style)
        {
            if (cssMargin == null || style == null)
                return 0f;
            return cssMargin.GetFlooredPointValue(style.WidthPixels, style.FontSizePoints);
        }

        /// <summary>
        /// Gives a percentage-wide div table with horizontal margins a fixed width in twips,
        /// taking the table indent and the right margin into account. Returns the width, or 0 if unchanged.
        /// </summary>
        private int ApplyDivTableHorizontalMargin(XmlNode table, IBox box, Margin divMargin)
        {
            // Returns 0 and leaves the table unchanged whenever there are no table properties,
            // nothing to offset, or a width that isn't a percentage.
            XmlNode tblPr = XmlNodeWrapper.LookupChild(table, "w:tblPr");
            if (tblPr == null)
                return 0;

            XmlNode tblInd = XmlNodeWrapper.LookupChild(tblPr, "w:tblInd");
            int exactInd = tblInd != null
                ? XmlNodeWrapper.GetAttributeInt(tblInd, "w", 0)
                : 0;

            if (exactInd <= 0 && divMargin.Left <= 0f && divMargin.Right <= 0f)
                return 0;

            XmlNode tblW = XmlNodeWrapper.LookupChild(tblPr, "w:tblW");
            if (tblW == null || XmlNodeWrapper.GetAttributeString(tblW, "type") != "pct")
                return 0;

            int tableWidth;
            // Twips are points times 20. Example: usable body 9360, indent 720 and right margin
            // 18pt (360 twips) give a width of 8280.
            if (exactInd > 0)
            {
                tableWidth = (int)GetUsablePageBodyWidthTwips() - exactInd;
                if (divMargin.Right > 0f)
                {
                    float rightPoints = GetMarginPoints(box.CachedStyle.Style.MarginRight, box.CachedStyle);
                    tableWidth -= (int)(rightPoints * 20f);
                }
                if (tableWidth <= 0)
                    return 0;

                mCurrentChapter.SetAttribute(tblW, "w:w", tableWidth);
                mCurrentChapter.SetAttribute(tblW, "w:type", "dxa");
            }
            else
            {
                // Without an existing indent, the left margin becomes the indent. The width is
                // then set from the box and read back from w:tblW.
                if (divMargin.Left > 0f)
                {
                    float leftPoints = GetMarginPoints(box.CachedStyle.Style.MarginLeft, box.CachedStyle);
                    XmlNode indNode = mCurrentChapter.AcquireChild(tblPr, "w:tblInd");
                    mCurrentChapter.SetAttribute(indNode, "w:w",
                        (int)(leftPoints * 20f));
                    mCurrentChapter.SetAttribute(indNode, "w:type", "dxa");
                }

                mCurrentChapter.SetTableWidth(table, box.Width);
                tableWidth = XmlNodeWrapper.GetAttributeInt(tblW, "w", 0);
                if (tableWidth <= 0)
                    return 0;
            }

            // Fixed layout plus a single grid column of the same width keeps the computed width
            // for this one-column table.
            XmlNode tblLayout = mCurrentChapter.AcquireChild(tblPr, "w:tblLayout");
            mCurrentChapter.SetAttribute(tblLayout, "w:type", "Fixed");

            XmlNode grid = XmlNodeWrapper.LookupChild(table, "w:tblGrid");
            if (grid == null)
                grid = mCurrentChapter.AddTableGrid(table);
            XmlNode gridCol = XmlNodeWrapper.LookupChild(grid, "w:gridCol");
            if (gridCol == null)
                gridCol = mCurrentChapter.AddElement(grid, "w:gridCol");
            mCurrentChapter.SetAttribute(gridCol, "w:w", tableWidth);

            return tableWidth;
        }

        /// <summary>
        /// Renders a div as a one-cell table. mDivTable above 1 marks a nested div table, which
        /// gets no margin spacers and no horizontal-margin width.
        /// </summary>
        protected void ProcessDivAsTable(IBox box, XmlNode changeNode)
        {
            if (mCurrentChapter == null)
                AssureChapter(box);

            // The current section, when set, replaces the acquired one as the container.
            XmlNode section = mCurrentChapter.AcquireSection();
            if (mCurrentSection != null)
                section = mCurrentSection;
            XmlNode outerTable = null;

            //div in a list item
            if (box.SourceElement.ParentNode.Name == "li" && mBlockStack.Count > 0)
            {
                // A div inside an li goes into the table parent of the top block, remembered in
                // outerTable.
                section = FindTableParent(mBlockStack.Peek());
                outerTable = section;
            }
            //div containing another div as a table
            if (mDivTable > 1 && mBlockStack.Count > 0)
            {
                // For a nested div table, the stack is unwound to the enclosing cell, which
                // becomes the container.
                while (mBlockStack.Count > 0 && mBlockStack.Peek().Name != "w:tc")
                    mBlockStack.Pop();
                if (mBlockStack.Count > 0)
                    section = mBlockStack.Peek();
            }

            //vertical margins become collapsed spacer paragraphs around the table
            Margin divMargin = box.ComputeMargin();
            // The computed margins only decide whether spacers are added; their sizes come from
            // the CSS top and bottom margins in points.
            float spacerBeforePoints = GetMarginPoints(box.CachedStyle.Style.MarginTop, box.CachedStyle);
            float spacerAfterPoints = GetMarginPoints(box.CachedStyle.Style.MarginBottom, box.CachedStyle);

            if (divMargin.Top > 0.0f && mDivTable <= 1)
            {
                // In headers and footers the spacer goes into the top block on the stack instead
                // of the section.
                if (mProcessingHeaderFooter)
                    mCurrentChapter.AddParagraphSpacerBeforeCollapsed(mBlockStack.Peek(), spacerBeforePoints);
                else
                    mCurrentChapter.AddParagraphSpacerBeforeCollapsed(section, spacerBeforePoints);
            }

            //let the exporter know the BoxDirection for any nested shaders and table widths
            mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL || box.CachedStyle.Direction == CssDirection.Rtl ? CssDirection.Rtl : CssDirection.Ltr;
            mCurrentChapter.Language = GetComputedLanguage();

            XmlNode table = mCurrentChapter.AddTable(section, box.CachedStyle, true, false);
            int divTableWidth = 0;
            // Only outer div tables get a fixed width; a positive result is copied to the cell
            // below.
            if (mDivTable <= 1)
                divTableWidth = ApplyDivTableHorizontalMargin(table, box, divMargin);
            XmlNode row = mCurrentChapter.AddTableRow(table, box.CachedStyle);
            XmlNode cell = mCurrentChapter.AddTableCell(row, box.CachedStyle, true);

            if (divTableWidth > 0)
            {
                XmlNode cellPr = mCurrentChapter.AcquireElement(cell, "w:tcPr");
                XmlNode cellWidth = mCurrentChapter.AcquireChild(cellPr, "w:tcW");
                mCurrentChapter.SetAttribute(cellWidth, "w:w", divTableWidth);
                mCurrentChapter.SetAttribute(cellWidth, "w:type", "dxa");
            }

            // Row properties hold the cantSplit flag and any tracked-change annotation.
            XmlNode trPr = mCurrentChapter.AcquireElement(row, "w:trPr");

            //keep the row on one page when the div avoids page breaks inside
            if (box.CachedStyle.Style.PageBreakInside == CssPageBreak.Avoid)
                mCurrentChapter.AddElement(trPr, "w:cantSplit");

            if (Target.PreserveTrackedChanges == TELTATRO.CommonInterfacesKit.PreserveTrackedChangesType.Yes && changeNode != null)
                mCurrentChapter.AppendAnnotationTag(changeNode, trPr, null);

            // Pushed in this order so children are written into the cell; the same entries are
            // popped below.
            mBlockStack.Push(table);
            mBlockStack.Push(row);
            mBlockStack.Push(cell);

            //since we're tracking the paragraphs let's use our own field
            mCurrentParagraph = cell;

            // The autonumber head is written here; the attribute is then removed so later
            // processing of this element won't see it.
            SetupAutoNumFormat(box);
            AddAutoNumHead(box);

            //the autonum has been handled; remove it from the source element
            if (box.SourceElement.Attributes != null)
                box.SourceElement.Attributes.RemoveNamedItem("TorbeTra:autonum");

            ProcessTopicLayoutChildren(box, null);

            //the last paragraph in the cell gets no space after, unless it is a table's bottom margin spacer
            XmlNode lastElement = cell.LastChild;
            // Skips non-element nodes such as whitespace to find the real last block.
            while (lastElement != null && lastElement.NodeType != XmlNodeType.Element)
                lastElement = lastElement.PreviousSibling;
            // The pending spacer is cleared whatever happens, so it only affects this cell.
            bool isPendingSpacer = lastElement != null && lastElement == mPendingTableBottomMarginSpacer;
            mPendingTableBottomMarginSpacer = null;
            if (lastElement != null && lastElement.Name == "w:p" && !isPendingSpacer)
            {
                XmlNode lastPPr = mCurrentChapter.AcquireElement(lastElement, "w:pPr");
                XmlNode lastSpacing = mCurrentChapter.AcquireElement(lastPPr, "w:spacing");
                mCurrentChapter.SetAttribute(lastSpacing, "w:after", 0);
            }

            //a cell must hold a paragraph, and one after a nested table
            XmlNode firstParagraph = XmlNodeWrapper.LookupChild(cell, "w:p");
            // Word needs a cell to contain a paragraph and to end with one after a nested table.
            // An empty collapsible paragraph is added unless the div is displayed as a table cell.
            bool endsWithParagraph = cell.LastChild != null && cell.LastChild.Name == "w:p";
            if (firstParagraph == null || (XmlNodeWrapper.LookupChild(cell, "w:tbl") != null && !endsWithParagraph && box.UsedDisplayType != CssDisplayType.TableCell))
            {
                XmlNode emptyParagraph = mCurrentChapter.AddParagraph(cell, string.Empty, null, false);
                mCurrentChapter.AddElement(emptyParagraph, "wx:allowEmptyCollapse");
            }

            //leave table formatting stack clean - pop until we're out of the table
            while (mBlockStack.Count > 0 && mBlockStack.Peek().Name != "w:tbl")
                mBlockStack.Pop();
            if (mBlockStack.Count > 0 && mBlockStack.Peek().Name == "w:tbl")
                mBlockStack.Pop();

            //matching collapsed spacer after the table
            if (divMargin.Bottom > 0.0f && mDivTable <= 1)
            {
                if (mProcessingHeaderFooter)
                    mCurrentChapter.AddParagraphSpacerAfterCollapsed(mBlockStack.Peek(), spacerAfterPoints);
                else
                    mCurrentChapter.AddParagraphSpacerAfterCollapsed(section, spacerAfterPoints);
            }

            // A nested div table gets a collapsed paragraph after it, which is then closed.
            if (mDivTable > 1)
            {
                AddParagraphAfterTable(table, true);
                CloseParagraph();
            }

            //div inside a list item: continue in the list item
            if (outerTable != null && outerTable.Name == "li")
            {
                CloseParagraph();
                mCurrentParagraph = outerTable;
            }
        }

        /// <summary>
        /// Adds a paragraph after the table with zero space after it. The paragraph is pushed onto
        /// mBlockStack so later content such as lists isn't placed elsewhere.
        /// </summary>
        private void AddParagraphAfterTable(XmlNode table, bool collapse)
        {
            mCurrentParagraph = mCurrentChapter.AddParagraphAfter(table);
            XmlNode pPr = mCurrentChapter.AcquireElement(mCurrentParagraph, "w:pPr");
            XmlNode pSpacing = mCurrentChapter.AcquireElement(pPr, "w:spacing");

            mCurrentChapter.SetAttribute(pSpacing, "w:after", "0");

            if (collapse)
            {
                //collapse excessive extra paragraph formatting but allow normal spacing to occur after tables
                mCurrentChapter.SetAttribute(pSpacing, "w:line", 20);
                mCurrentChapter.SetAttribute(pSpacing, "w:line-rule", "exact");

                XmlNode rPr = mCurrentChapter.AcquireElement(pPr, "w:rPr");
                XmlNode sz = mCurrentChapter.AcquireElement(rPr, "w:sz");
                mCurrentChapter.SetAttribute(sz, "w:val", 2);

                mCurrentChapter.AddElement(mCurrentParagraph, "wx:allowEmptyCollapse");
            }

            //The dummy paragraph after the table needs to be on the stack
            //or other objects will stick content in there like lists
            mBlockStack.Push(mCurrentParagraph);
        }
    }
}
