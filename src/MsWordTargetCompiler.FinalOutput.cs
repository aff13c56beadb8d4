/*
 * Turns the laid-out Word chapters into the final output: table rows become Word table markup,
 * table-of-contents trees and concept lists are built, and the finished chapters are saved and
 * converted. ProcessTableRow and ProcessConcept run while chapters are filled, and share
 * mBlockStack, mCurrentChapter and mCurrentParagraph with the rest of the compiler. GenerateToc
 * and GenerateTocEntries build a temporary TOC per topic in mTopic2TocMap, which GenerateFullToc
 * then splices into the main TOC tree. GenerateFinalTarget runs last: it injects the TOC field and
 * proxy lists, patches pending links, page references and cross-references, applies document
 * properties, and saves one file or a master document that links per-chapter files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerMsWordKit
{
	public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
	{
		#region protected methods
		/// <summary>
		/// Emits one w:tr for a table row and returns it, or returns null for a row with no cells.
		/// Every column gets a w:tc: either the cell anchored there, or a placeholder that carries
		/// the merge markers of the cell spanning into it. Example: a cell at row 0, column 0 with
		/// ColSpan 2 and RowSpan 2 gives row 0, column 1 an hmerge end plus a vmerge start, and row
		/// 1, column 0 an hmerge start plus a vmerge end with a bottom border.
		/// </summary>
		protected XmlNode ProcessTableRow(TableRowBox rowBox, XmlNode changeNode)
		{
			if (rowBox.Cells.Count == 0)
				return null;

			XmlNode rowNode = mCurrentChapter.AddTableRow(mBlockStack.Peek(), rowBox.CachedStyle);
			// Row properties must exist before the annotation tag is appended into them, so trPr
			// is acquired even when cantSplit is not needed.
			XmlNode trPr = mCurrentChapter.AcquireElement(rowNode, "w:trPr");
			if (rowBox.CachedStyle.Style.PageBreakInside == CssPageBreak.Avoid)
				mCurrentChapter.AddElement(trPr, "w:cantSplit");

			mCurrentChapter.AppendAnnotationTag(changeNode, trPr, null);
			// The row stays on mBlockStack for the whole column loop so AddTableCell attaches
			// cells to it; it is popped after the loop.
			mBlockStack.Push(rowNode);
			
			for (int col = 0; col < rowBox.Table.Columns.Length; col++)
			{
				// Direction is recomputed on each column, but it depends only on the table, so
				// every cell in the row gets the same value.
				if (rowBox.Table.NearestBlockBox.HasRTL || rowBox.Table.CachedStyle.Direction == CssDirection.Rtl)
					mCurrentChapter.BoxDirection = CssDirection.Rtl;
				else
					mCurrentChapter.BoxDirection = CssDirection.Ltr;

				XmlNode cellNode = null;
				TableCellBlockBox cell = rowBox.Table.FindCellAt(rowBox.RowIndex, col);

				// Cell is ON this column (not covered by SPAN or HSPAN of some other cell)
				if (cell != null)
				{
					// Records the cell's grid position and the table's size on the chapter before
					// AddTableCell runs.
					mCurrentChapter.CurrentRowIndex = cell.RowIndex;
					mCurrentChapter.CurrentColumnIndex = cell.ColIndex;
					mCurrentChapter.RowCount = cell.Table.Rows.Count;
					mCurrentChapter.ColumnCount = cell.Table.Columns.Length;
					cellNode = mCurrentChapter.AddTableCell(mBlockStack.Peek(), cell.CachedStyle, false);

					if (cell.ColSpan > 1)
						mCurrentChapter.SetHmergeStart(cellNode);
					if (cell.RowSpan > 1)
						mCurrentChapter.SetVmergeStart(cellNode);
				}

				// This row is covered either by HSAPN and/or VSPAN from some other cell
				else
				{
					// A null covering cell leaves cellNode null, so that column gets no w:tc and
					// nothing is pushed.
					TableCellBlockBox coveringCell = rowBox.Table.FindCellCoveringAt(rowBox.RowIndex, col);

					if (coveringCell != null)
					{
						cellNode = mCurrentChapter.AddElement(rowNode, "w:tc");

						if (coveringCell.ColSpan > 1)
						{
							// A placeholder at the span's last column closes the horizontal merge
							// and takes the spanning cell's right border.
							if (col == coveringCell.ColMaxIndex)
							{
								mCurrentChapter.AddHMergeCell(cellNode, true);
								mCurrentChapter.AddCellRightBorder(cellNode, coveringCell.CachedStyle);
							}
							else if (col == coveringCell.ColIndex)
							{
								mCurrentChapter.SetHmergeStart(cellNode);
							}
							else
							{
								mCurrentChapter.AddHMergeCell(cellNode, false);
							}

							if (rowBox.RowIndex == coveringCell.RowMaxIndex)
								mCurrentChapter.AddCellBottomBorder(cellNode, coveringCell.CachedStyle);
						}

						if (coveringCell.RowSpan > 1)
						{
							// The span's last row closes the vertical merge and draws the bottom
							// border, so the merged block shows the spanning cell's outer edges.
							if (rowBox.RowIndex == coveringCell.RowMaxIndex)
							{
								mCurrentChapter.AddVMergeCell(cellNode, true);
								mCurrentChapter.AddCellBottomBorder(cellNode, coveringCell.CachedStyle);
							}
							else if (rowBox.RowIndex == coveringCell.RowIndex)
							{
								mCurrentChapter.SetVmergeStart(cellNode);
							}
							else
							{
								mCurrentChapter.AddVMergeCell(cellNode, false);
							}

							if (col == coveringCell.ColMaxIndex)
								mCurrentChapter.AddCellRightBorder(cellNode, coveringCell.CachedStyle);
						}
					}
				}

				// The cell goes on the stack so the cell's child boxes are written into it.
				if (cellNode != null)
					mBlockStack.Push(cellNode);

				if (cell != null)
				{
					ProcessTopicLayoutChildren(cell, null);

					// The first paragraph is looked up before the filler paragraph is added, so a
					// cell with no content of its own never receives the change comment below.
					XmlNode firstChildP = cellNode.LookupChild("w:p");
						
					// A w:tc without a paragraph or nested table is not valid Word markup, so an
					// empty cell gets an empty, collapsible paragraph.
					if (firstChildP == null && cellNode.LookupChild("w:tbl") == null)
					{
						XmlNode emptyP = mCurrentChapter.AddParagraph(cellNode, string.Empty, cell.CachedStyle, false);
						mCurrentChapter.AddElement(emptyP, "wx:allowEmptyCollapse");
					}

					XmlNode lastChild = cellNode.LastChild;
					
					// Space after the last paragraph in a cell is set to zero so that it does not
					// add padding at the bottom of the cell.
					if (lastChild != null && lastChild.Name == "w:p")
					{
						// check for spacing.after
						XmlNode pPr = lastChild.LookupChild("w:pPr");
						XmlNode spacing = pPr != null ? pPr.LookupChild("w:spacing") : null;
						if (spacing != null && spacing.GetAttributeInt("after", 0) > 0)
							mCurrentChapter.SetAttribute(spacing, "w:after", 0);
					}

					// mFirstCell limits the "Table modified" comment to one cell; the comment is
					// attached to the first paragraph of the first cell that has one.
					if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
						&& changeNode != null && firstChildP != null && mFirstCell == true)
					{
						// add comment for table change node
						mFirstCell = false;
						changeNode.SetAttributeString("TorbeTra:comment", StringResources.Get(89, "Table modified"));
						AddCommentReference(changeNode, firstChildP);
					}
				}

				// The cell is popped only when it is still on top, so the row stays below it for
				// the next column.
				if (cellNode != null && mBlockStack.Count > 0 && mBlockStack.Peek().Name == "w:tc")
					mBlockStack.Pop();
			}

			mBlockStack.Pop();
			return rowNode;
		}

		/// <summary>
		/// Does nothing; the TOC field is written by ProcessFinalOutputToc during
		/// GenerateFinalTarget.
		/// </summary>
		protected override void GenerateFinalOutputToc(CatapultTocFile file)
		{
		}


		/// <summary>
		/// Expands a TocEntry tree in place. Excluded leaf entries are removed, and entries flagged
		/// ComputeToc get the heading entries that GenerateToc stored for their linked topic
		/// appended below them.
		/// </summary>
		protected void GenerateFullToc(XmlNode entry)
		{
			// generate toc markup for child entries first
			for (int i = entry.ChildNodes.Count - 1; i >= 0; i--)
			{
				// Children are walked from the last index down because the recursive call can
				// remove the child it is given, and removal would shift any later index.
				XmlNode childEntry = entry.ChildNodes[i];
				if (childEntry.NodeType != XmlNodeType.Element || childEntry.Name != "TocEntry") continue;
				GenerateFullToc(childEntry);
			}

			string pickLink = entry.GetAttributeString("Link");
			string action = entry.GetAttributeString("ComputedTocAction", "Insert");
			int depth = entry.GetAttributeInt("ComputedTocDepth", 1);
			bool compute = entry.GetAttributeBool("ComputeToc", false);

			if (!string.IsNullOrEmpty(pickLink))
			{
				// remember the source
				IUrl pickUrl = Project.ResolveUrl(pickLink);

				// Link failure messages appear at the link so no need to report again. Just ignore.
				CatapultFile pickFile = mFiles[pickUrl];

				// An excluded topic's entry is dropped only when it has no children, so entries
				// that still group other entries are kept.
				if (pickFile.IsExcluded && entry.ChildNodes.Count == 0)
				{
					// we don't want this TOC entry - get rid of it
					entry.ParentNode.RemoveChild(entry);
					return;
				}

				CatapultFile computedToc = null;
				if (compute && mTopic2TocMap.ContainsKey(pickUrl))
					computedToc = mTopic2TocMap[pickUrl];

				// append the source toc entries as siblings of this toc entry
				if (computedToc != null)
				{
					// The computed entries are copied in as XML text, and each new TocEntry is
					// expanded in turn, so links nested inside them are handled the same way.
					IEnumerable<XmlNode> children = entry.AppendChildren(computedToc.Document.DocumentElement.InnerXml);
					foreach(XmlNode child in children)
					{
						if (child.NodeType != XmlNodeType.Element || child.Name != "TocEntry") continue;
						GenerateFullToc(child);
					}
				}
			}
		}

		/// <summary>
		/// Builds a temporary heading TOC for one topic when its entry has ComputeToc, and stores
		/// it in mTopic2TocMap under the topic's SourceUrl for GenerateFullToc to read.
		/// mCurrentTocEntry and mCurrentMaxDepth are reset first because GenerateTocEntries keeps
		/// its position in them between calls.
		/// </summary>
		protected void GenerateToc(CatapultTopicFile topic, XmlNode tocEntry)
		{
			int defaultDepth = tocEntry.GetAttributeInt("ComputedTocDepth", 1);
			bool compute = tocEntry.GetAttributeBool("ComputeToc", false);

			if (!compute) return;

			// create a new toc
			CatapultTocFile computedToc = CatapultTocFile.CreateTemporary(Project);
			mCurrentTocEntry = null;
			mCurrentMaxDepth = defaultDepth;
			GenerateTocEntries(topic.XmlRoot, computedToc);
			mTopic2TocMap[topic.SourceUrl] = computedToc;
		}

		/// <summary>
		/// Adds one TocEntry per heading element below srcNode, nested by heading level, with a
		/// link made from the document's base URI and a bookmark on the heading. Example: h1, h2,
		/// h2 gives one root entry with two children, because the second h2 climbs back to the h1
		/// before nesting.
		/// </summary>
		protected void GenerateTocEntries(XmlNode srcNode, CatapultTocFile tocFile)
		{
			// generate for children first
			foreach (XmlNode child in srcNode.ChildNodes)
				if (child.NodeType == XmlNodeType.Element)
					GenerateTocEntries(child, tocFile);

			// skip everything that is NOT a heading
			XmlDocument sourceDocument = srcNode.OwnerDocument;
			XmlDocument tocDocument = tocFile.Document;
			// HeadingLevel returns 0 for any element that is not a heading, which ends the call
			// here.
			int depth = HeadingLevel(srcNode.Name);
			if (depth == 0) return;

			int bmIndex = 0;
			string bookmark = AquireBookmarkName(srcNode, null, ref bmIndex);
			XmlNode newEntry = tocDocument.CreateElement("TocEntry");
			Url url = new Url(sourceDocument.BaseURI, UrlParseOptions.Default);
			url.PlainFragment = bookmark;
			string link = url.ToString();
			newEntry.SetAttribute("SourceTag", srcNode.Name);
			newEntry.SetAttribute("Link", link);
			newEntry.SetAttribute("Title", srcNode.InnerText);
			// The link is registered in mWordDocLinkMap before placement, so it stays registered
			// even when a depth limit drops the entry.
			mWordDocLinkMap[url] = url;
			
			while (true)
			{
				// break out if none
				if (mCurrentTocEntry == null)
				{
					tocFile.Document.DocumentElement.AppendChild(newEntry);
					mCurrentTocEntry = newEntry;
					break;
				}

				// it's a child
				int curDepth = TocDepth(mCurrentTocEntry);
				int currentLevel = HeadingLevel(mCurrentTocEntry.GetAttributeString("SourceTag", "h1"));
				// A deeper heading nests under the current entry. Once the current entry already
				// sits at mCurrentMaxDepth, the new entry is dropped and mCurrentTocEntry is left
				// unchanged.
				if (currentLevel < depth)
				{
					if (curDepth >= mCurrentMaxDepth) return;
					mCurrentTocEntry.AppendChild(newEntry);
					mCurrentTocEntry = newEntry;
					break;
				}

				// it's NOT a child - try the parent level
				mCurrentTocEntry = mCurrentTocEntry.ParentNode;
				// no parent: it's a root level
				if (mCurrentTocEntry == mCurrentTocEntry.OwnerDocument.DocumentElement)
					mCurrentTocEntry = null;
			}
		}

		/// <summary>
		/// Writes the TOC field (begin char, field code, end char) into the placeholder paragraph
		/// mTocParagraph, and returns early when no placeholder was created.
		/// </summary>
		private void ProcessFinalOutputToc(CatapultTocFile file)
		{
			if (mTocParagraph == null)
				return;

			// TOC doesn't cope well with mix of tracked changes and regular instances
			// so if there was a change, you get them all

			if (mTocChapter.TocHeadings.Count == 0)
			{
				// Report
				LogEntry logEntry = new LogEntry();
				logEntry.ErrorID = 110005;
				logEntry.Subsystem = mSubsystemUIString;
				logEntry.Message = StringResources.Get(51, "The generated content did not contain a style with mc-heading-level specified. The resulting table of contents will not contain any entries.");
				LogWarning(logEntry);
			}

			XmlNode changeNode = null;
			Dictionary<string, XmlNode> changeDict = new Dictionary<string, XmlNode>();
			bool isDelete = false;
			// The change is found through the paragraph's topic id and change id attributes;
			// missing attributes default to empty strings, which then have to match dictionary
			// keys.
			string changeId = mTocParagraph.GetAttributeString("TorbeTra:changeId", "");
			string topicId = mTocParagraph.GetAttributeString("TorbeTra:changeTopicId", "");

			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
				&& ProjectChangeData != null
				&& ProjectChangeData.TryGetValue(topicId, out changeDict)
				&& changeDict != null
				&& changeDict.TryGetValue(changeId, out changeNode))
			{
				// When the paragraph belongs to a preserved tracked change, it is wrapped in an
				// annotation plus an aml:content element. The field chars then go inside the
				// content, and isDelete tells AddTocFieldCode whether the field is a deletion.
				mTocParagraph =
					mTocChapter.AppendAnnotationTag(changeNode, mTocParagraph, InsertDeleteCheck(changeNode, ref isDelete));
				mTocParagraph =
					mTocChapter.AddElement(mTocParagraph, "aml:content");
			}

			mTocChapter.AddBeginFieldChar(mTocParagraph);
			mTocChapter.AddTocFieldCode(mTocParagraph, isDelete);
			mTocChapter.AddEndFieldChar(mTocParagraph);
		}
		#region Concepts

		/// <summary>
		/// Does nothing; concept lists are written later by ProcessConceptProxies.
		/// </summary>
		protected override void GenerateFinalOutputConcepts()
		{
			return;
		}

		/// <summary>
		/// Fills each concepts proxy with its term list. For each topic that was given a chapter,
		/// the processed copy is reloaded and laid out again to find its proxy boxes. Each concepts
		/// proxy is matched to its placeholder paragraph in the chapter body through the
		/// conceptProxyHolder id.
		/// </summary>
		protected void ProcessConceptProxies()
		{
			if(TopicsWithConceptsProxies.Count == 0)
				return;

			// Sorting here, once before any proxy is filled, gives every concept list the same
			// alphabetical term order.
			this.mConceptTerms.Sort();

			foreach (IUrl topicUrl in TopicsWithConceptsProxies.Values)
			{
				if(this.mTopic2ChapterMap.ContainsKey(topicUrl.ToPathOnly()))
				{
					IUrl processedCopy = this.ProcessedTopicCopies[topicUrl.ToPathOnly()];

					XmlDocument topicDocument = new XmlDocument();

					topicDocument.Load(processedCopy.ToFileSystemPath());

					using (BoxDocumentCompiler boxCompiler =  CreateBoxDocumentCompiler(topicDocument))
					{
						// These fields hand the target chapter and styles to
						// GenerateConceptsMarkup, which reads them rather than taking parameters.
						this.mConceptProxyChapter = this.mTopic2ChapterMap[topicUrl.ToPathOnly()];

						XmlNode body = this.mConceptProxyChapter.AcquireBody();

						foreach (IBox proxyBox in boxCompiler.BoxLayout.ProxyBoxes)
						{
							if(proxyBox.NearestBlockBox.HasRTL || proxyBox.CachedStyle.Direction == CssDirection.Rtl)
								this.mConceptProxyChapter.BoxDirection = CssDirection.Rtl;
							else
								this.mConceptProxyChapter.BoxDirection = CssDirection.Ltr;

							if(proxyBox.GetStyle().LookupString("mc-proxy") == "concepts")
							{
								this.mConceptTermStyle = GetInheritedStyle(proxyBox, "p", "Concept", CssSkipLocalStyle.Exclude);

								this.mConceptContextStyle = GetInheritedStyle(proxyBox, "p", "ConceptContext", CssSkipLocalStyle.Exclude);

								string sourceElementId = proxyBox.SourceElement.GetAttributeString("conceptProxyHolder");
								// Proxies without a holder id cannot be matched to a paragraph and
								// are skipped.
								if (string.IsNullOrEmpty(sourceElementId))
									continue;

								this.mConceptParaHolder = XmlNodeWrapper.LookupDescendantWithAttribute(body, "w:p", "conceptProxyHolder", sourceElementId);

								GenerateConceptsMarkup(proxyBox.CachedStyle.Direction);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the concept list after the placeholder paragraph. For each term it writes a term
		/// paragraph, then one context paragraph per bookmark: the text around the bookmark, a tab,
		/// and a PAGEREF field to the bookmark. The placeholder paragraph is removed once the first
		/// term paragraph is in place.
		/// </summary>
		protected void GenerateConceptsMarkup(CssDirection boxDirection)
		{
			XmlNode lastParagraph = this.mConceptParaHolder;
			XmlNode changeNode = null;
			Dictionary<string, XmlNode> changeDict = new Dictionary<string, XmlNode>();
			bool isDelete = false;
			string changeId = this.mConceptParaHolder.GetAttributeString("TorbeTra:changeId", "");
			string topicId = this.mConceptParaHolder.GetAttributeString("TorbeTra:changeTopicId", "");

			for (int i = 0; i < this.mConceptTerms.Count; i++)
			{
				string term = this.mConceptTerms[i];
				List<XmlNode> bookmarks;

				// A term in mConceptTerms always has a bookmark list, because ProcessConcept adds
				// both together.
				if (this.mConcept2BookmarkMap.TryGetValue(term, out bookmarks))
				{
					XmlNode currentParaNode = this.mConceptProxyChapter.AddParagraphAfter(lastParagraph, this.mConceptTermStyle);

					// mCurrentParagraph keeps the bare w:p, because currentParaNode may be
					// replaced below by the aml:content wrapper, and the next paragraph must
					// follow the w:p.
					this.mCurrentParagraph = currentParaNode;

					if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
						&& ProjectChangeData != null
						&& ProjectChangeData.TryGetValue(topicId, out changeDict)
						&& changeDict != null
						&& changeDict.TryGetValue(changeId, out changeNode))
					{
						currentParaNode =
							this.mConceptProxyChapter.AppendAnnotationTag(changeNode, currentParaNode, InsertDeleteCheck(changeNode, ref isDelete));
						currentParaNode =
							this.mConceptProxyChapter.AddElement(currentParaNode, "aml:content");
					}

					// isDelete is set by InsertDeleteCheck and is not reset per term, so once a
					// change marks a deletion, the later terms are also written as deleted text.
					if (isDelete)
					{
						this.mConceptProxyChapter.AddDelText(currentParaNode, term);
					}
					else
					{
						this.mConceptProxyChapter.AddRun(currentParaNode, term, null);
					}

					// Only the placeholder carries conceptProxyHolder, so it is removed on the
					// first term, after a paragraph has been inserted after it.
					if(lastParagraph.GetAttributeString("conceptProxyHolder", null) != null)
						lastParagraph.ParentNode.RemoveChild(lastParagraph);

					// lastParagraph always points at the paragraph written last, so each new paragraph
					// follows it and the list keeps its order.
					lastParagraph = this.mCurrentParagraph;

					foreach (XmlNode bookmark in bookmarks)
					{
						// The context line is all the text of the paragraph that holds the
						// bookmark.
						string context = GetAllTextFromNode(bookmark.ParentNode);
						XmlNode contextParaNode = 
							this.mConceptProxyChapter.AddParagraphAfter(lastParagraph, this.mConceptContextStyle);

						this.mCurrentParagraph = contextParaNode;

						if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
							&& changeNode != null)
						{
							contextParaNode = this.mConceptProxyChapter.AppendAnnotationTag(changeNode, contextParaNode, InsertDeleteCheck(changeNode, ref isDelete));
							contextParaNode = this.mConceptProxyChapter.AddElement(contextParaNode, "aml:content");
						}

						// Without a ConceptContext style, the paragraph gets its own right-aligned
						// tab with dot leaders at position 9000, measured in twentieths of a point
						// (6.25 inches), so the page number lines up at the right.
						if(this.mConceptContextStyle == null)
						{
							XmlNode pPr = this.mConceptProxyChapter.AddElement(contextParaNode, "w:pPr");
							XmlNode tabs = this.mConceptProxyChapter.AddElement(pPr, "w:tabs");
							XmlNode tab = this.mConceptProxyChapter.AddElement(tabs, "w:tab");

							this.mConceptProxyChapter.SetAttribute(tab, "w:val", "right");
							this.mConceptProxyChapter.SetAttribute(tab, "w:leader", "dot");
							this.mConceptProxyChapter.SetAttribute(tab, "w:pos", "9000");
						}

						string pageNumFormat = FindPageNumFormat(bookmark);

						string bookmarkName = this.mConceptProxyChapter.GetAttribute(bookmark, "w:name");

						// With bookmark concept3 and format F, the field code is " PAGEREF
						// concept3 \h \* F ".
						string instr = string.Format(" PAGEREF {0} \\h \\* {1} ", bookmarkName, pageNumFormat);

						// For a deletion, the context is written as deleted text and
						// RemoveSimpleField replaces the plain instrText, so the field is shown as
						// removed.
						if (isDelete)
						{
							this.mConceptProxyChapter.AddDelText(contextParaNode, context);

							this.mConceptProxyChapter.AddTabChar(contextParaNode);

							this.mConceptProxyChapter.AddBeginFieldChar(contextParaNode);

							this.mConceptProxyChapter.RemoveSimpleField(contextParaNode, instr);

							this.mConceptProxyChapter.AddEndFieldChar(contextParaNode);
						}
						else
						{
							this.mConceptProxyChapter.AddRun(contextParaNode, context, null);

							this.mConceptProxyChapter.AddTabChar(contextParaNode);

							this.mConceptProxyChapter.AddBeginFieldChar(contextParaNode);

							this.mConceptProxyChapter.AddInstrText(contextParaNode, instr);

							this.mConceptProxyChapter.AddEndFieldChar(contextParaNode);
						}

						lastParagraph = this.mCurrentParagraph;
					}
				}
			}
		}

		/// <summary>
		/// Records concept terms at the current position: each term named in the term attribute
		/// gets a new bookmark in the current paragraph. Each bookmark is added to that term's
		/// list, which GenerateConceptsMarkup later turns into page references.
		/// </summary>
		protected void ProcessConcept(IBox box)
		{
			// The chapter and paragraph are made sure of before the attribute is checked, so a
			// concept with no terms still starts a paragraph.
			this.AssureChapter(box);

			this.AssureParagraph(box, null);

			string conceptText = box.SourceElement.GetAttributeString("term");

			if (String.IsNullOrEmpty(conceptText))
				return;

			StringList terms = new StringList(conceptText, 'K', false);

			foreach (string term in terms)
			{
				List<XmlNode> bookmarks;

				// A term is registered once, on first sight, so mConceptTerms holds no duplicates
				// while each occurrence still adds a bookmark.
				if (!this.mConcept2BookmarkMap.TryGetValue(term, out bookmarks))
				{
					bookmarks = new List<XmlNode>();

					this.mConcept2BookmarkMap.Add(term, bookmarks);

					this.mConceptTerms.Add(term);
				}

				// mNextConceptId only grows, so bookmark names are unique across all chapters:
				// concept0, concept1 and so on.
				string bookmarkName = "concept" + this.mNextConceptId++;

				XmlNode bookmark = this.mCurrentChapter.AddBookmark(this.mCurrentParagraph, bookmarkName);

				bookmarks.Add(bookmark);
			}
		}
		#endregion

		/// <summary>
		/// Finishes the build in order: TOC field and proxy injections, then link, page-reference
		/// and cross-reference patching, then saving. It produces one output file for a single
		/// chapter, or per-chapter files plus a linking master document. Word is quit at the end,
		/// and the output path is returned.
		/// </summary>
		protected override IUrl GenerateFinalTarget()
		{
			// No chapters means nothing to save, so the build stops here with an error.
			if (mChapters.Count == 0)
				throw new MsWordCompilerException(new LogEntry
					{
						ErrorID		= 40026,
						Subsystem	= mSubsystemUIString,
						LongMessage	= StringResources.Get(95, "No content was generated. The Primary TOC is either empty, does not contain links to valid topics, or all content has been conditionalized out.")
					});

			// handle the toc injection
			ProcessFinalOutputToc(mWordTocFile);

			// handle the injections
			ProcessFinalIndex();
			// The proxy injections run before link patching, so the links they contain are already
			// in the chapters when patching starts.
			ProcessFinalGlossary();
			ProcessListOfProxies();
			ProcessConceptProxies();
			ProcessMiniTocProxies();
			ProcessRelationshipsProxies();

			// resolve links
			LogLine(StringResources.Get(14, "Patching links and page references..."));
			// One progress total covers all three pending lists, and each resolved node counts as
			// one step.
			SetProgress2(0, mPendingLinks.Count + mPendingPageRefs.Count + mPendingCSPageRefs.Count);
			
			foreach (XmlNode node in mPendingLinks)
			{
				ResolveLink(node);
				ExecContext.ThrowOnAborted();
				IncProgress2(1);
			}

			foreach(XmlNode node in mPendingPageRefs)
			{
				ResolvePageRef(node);
				ExecContext.ThrowOnAborted();
				IncProgress2(1);
			}

			foreach(XmlNode node in mPendingCSPageRefs)
			{
				ResolveCSPageRef(node);
				ExecContext.ThrowOnAborted();
				IncProgress2(1);
			}

			// A pointer is formatted around the marker 111, and the text before the marker (minus
			// one more character) is kept as a search prefix. Example: if 111 starts at index 5,
			// the first 4 characters are kept. Only chapters whose body contains that prefix go
			// through ResolveCrossReferences.
			string pNumWrapper = Formatter.FormatParaNumPointerString("111");
			int pNumIndex = pNumWrapper.IndexOf("111");
			pNumWrapper = pNumWrapper.Substring(0, pNumIndex - 1);

			foreach(MsWordDocument chapter in this.mChapters)
			{
				XmlNode docBody = chapter.AcquireBody();

				if(docBody.InnerXml.Contains(pNumWrapper))
				{
					this.LogLine(string.Format("Resolving cross-references for {0}", chapter.SourceUrl.GetFileNameAndExtension()));
					ResolveCrossReferences(docBody);
				}
			}

			// save all the chapters
			LogLine(StringResources.Get(15, "Saving word output..."));
			SetProgress2(0, mChapters.Count);

			List<BuiltInDocumentProperty> docProps = GetDocumentProperties();
			List<CustomDocumentProperty> customDocProps = GetCustomDocumentProperties();

			// Each chapter gets the same built-in and custom properties; entries with empty values
			// are skipped.
			foreach (MsWordDocument chapter in mChapters)
			{
				if (docProps != null
					&& docProps.Count > 0)
				{
					foreach (BuiltInDocumentProperty property in docProps)
						if (!string.IsNullOrEmpty(property.Value))
							chapter.SetDocumentProperty(property);
				}

				if (customDocProps != null
					&& customDocProps.Count > 0)
				{
					foreach (CustomDocumentProperty customProperty in customDocProps)
						if (!string.IsNullOrEmpty(customProperty.Value))
							chapter.SetCustomDocumentProperty(customProperty);
				}

				chapter.Save();
				ExecContext.ThrowOnAborted();
				IncProgress2(1);
			}

			// A single chapter is written directly to the requested output file; with EmbedImages
			// the copy's location becomes OutputFile.
			if (mChapters.Count == 1)
			{
				// just one chapter
				SaveSingleChapterOutput(mChapters[0], mOutfile);

				if (Target.EmbedImages)
				{
					this.OutputFile = CopyToFinalOutputFolder(this.OutputFile);
				}
			}
			else
			{
				// With several chapters, a master document built from the chapter template gets
				// one hyperlinked paragraph per chapter file.
				IUrl templateUrl = new Url("resources:MsWordCompiler/Chapter.xml");
				MsWordDocument masterDoc = new MsWordDocument(LocalSettings.DontUseWord);
				masterDoc.Load(templateUrl);

				if (mDefaultFont != null)
					masterDoc.SetDefaultFont(mDefaultFont);

				XmlNode masterSection = masterDoc.AcquireSection();
				
				// store documents
				LogLine(StringResources.Get(17, "Saving documents..."));
				SetProgress2(0, mChapters.Count);

				foreach (MsWordDocument doc in mChapters)
				{
					// Each chapter is saved as .xml beside its source; the .xml extension means
					// SaveSingleChapterOutput does no Word conversion for it.
					Url docOutFile = new Url(doc.SourceUrl);
					docOutFile.Extension = "xml";
					IUrl outFile = SaveSingleChapterOutput(doc, docOutFile);
					XmlNode hyperlink = masterDoc.AddHyperlink(masterSection, outFile.ToFileSystemPath(), null, null);
					XmlNode paragraph = masterDoc.AppendParagraph(outFile.GetFileName());
					hyperlink.AppendChild(paragraph);
					LogLine(StringResources.Get(18, "Saved: {0}"), outFile.GetFileNameAndExtension());
					ExecContext.ThrowOnAborted();
					IncProgress2(1);

					if (Target.EmbedImages)
					{
						CopyToFinalOutputFolder(outFile);
					}
				}
				// store final XML
				{
					Url masterFile = mOutfile.Clone();

					// For .docx output the master is first saved under a .doc name, converted into
					// mOutfile by Word, and then the intermediate file is deleted.
					if (mOutfile.Extension == "docx")
					{
						masterFile.Extension = "doc";
					}

					masterDoc.Save(masterFile);

					if (mOutfile.Extension == "doc" 
						|| mOutfile.Extension == "pdf" 
						|| mOutfile.Extension == "docx" 
						|| mOutfile.Extension == "xps"
						|| GeneratePdf
						|| GenerateXps)
					{
						try
						{
							if(mOutfile.Extension == "doc")
							{
								mWordWrapper.OpenCurrentDocument(mOutfile); 
								mWordWrapper.SaveCurrentDocumentAs(mOutfile, MsWordFileFormat.Doc97);
							}

							if(mOutfile.Extension == "docx")
							{
								mWordWrapper.OpenCurrentDocument(masterFile);
								mWordWrapper.SaveCurrentDocumentAs(mOutfile, MsWordFileFormat.Docx);

								if(File.Exists(masterFile?.ToFileSystemPath()))
									File.Delete(masterFile?.ToFileSystemPath());
							}

							// PDF and XPS copies are converted from mOutfile and saved under the
							// same name with their own extension.
							if (mOutfile.Extension == "pdf" || GeneratePdf)
							{
								mWordWrapper.OpenCurrentDocument(mOutfile);
								Url tempUrl = new Url(mOutfile);
								tempUrl.Extension = "pdf";
								mWordWrapper.SaveCurrentDocumentAs(tempUrl, MsWordFileFormat.PDF);
							}

							if (mOutfile.Extension == "xps" || GenerateXps)
							{
								mWordWrapper.OpenCurrentDocument(mOutfile);
								Url tempUrl = new Url(mOutfile);
								tempUrl.Extension = "xps";
								mWordWrapper.SaveCurrentDocumentAs(tempUrl, MsWordFileFormat.XPS);
							}
						}
						catch (Exception wEx)
						{
							// Word is quit before the error is rethrown, so a failed conversion
							// does not leave it running.
							mWordWrapper.Quit(false);
							throw new MsWordCompilerException(new LogEntry
								{
									ErrorID		= 110008,
									Subsystem	= mSubsystemUIString,
									LongMessage	= string.Format(StringResources.Get(33, "Generation of output can not be completed.\n\n{0}"), wEx.Message)
								});
						}
					}

					if(Target.EmbedImages)
					{
						CopyToFinalOutputFolder(mOutfile);
					}
				}
			}

			mWordWrapper.Quit(false);

			return this.OutputFile;
		}

		/// <summary>
		/// Saves one chapter as Word XML beside outFile and, for a .doc, .docx, .pdf or .xps
		/// outFile (or GeneratePDF/GenerateXPS for the whole output), has Word convert it.
		/// </summary>
		private IUrl SaveSingleChapterOutput(MsWordDocument chapter, Url outFile)
		{
			// The Word wrapper is loaded on first use and reused for later chapters.
			mWordWrapper ??= AppComponentLoader.TryLoadMsWordWrapper(LocalSettings.DontUseWord);
			// TOC images are removed only from chapters that contain a TOC1-styled paragraph.
			if (mRemoveTocImages && XmlNodeWrapper.LookupDescendantWithAttribute(chapter.AcquireBody(), "w:pStyle", "w:val", "TOC1") != null)
				RemoveTocImages(chapter);

			Url xmlFile = outFile.Clone();
			xmlFile.Extension = "xml";
			chapter.Save(xmlFile);

			var formats = new Dictionary<string, MsWordFileFormat> { { "doc", MsWordFileFormat.Doc97 }, { "docx", MsWordFileFormat.Docx }, { "pdf", MsWordFileFormat.PDF }, { "xps", MsWordFileFormat.XPS } };
			// Extra PDF or XPS copies are made only when saving the main output file. Example: for
			// book.docx with GeneratePdf set, book.xml is converted to book.docx and then to
			// book.pdf.
			bool whole = outFile.Equals(mOutfile);
			try
			{
				if (formats.ContainsKey(outFile.Extension))
				{
					mWordWrapper.OpenCurrentDocument(xmlFile);
					mWordWrapper.SaveCurrentDocumentAs(outFile, formats[outFile.Extension]);
				}
				foreach (string ext in new[] { "pdf", "xps" })
				{
					if (whole && outFile.Extension != ext && (ext == "pdf" ? GeneratePdf : GenerateXps))
					{
						Url converted = outFile.Clone();
						converted.Extension = ext;
						mWordWrapper.OpenCurrentDocument(xmlFile);
						mWordWrapper.SaveCurrentDocumentAs(converted, formats[ext]);
					}
				}
			}
			catch (Exception wEx)
			{
				mWordWrapper.Quit(false);
				throw new MsWordCompilerException(new LogEntry
					{
						ErrorID		= 110008,
						Subsystem	= mSubsystemUIString,
						LongMessage	= string.Format(StringResources.Get(33, "Generation of output can not be completed.\n\n{0}"), wEx.Message)
					});
			}

			// The intermediate .xml is deleted unless it is the requested output itself.
			if (outFile.Extension != "xml")
				File.Delete(xmlFile.ToFileSystemPath());
			// The chapter's source file is deleted unless it is the same path as the .xml just
			// written.
			if (chapter.SourceUrl.ToFileSystemPath() != xmlFile.ToFileSystemPath())
				File.Delete(chapter.SourceUrl.ToFileSystemPath());
			return outFile;
		}
		#endregion
	}
}
