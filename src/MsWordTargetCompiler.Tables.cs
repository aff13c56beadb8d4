namespace TELTATRO.CatapultCompilerMsWordKit
{
	using System;
	using System.Xml;

	using TELTATRO.CoreKit;
	using TELTATRO.CommonInterfacesKit;
	using TELTATRO.CssKit;
	using TELTATRO.MsWordKit;
	using TELTATRO.CatapultCompilerKit;

	using TELTATRO.MimicFlareIntegrationKit;
	using TELTATRO.XmlTextKit;
	using TELTATRO.XmlKit;
	using TELTATRO.AppKit;
	using System.Linq;


	public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
	{
		protected void ProcessTable(TableOuterBox tableOuterBox, XmlNode changeNode)
		{
			if (tableOuterBox.InnerTable == null)
				return;

			//Sometimes opening the file in Word will swallow the navigation into the chapter created and it ends up in the
			//first cell of the table!!  Can't figure out why but this at least detects and adjusts for it somewhat
			AssureChapter(tableOuterBox);
			var margin = tableOuterBox.ComputeMargin();
			float marginPointsTop = GetMarginPoints(tableOuterBox.CachedStyle.Style.MarginTop, tableOuterBox.CachedStyle);
			float marginPointsBottom = GetMarginPoints(tableOuterBox.CachedStyle.Style.MarginBottom, tableOuterBox.CachedStyle);

			if (margin.Top > 0)
			{
				// Nested or header and footer tables place the spacer in the enclosing block, not
				// the section.
				if (mProcessingHeaderFooter || mDivTable > 1)
				{
					mCurrentChapter.AddParagraphSpacerBeforeCollapsed(mBlockStack.Peek(), marginPointsTop);
				}
				else
				{
					mCurrentChapter.AddParagraphSpacerBeforeCollapsed(mCurrentChapter.AcquireSection(), marginPointsTop);
				}
			}

			if (tableOuterBox.CaptionBox != null)
			{
				if (tableOuterBox.CachedStyle.Style.CaptionSide == CssCaptionSide.Top
					|| tableOuterBox.CachedStyle.Style.CaptionSide == CssCaptionSide.None)
				{
					// A caption with no side set is treated as a top caption. It is closed into
					// its own paragraph before the table starts.
					ProcessTableCaption(tableOuterBox.CaptionBox);
					CloseParagraph();
				}
			}
			XmlNode parent = null;
			if (mBlockStack.Count > 0)
			{				
				parent = mBlockStack.Peek();
			}
			XmlNode afterTableCurrentParagraph = null;
			XmlNode tablePosParent = tableOuterBox.SourceElement.ParentNode;

			//side effect of selecting div or box margin area for copypaste
			//body visually contains table but not in mBlockStack
			if (tablePosParent.Name == "body" && ProxyBoxOfPrimaryProcessingDocument != null)
				tablePosParent = ProxyBoxOfPrimaryProcessingDocument.SourceElement.ParentNode;

			//div support topic layout
			//fix ignored spacing in table cell div
			//table in li fix
			if (tablePosParent.Name == "body" || tablePosParent.Name == "div" || tablePosParent.Name == "li" || mBlockStack.Count == 0)
			{
				// A table in a div inside a cell is placed in that cell, not in the section.
				if (tablePosParent.Name == "div" && mBlockStack.Count > 0 && mBlockStack.Peek().Name == "w:tc")
				{
					mCurrentParagraph = mBlockStack.Peek();
					parent = mCurrentParagraph;
				}
				else if (tablePosParent.Name == "li" && mBlockStack.Count > 0)
				{
					// Walks up to the nearest cell or section, because a Word table cannot sit
					// inside a paragraph of a list item.
					parent = FindTableParent(mBlockStack.Peek());
					mCurrentParagraph = parent;
					afterTableCurrentParagraph = parent;
				}
				else
				{
					// Top-level tables go in the current section, creating one when none is open
					// yet.
					parent = mCurrentSection;
					if (parent == null)
					{
						parent = mCurrentChapter.AcquireSection();
					}
				}
			}
			//Create the new table, and get back the tag to insert contents into
			var boxStyle = tableOuterBox.InnerTable.CachedStyle;
			mCurrentChapter.BoxDirection = tableOuterBox.NearestBlockBox.HasRTL || tableOuterBox.CachedStyle.Direction == CssDirection.Rtl ? CssDirection.Rtl : CssDirection.Ltr;
			mCurrentChapter.Language = GetComputedLanguage();
			var newTable = mCurrentChapter.AddTable(
				parent,
				boxStyle,
				false,
				HasNoLayoutSideCellPadding(tableOuterBox, boxStyle));
			var gridCollection = mCurrentChapter.AddTableGrid(newTable);

			if (mDivTable > 1 && tableOuterBox.ParentBox?.UsedDisplayType == CssDisplayType.InlineTable)
			{
				XmlNode wxTblPr = XmlNodeWrapper.LookupChild(newTable, "w:tblPr");
				XmlNode wxTblInd = wxTblPr != null ? XmlNodeWrapper.LookupChild(wxTblPr, "w:tblInd") : null;
				if (wxTblInd != null)
				{
					// A nested inline table gets a zero indent, so it lines up with its cell.
					mCurrentChapter.SetAttribute(wxTblInd, "w:w", 0);
				}
			}
			var innerTableWidth = 0f;
			foreach (var col in tableOuterBox.InnerTable.Columns)
			{
				innerTableWidth += col.Width;
			}

			bool haveAddedDxaColumn = false;
			var wxTableProperties = mCurrentChapter.AcquireChild(newTable, "w:tblPr");

			//Add track changes of the entire table
			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes)
			{
				// A whole-table replace is marked with an empty comment range in the table
				// properties. mFirstCell tells the cell code that the first cell has not been
				// written yet.
				if (changeNode != null && changeNode.Name == "TorbeTra:ReplaceChange")
				{
					mFirstCell = true;
					mCurrentChapter.AppendAnnotationTag(changeNode, wxTableProperties, "Word.Comment.Start");
					mCurrentChapter.AppendAnnotationTag(changeNode, wxTableProperties, "Word.Comment.End");
				}
			}

			var autofitInlineTable = tableOuterBox.ParentBox?.UsedDisplayType == CssDisplayType.InlineTable &&
				innerTableWidth > 0;
			var autofitWindow = tableOuterBox.AutoFitMethod == TableAutoFitMethod.AutoFitWindow &&
				innerTableWidth > 0;
			float percentWidthRatio = 1f;
			bool marginedWidthApplied = false;
			var maxColumnIndex = tableOuterBox.InnerTable.Columns.Length - 1;
			// This holds every column except the last, which is the fill column. A single-column
			// table gets an empty array, and a table with no columns gets 0 rather than -1.
			var autofitInlineColumnWidths = new float[System.Math.Max(maxColumnIndex, 0)];
			for (int autofitColumnIndex = 0; autofitColumnIndex < maxColumnIndex; autofitColumnIndex++)
			{
				autofitInlineColumnWidths[autofitColumnIndex] = tableOuterBox.InnerTable.Columns[autofitColumnIndex].Width;
			}
			var autofitFillColumns = new bool[tableOuterBox.InnerTable.Columns.Length];
			if (maxColumnIndex >= 0)
			{
				// By default only the last column absorbs shrinking. The window autofit below may
				// mark more columns as fill columns.
				autofitFillColumns[maxColumnIndex] = true;
			}

			var autofitUniformRatio = 1f;
			float siblingAwareBudget = 0f;
			float[] fittedColumnWidths = null;
			//Inside a table cell, handle the table differently...
			if (autofitInlineTable && maxColumnIndex >= 0)
			{
				var inlineParentWidth = GetUsablePageBodyWidthTwips();
				// The 240 twips reserve leaves room beside the inline table within the page body.
				var inlineAvailableWidth = inlineParentWidth - 240;
				if (mDivTable > 1 && parent != null && parent.Name == "w:tc")
				{
					float inlineCellWidth = GetCellContentWidthTwips(parent);
					if (inlineCellWidth > 0 && inlineCellWidth < inlineParentWidth)
					//Get the width of the direct container cell
					{
						// This 60 twip reserve matches the allowance used when sizing nested 100%
						// tables.
						inlineAvailableWidth = inlineCellWidth - 60f;
					}
				}
				float inlineFixedColumns = 0f;
				for (int inlineColumnIndex = 0; inlineColumnIndex < maxColumnIndex; inlineColumnIndex++)
				{
					// Pixel widths become twips through points, at 20 twips per point.
					inlineFixedColumns += new Value(autofitInlineColumnWidths[inlineColumnIndex], Unit.Pixel).GetPointValue() * 20f;
				}

				var inlineRemainder = inlineAvailableWidth - inlineFixedColumns;
				var inlineFillTwips = new Value(tableOuterBox.InnerTable.Columns[maxColumnIndex].Width, Unit.Pixel).GetPointValue() * 20f;
				if (inlineRemainder > 0 && inlineFillTwips > inlineRemainder)
				{
					//Shrink the last column into the space left by the preceding columns
					autofitUniformRatio = inlineRemainder / inlineFillTwips;
				}
			}
			float marginedTableWidth = 0f;
			//Inside a table cell, handle the table differently...
			if (!autofitInlineTable && innerTableWidth > 0 && mDivTable > 0 && parent != null && parent.Name == "w:tc" &&
				tableOuterBox.AutoFitMethod == TableAutoFitMethod.AutoFitContents)
			{
				marginedTableWidth = GetMarginedPercentTableWidthTwips(tableOuterBox, boxStyle, wxTableProperties, parent, margin);
			}

			//If the Word doc gets imported elsewhere which respects page widths, tables with nested tables of 100% width
			//Will shoot off the page far surpasing its intended width, so give 100% width tables considerate size
			bool percentWidthApplied = false;
			bool allColumnsPercent = true;
			foreach (var col in tableOuterBox.InnerTable.Columns)
			{
				// A column with no source width counts as percent here, so tables with only auto
				// columns still qualify.
				allColumnsPercent &= col.SourceWidth == null || col.HasPercentWidth;
			}
			//If this is a nested table consider the left margin between the table itself and the parents padding
			if (!autofitInlineTable && !autofitWindow && innerTableWidth > 0 && boxStyle.UserWidth == null
				&& tableOuterBox.AutoFitMethod == TableAutoFitMethod.None && allColumnsPercent)
			{
				var pageBodyTwips = GetUsablePageBodyWidthTwips();
				var availableWidth = pageBodyTwips;
				if (parent != null && parent.Name == "w:tc")
				{
					var parentsWidth = GetCellContentWidthTwips(parent);
					if (parentsWidth > 0 && parentsWidth < pageBodyTwips)
					{
						availableWidth = parentsWidth - 60; //the nested 100% width table is sized here
					}
				}

				var tableIndent = XmlNodeWrapper.LookupChild(wxTableProperties, "w:tblInd");
				if (tableIndent != null)
				{
					// The indent pushes the table right, so it is taken from the space it may
					// occupy.
					availableWidth -= XmlNodeWrapper.GetAttributeInt(tableIndent, "w", 0);
				}

				var tableWidthTwips = new Value(innerTableWidth, Unit.Pixel).GetPointValue() * 20f;
				if (availableWidth > 0 && tableWidthTwips > availableWidth)
				{
					// For example, with 9000 twips of content and 8580 available, the ratio is
					// about 0.953. The available width also becomes the budget for the media-floor
					// fit.
					percentWidthRatio = availableWidth / tableWidthTwips;
					percentWidthApplied = true;
					siblingAwareBudget = availableWidth;
				}
			}
			if (innerTableWidth == 0)
			{
				//Make the table an automatic width
				var wxTableWidthOverride = mCurrentChapter.AcquireChild(wxTableProperties, "w:tblW");
				mCurrentChapter.SetAttribute(wxTableWidthOverride, "w:w", "0");
				mCurrentChapter.SetAttribute(wxTableWidthOverride, "w:type", "auto");
			}
			else if (!autofitInlineTable && tableOuterBox.AutoFitMethod == TableAutoFitMethod.AutoFitContents)
			{

				var wxTableWidthOverride = mCurrentChapter.AcquireChild(wxTableProperties, "w:tblW");

				if (marginedTableWidth > 0)
				{
					float tableWidthTwips = new Value(innerTableWidth, Unit.Pixel).GetPointValue() * 20f;
					// Every column scales by the same ratio, so the grid totals the margined
					// width.
					percentWidthRatio = marginedTableWidth / tableWidthTwips;
					marginedWidthApplied = true;
					mCurrentChapter.SetAttribute(wxTableWidthOverride, "w:w", (int)marginedTableWidth);
					mCurrentChapter.SetAttribute(wxTableWidthOverride, "w:type", "dxa");
				 
					var wxTableLayout = mCurrentChapter.AcquireChild(wxTableProperties, "w:tblLayout");
					mCurrentChapter.SetAttribute(wxTableLayout, "w:type", "Fixed");
			     
					foreach (var col in tableOuterBox.InnerTable.Columns)
					{
						mCurrentChapter.AddGridCol(gridCollection, col.Width * percentWidthRatio);
					}
				}
				else
				{
					mCurrentChapter.SetWidth(wxTableWidthOverride, boxStyle.UserWidth);
				}
			}
			else
			{
				//For a table autofitted to the window, shrink its wide unsized columns so the table fits the page body
				if (autofitWindow && !autofitInlineTable && innerTableWidth > 0 && maxColumnIndex >= 0)
				{
					float pageBodyTwips = GetUsablePageBodyWidthTwips();
					// A quarter of the page body is the threshold. With the default 8.5in page and
					// 1.25in margins, that is 8640 twips, giving a budget of 2160.
					float fillThresholdTwips = pageBodyTwips / 4f;
					float fixedColumnsTwips = 0f;
					float fillColumnsTwips = new Value(tableOuterBox.InnerTable.Columns[maxColumnIndex].Width, Unit.Pixel).GetPointValue() * 20f;
					for (int windowColumnIndex = 0; windowColumnIndex < maxColumnIndex; windowColumnIndex++)
					{
						var windowColumn = tableOuterBox.InnerTable.Columns[windowColumnIndex];
						float windowColumnTwips = new Value(autofitInlineColumnWidths[windowColumnIndex], Unit.Pixel).GetPointValue() * 20f;
						float windowFloorTwips = new Value(windowColumn.ContentMinWidth, Unit.Pixel).GetPointValue() * 20f;
						//Only unsized columns whose minimum content is wider than a quarter of the page are shrunk
						autofitFillColumns[windowColumnIndex] = windowColumn.SourceWidth == null && windowFloorTwips > fillThresholdTwips;
						if (autofitFillColumns[windowColumnIndex])
						{
							fillColumnsTwips += windowColumnTwips;
						}
						else
						{
							fixedColumnsTwips += windowColumnTwips;
						}
					}
					if (pageBodyTwips > 0 && fixedColumnsTwips + fillColumnsTwips > pageBodyTwips)
					{
						siblingAwareBudget = pageBodyTwips;
						float fillColumnsLeftTwips = pageBodyTwips - fixedColumnsTwips;
						if (fillColumnsLeftTwips > 0)
						{
							// Only fill columns scale, so that the fixed columns plus the shrunk
							// fill columns add up to the page body width.
							autofitUniformRatio = fillColumnsLeftTwips / fillColumnsTwips;
						}
						else
						{
							// When the fixed columns alone overflow the page, the whole table is
							// scaled uniformly instead.
							percentWidthRatio = pageBodyTwips / (fixedColumnsTwips + fillColumnsTwips);
						}
					}
				}

				//When the scaled columns would fall under the widest media they hold, fit them into the budget
				//while keeping every column above its floor
				if (siblingAwareBudget > 0)
				{
					float siblingTwipsPerPixel = new Value(1, Unit.Pixel).GetPointValue() * 20f;
					float[] siblingCandidateWidths = new float[tableOuterBox.InnerTable.Columns.Length];
					float[] siblingFloorWidths = GetColumnMediaWidthPx(tableOuterBox);
					var siblingFirstFitFloors = new float[siblingCandidateWidths.Length];
					bool siblingNeedsFit = false;
					for (int siblingColumnIndex = 0; siblingColumnIndex < siblingCandidateWidths.Length; siblingColumnIndex++)
					{
						var siblingColumn = tableOuterBox.InnerTable.Columns[siblingColumnIndex];
						siblingCandidateWidths[siblingColumnIndex] = siblingColumn.Width;
						if (siblingFloorWidths[siblingColumnIndex] > 0)
						{
							// Each floor gets a 60 twip allowance, matching the 60 twips taken off
							// nested table space elsewhere. It is capped at the laid out width so
							// a floor never asks for more than the column already had.
							siblingFloorWidths[siblingColumnIndex] = System.Math.Min(siblingFloorWidths[siblingColumnIndex] + 60f / siblingTwipsPerPixel, siblingCandidateWidths[siblingColumnIndex]);
						}

						if (autofitWindow && siblingColumn.SourceWidth != null)
						{
							//Authored widths paint at their own size, so they are their own floor here
							siblingFloorWidths[siblingColumnIndex] = siblingCandidateWidths[siblingColumnIndex];
						}

						float siblingCandidateRatio = autofitWindow && autofitUniformRatio < 1f
							? (autofitFillColumns[siblingColumnIndex] ? autofitUniformRatio : 1f)
							: percentWidthRatio;
						// The 0.1px tolerance keeps float rounding from triggering a refit when
						// the scaled width already sits on its floor.
						siblingNeedsFit |= siblingCandidateWidths[siblingColumnIndex] * siblingCandidateRatio < siblingFloorWidths[siblingColumnIndex] - 0.1f;
						// Every column keeps at least 48px, or its own width if that is smaller,
						// so tiny text columns are not squeezed to nothing.
						siblingFloorWidths[siblingColumnIndex] = System.Math.Max(siblingFloorWidths[siblingColumnIndex], System.Math.Min(48f, siblingCandidateWidths[siblingColumnIndex]));
						bool siblingOverBudget = percentWidthApplied || autofitFillColumns[siblingColumnIndex];
						// Over-budget columns start the first fit at their floor, and the rest
						// start at their natural width. This makes the shrink fall on the columns
						// that caused the overflow.
						siblingFirstFitFloors[siblingColumnIndex] = siblingOverBudget ? siblingFloorWidths[siblingColumnIndex] : siblingCandidateWidths[siblingColumnIndex];
					}
					if (siblingNeedsFit)
					{
						float siblingBudgetPixels = siblingAwareBudget / siblingTwipsPerPixel;
						// The first pass lets over-budget columns drop toward their media floors.
						// The second pass re-fits against the true floors so no column ends up
						// narrower than its media.
						fittedColumnWidths = FitColumnsAboveFloors(FitColumnsAboveFloors(siblingCandidateWidths, siblingFirstFitFloors, siblingBudgetPixels), siblingFloorWidths, siblingBudgetPixels);
					}
				}
				int columnIndex = 0;
				//... add the columns of this table
				foreach (var col in tableOuterBox.InnerTable.Columns)
				{
					if (autofitInlineTable && columnIndex != maxColumnIndex)
					{
						//Preceding columns of an inline table keep their laid out width
						mCurrentChapter.AddGridCol(gridCollection, autofitInlineColumnWidths[columnIndex]);
					}
					//If the column has a source width then just add it as is, but if it has an auto width then add it scaled to the ratio so it
					//becomes a fixed width to fit in the page...
					else if (col.SourceWidth != null && col.SourceWidthValue != null && !percentWidthApplied)
					{
						if (col.SourceWidthValue.Unit != Unit.Percent)
						{
							haveAddedDxaColumn = true;
						}
						mCurrentChapter.AddGridCol(gridCollection, col.SourceWidthValue);
					}
					else
					{
						float activeRatio;
						if (autofitInlineTable)
						{
							activeRatio = autofitUniformRatio;
						}
						else if (fittedColumnWidths != null)
						{
							// The ratio is recovered from the fitted pixel width, so that scaling
							// col.Width reproduces the fitted value. A zero-width column keeps
							// ratio 1 to avoid dividing by zero.
							activeRatio = col.Width > 0 ? fittedColumnWidths[columnIndex] / col.Width : 1f;
						}
						else if (autofitWindow && autofitUniformRatio < 1f)
						{
							activeRatio = autofitFillColumns[columnIndex] ? autofitUniformRatio : 1f;
						}
						else
						{
							activeRatio = percentWidthRatio;
						}
						mCurrentChapter.AddGridCol(gridCollection, col.Width * activeRatio);
					}
					columnIndex++;
				}
				if (autofitInlineTable)
				{
					float autofitLayoutWidth = 0;
					for (int autofitColumnIndex = 0; autofitColumnIndex < maxColumnIndex; autofitColumnIndex++)
					{
						autofitLayoutWidth += new Value(autofitInlineColumnWidths[autofitColumnIndex], Unit.Pixel).GetPointValue() * 20f;
					}
					autofitLayoutWidth += new Value(tableOuterBox.InnerTable.Columns[maxColumnIndex].Width, Unit.Pixel).GetPointValue() * 20f * autofitUniformRatio;
					var autofitLayoutWidthTag = mCurrentChapter.AcquireChild(wxTableProperties, "w:tblW");
					mCurrentChapter.SetAttribute(autofitLayoutWidthTag, "w:w", (int)autofitLayoutWidth);
					mCurrentChapter.SetAttribute(autofitLayoutWidthTag, "w:type", "dxa");
				}
				else if (autofitWindow)
				{
					var autofitLayoutWidthTag = mCurrentChapter.AcquireChild(wxTableProperties, "w:tblW");
					mCurrentChapter.SetAttribute(autofitLayoutWidthTag, "w:w", "0");
					mCurrentChapter.SetAttribute(autofitLayoutWidthTag, "w:type", "auto");
				}
				else if (boxStyle.UserWidth == null)
				{
					// With fitted widths, the table width is their sum rather than the scaled
					// layout width.
					float autofitLayoutWidth = fittedColumnWidths != null ? 0f : innerTableWidth * percentWidthRatio;
					for (int autofitColumnIndex = 0; fittedColumnWidths != null && autofitColumnIndex < fittedColumnWidths.Length; autofitColumnIndex++)
					{
						autofitLayoutWidth += fittedColumnWidths[autofitColumnIndex];
					}
					mCurrentChapter.SetTableWidth(newTable, autofitLayoutWidth);
				}
				else
				{
					var wxTableWidthOverride = mCurrentChapter.AcquireChild(wxTableProperties, "w:tblW");
					mCurrentChapter.SetWidth(wxTableWidthOverride, boxStyle.UserWidth);
				}

				// A fixed layout stops Word from re-autofitting and undoing the computed column
				// widths.
				if (boxStyle.UserWidth != null || haveAddedDxaColumn || autofitInlineTable || autofitWindow || percentWidthApplied)
				{
					var wxTableLayout = mCurrentChapter.AcquireChild(wxTableProperties, "w:tblLayout");
					mCurrentChapter.SetAttribute(wxTableLayout, "w:type", "Fixed");
				}
			}
			mBlockStack.Push(newTable);

			// The table-level remove change is saved and restored around the rows, so nested
			// tables do not leak their change node to the enclosing table.
			var saveRemoveChangeNode = mTableRemoveChangeNode;
			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes)
			{
				if (changeNode?.Name == "TorbeTra:RemoveChange")
				{
					mTableRemoveChangeNode = changeNode;
				}
			}

			//Table rows
			foreach (var row in tableOuterBox.InnerTable.Rows)
			{
				ProcessTableRow(row, changeNode);
			}

			// The rows are written with unscaled cell widths. When any scaling applied, each w:tcW
			// is rewritten so the cell widths agree with the grid.
			if (percentWidthRatio < 1 || autofitUniformRatio < 1 || marginedWidthApplied)
			{
				//If we are showing scaled columns, also scale the width presentation in the DOM so sizes match when adjusted...
				foreach (XmlNode tableChild in newTable.ChildNodes)
				{
					if (tableChild.Name != "w:tr")
						continue;
					int columnIndex = 0;
					foreach (XmlNode rowChild in tableChild.ChildNodes)
					{
						if (rowChild.Name != "w:tc")
							continue;
						// Cells beyond the known column count are left as written.
						if (columnIndex < tableOuterBox.InnerTable.Columns.Length)
						{
							var cellProperties = XmlNodeWrapper.LookupChild(rowChild, "w:tcPr");
							var cellWidth = XmlNodeWrapper.LookupChild(cellProperties, "w:tcW");
							if (cellWidth != null)
							{
								if (autofitInlineTable && maxColumnIndex > 0 && columnIndex == maxColumnIndex)
								{
									//The last column of an inline table is left to size automatically
									mCurrentChapter.SetAttribute(cellWidth, "w:w", 0);
									mCurrentChapter.SetAttribute(cellWidth, "w:type", "auto");
									// The continue skips the shared increment at the bottom, so
									// the index is advanced here.
									columnIndex++;
									continue;
								}
								float cellWidthTwips;
								if (fittedColumnWidths != null)
								{
									var mergedFittedWidth = fittedColumnWidths[columnIndex];
									var horizontalMerge = XmlNodeWrapper.LookupChild(cellProperties, "w:hmerge");
									if (horizontalMerge != null && XmlNodeWrapper.GetAttributeString(horizontalMerge, "val") == "restart")
									{
										// A restarting horizontal merge takes the widths of the
										// following continuation cells. The scan stops at a
										// non-merged cell, a new restart, or the end of the fitted
										// widths.
										var mergedCellIndex = columnIndex + 1;
										for (var followingCell = rowChild.NextSibling; followingCell != null && mergedCellIndex < fittedColumnWidths.Length; followingCell = followingCell.NextSibling)
										{
											var followingCellProperties = followingCell.Name == "w:tc" ? XmlNodeWrapper.LookupChild(followingCell, "w:tcPr") : null;
											var followingHorizontalMerge = followingCellProperties != null ? XmlNodeWrapper.LookupChild(followingCellProperties, "w:hmerge") : null;
											if (followingHorizontalMerge == null || XmlNodeWrapper.GetAttributeString(followingHorizontalMerge, "val") == "restart")
											{
												break;
											}
											mergedFittedWidth += fittedColumnWidths[mergedCellIndex++];
										}
									}
									cellWidthTwips = new Value(mergedFittedWidth, Unit.Pixel).GetPointValue() * 20f;
								}
								else if (percentWidthApplied)
								{
									if (XmlNodeWrapper.GetAttributeString(cellWidth, "type") == "dxa")
									{
										// Only twip widths are scaled. Percent and auto cell
										// widths already follow the table.
										var originalTwipsWidth = XmlNodeWrapper.GetAttributeInt(cellWidth, "w", 0);
										mCurrentChapter.SetAttribute(cellWidth, "w:w", (int)(originalTwipsWidth * percentWidthRatio));
									}
									columnIndex++;
									continue;
								}
								else
								{
									var actualWidth = tableOuterBox.InnerTable.Columns[columnIndex].Width;
									float cellRatio;
									if (autofitInlineTable)
									{
										cellRatio = autofitUniformRatio;
									}
									else if (autofitWindow && autofitUniformRatio < 1f)
									{
										cellRatio = autofitFillColumns[columnIndex] ? autofitUniformRatio : 1f;
									}
									else
									{
										cellRatio = percentWidthRatio;
									}
									cellWidthTwips = new Value(actualWidth, Unit.Pixel).GetPointValue() * 20f * cellRatio;
								}
								mCurrentChapter.SetAttribute(cellWidth, "w:w", (int)cellWidthTwips);
								mCurrentChapter.SetAttribute(cellWidth, "w:type", "dxa");
							}
						}
						columnIndex++;
					}
				}
			}

			//(Table rows)
			mTableRemoveChangeNode = saveRemoveChangeNode;

			//Close off the main table
			mBlockStack.Pop();

			if (tableOuterBox.CaptionBox != null)
			{
				if (tableOuterBox.CachedStyle.CaptionSide == CssCaptionSide.Bottom)
				{
					ProcessTopicLayout(tableOuterBox.CaptionBox, null);
					CloseParagraph();
				}
			}

			if (mDivTable > 1 && tableOuterBox.ParentBox?.UsedDisplayType != CssDisplayType.InlineTable)
			{
				AddParagraphAfterTable(newTable, false);
			}

			//If it has margin bottom then need to add a paragraph at the end and set its spacing line height to match the css spec
			if (margin.Bottom > 0)
			{
				if (mDivTable > 1)
				{
					var parentDivNode = newTable.ParentNode;
					mCurrentChapter.AddParagraphSpacerAfterCollapsed(parentDivNode, marginPointsBottom);
					var endNode = parentDivNode.LastChild;
					// The spacer is appended at the end of the parent. When content already
					// follows the table, it is moved to sit directly after the table.
					if (endNode != newTable.NextSibling)
					{
						parentDivNode.RemoveChild(endNode);
						parentDivNode.InsertAfter(endNode, newTable);
					}
					// The spacer is kept for later use, which is needed in nested and header or
					// footer contexts only.
					mPendingTableBottomMarginSpacer = endNode;
				}
				else if (mProcessingHeaderFooter)
				{
					var parentDivNode = mBlockStack.Peek();
					mCurrentChapter.AddParagraphSpacerAfterCollapsed(parentDivNode, marginPointsBottom);
					mPendingTableBottomMarginSpacer = parentDivNode.LastChild;
				}
				else
				{
					mCurrentChapter.AddParagraphSpacerAfterCollapsed(mCurrentChapter.AcquireSection(), marginPointsBottom);
				}
			}

			if (afterTableCurrentParagraph != null)
			{
				if (afterTableCurrentParagraph.Name == "li")
				{
					// When the table sits in a list item, the paragraph is closed and the list
					// item restored, so the text that follows continues in the item.
					CloseParagraph();
					mCurrentParagraph = afterTableCurrentParagraph;
				}
			}
		}

		private XmlNode FindTableParent(XmlNode parent)
		{
			// Recursion stops only at a cell or section. A chain without either reaches a null
			// parent.
			if (parent.Name == "w:tc" || parent.Name == "wx:sect")
			{
				return parent;
			}
			else
			{
				return FindTableParent(parent.ParentNode);
			}
		}

		private bool HasNoLayoutSideCellPadding(TableOuterBox tableOuterBox, BoxStyle innerTableStyle)
		{
			if (innerTableStyle.Style.PaddingLeft != null || innerTableStyle.Style.PaddingRight != null)
				return false;

			string cellPadding = tableOuterBox.InnerTable.GetSourceString("cellpadding");
			if (string.IsNullOrEmpty(cellPadding))
				return false;

			// Only an explicit cellpadding of 0 or less counts. A missing attribute or side
			// padding set in CSS returns false.
			return Value.GetIntValue(cellPadding, 0) <= 0;
		}

		private float GetUsablePageBodyWidthTwips()
		{
			// Section values are stored in twips. When a value is missing or unparsable, the
			// defaults give 12240 - 1800 - 1800 = 8640 twips.
			float sectionPageWidthTwips = ParseTwips(mPendingPageWidth, "8.5in");
			float sectionLeftMarginTwips = ParseTwips(mPendingLeftMargin, "1.25in");
			float sectionRightMarginTwips = ParseTwips(mPendingRightMargin, "1.25in");
			return sectionPageWidthTwips - sectionLeftMarginTwips - sectionRightMarginTwips;
		}

		// Shrinks the columns toward the available width while no column falls under its floor; columns that reach
		// their floor are locked there and the rest are shrunk proportionally. Both lists must be in the same scale.
		private static float[] FitColumnsAboveFloors(float[] widths, float[] floors, float available)
		{
			float[] fitted = (float[])widths.Clone();
			bool[] floored = new bool[fitted.Length];
			while (true)
			{
				// Re-totalled every pass so locked columns no longer count as shrinkable
				float total = 0f;
				float shrinkable = 0f;
				for (int index = 0; index < fitted.Length; index++)
				{
					total += fitted[index];
					shrinkable += floored[index] ? 0f : fitted[index];
				}
				float excess = total - available;
				// Returns once the total fits, or when every column is locked and nothing more can
				// give.
				if (excess <= 0f || shrinkable <= 0f)
				{
					return fitted;
				}
				// Uniform factor; the loop re-runs because locking a floored column changes the shrinkable total
				float shrink = (shrinkable - excess) / shrinkable;
				bool lockedSomething = false;
				for (int index = 0; index < fitted.Length; index++)
				{
					// The comparison is "<=", so a column landing exactly on its floor is locked,
					// not shrunk. This also stops a zero floor from blocking the final
					// proportional pass.
					if (!floored[index] && fitted[index] * shrink <= floors[index])
					{
						fitted[index] = floors[index];
						floored[index] = true;
						lockedSomething = true;
					}
				}
				if (!lockedSomething)
				{
					// No proportional shrink pushes a column under its floor, so shrink the unlocked columns
					for (int index = 0; index < fitted.Length; index++)
					{
						fitted[index] *= floored[index] ? 1f : shrink;
					}
					return fitted;
				}
			}
		}

		// Widest media per column, including each cell's padding and borders; only cells spanning a single column count
		private static float[] GetColumnMediaWidthPx(TableOuterBox tableOuterBox)
		{
			float[] floors = new float[tableOuterBox.InnerTable.Columns.Length];
			foreach (TableRowBox row in tableOuterBox.InnerTable.Rows)
			{
				foreach (TableCellBlockBox cell in row.Cells)
				{
					// Spanning cells are skipped, because their media cannot be attributed to one
					// column.
					if (cell.ColSpan != 1 || cell.ColIndex < 0 || cell.ColIndex >= floors.Length)
					{
						continue;
					}
					float mediaWidth = GetWidestMediaPx(cell);
					if (mediaWidth <= 0f)
					{
						continue;
					}
					Margin padding = cell.ComputePadding();
					Margin borders = cell.ComputeBorderWidths();
					float required = mediaWidth + padding.Left + padding.Right + borders.Left + borders.Right;
					floors[cell.ColIndex] = System.Math.Max(floors[cell.ColIndex], required);
				}
			}
			return floors;
		}

		private static float GetWidestMediaPx(IBox box)
		{
			float widest = 0f;
			if (box.ChildBoxes == null)
			{
				return widest;
			}
			foreach (IBox child in box.ChildBoxes)
			{
				if (!child.IsVisible)
				{
					continue;
				}
				// Replaced boxes such as images count by their own width. Other boxes are searched
				// recursively and add their own padding and borders.
				bool isMedia = child.UsedDisplayType == CssDisplayType.Replaced;
				float width = isMedia ? child.Width : GetWidestMediaPx(child);
				if (width <= 0f)
				{
					continue;
				}
				Margin margin = child.ComputeMargin();
				// Negative margins are ignored so they cannot shrink a floor.
				width += System.Math.Max(margin.Left, 0f) + System.Math.Max(margin.Right, 0f);
				if (!isMedia && child is Box boxChild)
				{
					Margin padding = boxChild.ComputePadding();
					Margin borders = boxChild.ComputeBorderWidths();
					width += padding.Left + padding.Right + borders.Left + borders.Right;
				}
				widest = System.Math.Max(widest, width);
			}
			return widest;
		}

		//Returns the width in twips left for a percent wide nested table once its indent and right margin are taken
		//from the parent cell, or 0 when the table fits without adjusting
		private float GetMarginedPercentTableWidthTwips(TableOuterBox tableOuterBox, BoxStyle innerTableStyle, XmlNode tblProps, XmlNode parentCell, Margin margin)
		{
			if (innerTableStyle.UserWidth == null || innerTableStyle.UserWidth.Unit != Unit.Percent)
				return 0;

			XmlNode tableIndent = XmlNodeWrapper.LookupChild(tblProps, "w:tblInd");
			float leftIndent = tableIndent != null ? XmlNodeWrapper.GetAttributeInt(tableIndent, "w", 0) : 0;
			float rightMarginTwip = 0;
			if (margin.Right > 0)
			{
				rightMarginTwip = GetMarginPoints(tableOuterBox.CachedStyle.Style.MarginRight, tableOuterBox.CachedStyle) * 20f;
			}
			// When there is neither an indent nor a right margin, the percent table needs no
			// adjustment.
			if (leftIndent <= 0 && rightMarginTwip <= 0)
				return 0;

			//The parent cell represents 100% width; take out the nested tables own side margins for the fit ratio target
			float parentCellTwips = GetCellContentWidthTwips(parentCell);
			if (parentCellTwips <= 0)
				return 0;

			float percentOfParent = parentCellTwips * (float)innerTableStyle.UserWidth.NumberValue / 100f;
			float marginedSpaceTwips = parentCellTwips - leftIndent - rightMarginTwip;
			// Returns 0 when the percent width already fits inside the margined space. For
			// example, with a 6000 twip cell, 50% gives 3000, which fits in 6000 - 200 - 200 =
			// 5600.
			if (marginedSpaceTwips <= 0 || percentOfParent <= marginedSpaceTwips)
				return 0;

			return marginedSpaceTwips;
		}

		//Gets the width in twips of a table cell's content area, which is the stated width or the same content area
		//as the parent table for an automatic width cell, less the cell margins
		private float GetCellContentWidthTwips(XmlNode cell)
		{
			float widthTwips = 0;
			XmlNode cellProperties = XmlNodeWrapper.LookupChild(cell, "w:tcPr");
			XmlNode cellWidth = cellProperties != null ? XmlNodeWrapper.LookupChild(cellProperties, "w:tcW") : null;
			if (cellWidth != null && XmlNodeWrapper.GetAttributeString(cellWidth, "type") == "dxa")
			{
				widthTwips = XmlNodeWrapper.GetAttributeInt(cellWidth, "w", 0);
			}
			//Automatic cell widths carry no direct width, so measure them from the table they sit in instead;
			//outside a table the page body width is used
			if (widthTwips <= 0)
			{
				// The cell's parent is the row, and the row's parent is the table.
				XmlNode cellTable = cell.ParentNode != null ? cell.ParentNode.ParentNode : null;
				if (cellTable == null || cellTable.Name != "w:tbl")
				{
					return GetUsablePageBodyWidthTwips();
				}
				XmlNode cellTableProperties = XmlNodeWrapper.LookupChild(cellTable, "w:tblPr");
				XmlNode cellTableWidth = cellTableProperties != null ? XmlNodeWrapper.LookupChild(cellTableProperties, "w:tblW") : null;
				XmlNode cellTableIndent = cellTableProperties != null ? XmlNodeWrapper.LookupChild(cellTableProperties, "w:tblInd") : null;
				//A table nested in a cell is measured by that cell, otherwise by the page body
				float parentTableContentWidth = cellTable.ParentNode != null && cellTable.ParentNode.Name == "w:tc" ? GetCellContentWidthTwips(cellTable.ParentNode) : GetUsablePageBodyWidthTwips();
				//Either stated as a fraction of 100% or simply given as a fixed twip size
				string cellTableWidthType = cellTableWidth != null ? XmlNodeWrapper.GetAttributeString(cellTableWidth, "type") : null;
				int cellTableWidthValue = cellTableWidth != null ? XmlNodeWrapper.GetAttributeInt(cellTableWidth, "w", 0) : 0;
				if (cellTableWidthType == "dxa" && cellTableWidthValue > 0)
				{
					widthTwips = cellTableWidthValue;
				}
				else
				{
					widthTwips = parentTableContentWidth - (cellTableIndent != null ? XmlNodeWrapper.GetAttributeInt(cellTableIndent, "w", 0) : 0);
					if (cellTableWidthType == "pct" && cellTableWidthValue > 0)
					{
						//Percent widths are given in fiftieths of a percent, capped at 100%
						widthTwips = widthTwips * System.Math.Min(cellTableWidthValue, 5000f) / 5000f;
					}
				}
			}
			XmlNode cellMargins = cellProperties != null ? XmlNodeWrapper.LookupChild(cellProperties, "w:tcMar") : null;
			if (cellMargins != null)
			{
				foreach (string marginName in new string[] { "w:left", "w:right" })
				{
					XmlNode cellMargin = XmlNodeWrapper.LookupChild(cellMargins, marginName);
					if (cellMargin != null && XmlNodeWrapper.GetAttributeString(cellMargin, "type") == "dxa")
					{
						// Only twip margins are subtracted. Other margin types leave the width as
						// it is.
						widthTwips -= XmlNodeWrapper.GetAttributeInt(cellMargin, "w", 0);
					}
				}
			}
			return widthTwips;
		}

		private float ParseTwips(string twips, string defaultLength)
		{
			float sectionTwipsWidth;
			if (!string.IsNullOrEmpty(twips) && float.TryParse(twips, out sectionTwipsWidth))
			{
				return sectionTwipsWidth;
			}
			// The default length is converted only when the stored section value is missing or not
			// a number.
			return float.Parse(ConvertLengthToTwips(defaultLength));
		}

		protected void ProcessTableCaption(IBox box)
		{
			AssureChapter(box);
			ProcessTopicLayoutChildren(box, null);
		}

	}


}
