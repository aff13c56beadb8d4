using System;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.XPath;

using TELTATRO.CatapultCompilerKit;

using TELTATRO.CatapultProjectKit;

using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlPageKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerMsWordKit
{
	///-----------------------------------------------------------------------------
	public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
	{
		///-------------------------------------------------------------------------
		protected void ProcessBodyFrame(XmlPageDocument doc, string pageTypePassedIn)
		{
			PageXmlPageObject page = null;

			// A null pageType means the chapter's page type has no matching page in this layout,
			// so the fallback search below is used instead.
			string pageType = doc.FindPageType(pageTypePassedIn);
			if (pageType != null) // Priority 1: match the chapter page type and find a body frame
			{
				page = doc.FindPage(pageType);
			}
			else // Priority 2: find a body frame regardless of page types
			{
				page = FindBodyPage(doc);
			}

			// If no page is found, or the page has no "body" flow, nothing is applied and the
			// section keeps the page settings it already has.
			if (page != null)
			{
				XmlPageFlow flow = null;
				if (page.Flows.TryGetValue("body", out flow) == true)
				{
					// Word sections have one body, so any extra body frames are ignored after this
					// warning.
					if (flow.Frames.Count > 1)
					{
						LogEntry le = new LogEntry();
						le.ErrorID = 40013;
						le.Subsystem = mSubsystemUIString;
						le.Message = string.Format(
							StringResources.Get(44,
								"Page layout \"{0}\" contains more than one body frame. " +
									"Only the first body frame will be used."),
							doc.SourceUrl.Name);
						le.File = doc.SourceUrl.ToFileSystemPath();
						LogWarning(le);
					}
					FrameXmlPageObject frame = flow.Frames[0];
					ProcessBodyFlow(page.Document.SourceUrl, page, frame);
				}
			}
		}

		///-------------------------------------------------------------------------
		protected void ProcessHeaderFooterFrames(XmlPageDocument doc, string pageType,
			bool hasNormal, bool hasLeft, bool hasRight)
		{
			bool createdLeftRight = false;
			// If the chapter itself is of title or first type, that page's own header must not be
			// emitted again as a "first" header, so these flags suppress it further down.
			bool createTitle = pageType != "title";
			bool createFirst = pageType != "first";
			foreach(XmlPageObject xpo in doc.Pages)
			{
				PageXmlPageObject page = xpo as PageXmlPageObject;
				if(page == null) continue;
				// These page types never produce Word headers or footers.
				if(page.PageType == CatapultPageLayoutFile.EMPTY ||
					page.PageType == CatapultPageLayoutFile.FIRST_RIGHT ||
					page.PageType == CatapultPageLayoutFile.FIRST_LEFT ||
					page.PageType == CatapultPageLayoutFile.EMPTY_LEFT ||
					page.PageType == CatapultPageLayoutFile.EMPTY_RIGHT)
				{
					// I have to assume that the target wants these ignored as it has already
					// been done at this stage.
					continue;
				}
				// A RIGHT page is skipped when the chapter uses the NORMAL type and a NORMAL page
				// exists, because the NORMAL page supplies the headers and footers for both even
				// and odd pages.
				if(page.PageType == CatapultPageLayoutFile.RIGHT &&
					pageType == CatapultPageLayoutFile.NORMAL && hasNormal)
				{
					// You can only get here if there is both a right and normal page,
					// but when the body frame only uses the normal page.
					// We don't want those guys.
					continue;
				}
				// NORMAL is skipped when LEFT and RIGHT both exist and the chapter type is not
				// NORMAL. This stops its "both" headers from overwriting the separate even and odd
				// headers.
				if(page.PageType == CatapultPageLayoutFile.NORMAL && pageType != CatapultPageLayoutFile.NORMAL &&
					hasLeft && hasRight)
				{
					// You can only get here if there is both a right and a left page in the wordkit object.
					// This would happen if the body frame uses "left" or "right".
					// We don't want normal to override that!
					continue;
				}
				if(createTitle == false && page.PageType == CatapultPageLayoutFile.TITLE)
				{
					continue;
				}
				if(createFirst == false && page.PageType == CatapultPageLayoutFile.FIRST)
				{
					continue;
				}
				// Once a RIGHT or NORMAL page has produced the odd/both headers, a later RIGHT or
				// NORMAL page is skipped. Otherwise its headers would be emitted a second time for
				// the same Word header type.
				if(createdLeftRight == true && 
					(page.PageType == CatapultPageLayoutFile.RIGHT || 
						page.PageType == CatapultPageLayoutFile.NORMAL))
				{
					continue;
				}
				// Process the header and footer for this page.
				XmlPageFlow flow;
				if(page.Flows.TryGetValue("header", out flow) == true)
				{
					ProcessHeaderFlow(page.Document.SourceUrl, page, flow);
				}
				else
				{
					Func<XmlNode, string, XmlNode> headerMethod = mCurrentChapter.AddHeader;
					CreateEmptyHeaderFooter(page, headerMethod);
				}

				if(page.Flows.TryGetValue("footer", out flow) == true)
				{
					ProcessFooterFlow(page.Document.SourceUrl, page, flow);
				}
				else
				{
					Func<XmlNode, string, XmlNode> footerMethod = mCurrentChapter.AddFooter;
					CreateEmptyHeaderFooter(page, footerMethod);
				}
				if(page.PageType == CatapultPageLayoutFile.RIGHT ||
					page.PageType == CatapultPageLayoutFile.NORMAL)
				{
					createdLeftRight = true;
				}
			}
		}

		///-------------------------------------------------------------------------
		/// <summary>Create an empty header/footer object</summary>
		/// <remarks>If there is no header or footer, an empty header or footer is needed
		/// in Word 2007+.</remarks>
		/// <param name="page">The page xpo</param>
		/// <param name="addNewHeaderFooter">A method to create a new header/footer.</param>
		private void CreateEmptyHeaderFooter(PageXmlPageObject page, Func<XmlNode, string, XmlNode> addNewHeaderFooter)
		{
			if(addNewHeaderFooter == null) return;

			// This must run before the header or footer is added, so that the section is flagged
			// for different odd/even or title-page headers before Word needs them.
			SetPropertiesForHeaderFooterBox(page);

			string hfType = ConvertPageTypeToFeaderType(page.PageType);
			// NORMAL and any unrecognized page type give "both". One layout page then supplies
			// both the even and the odd header or footer; each gets the paragraph.
			if(hfType == "both")
			{
				mCurrentChapter.AddElement(addNewHeaderFooter(mSectionProperties, "even"), "w:p");
				mCurrentSection = addNewHeaderFooter(mSectionProperties, "odd");
			}
			else
			{
				mCurrentSection = addNewHeaderFooter(mSectionProperties, hfType);
			}
			// The header or footer gets a single empty paragraph. mCurrentSection is then cleared
			// so that later content does not land in it.
			mCurrentChapter.AddElement(mCurrentSection, "w:p");
			mCurrentSection = null;
		}

		///-------------------------------------------------------------------------
		protected void SetPropertiesForHeaderFooterBox(PageXmlPageObject page)
		{
			if(page.PageType == CatapultPageLayoutFile.LEFT ||
				page.PageType == CatapultPageLayoutFile.RIGHT)
			{
				mCurrentChapter.SetBothHeadersProperty();
			}
			else if(page.PageType == CatapultPageLayoutFile.FIRST ||
				page.PageType == CatapultPageLayoutFile.TITLE)
			{
				mCurrentChapter.SetTitlePageProperty(mSectionProperties);
			}
		}

		///-------------------------------------------------------------------------
		protected string ConvertPageTypeToFeaderType(string pageType)
		{
			if(pageType == CatapultPageLayoutFile.FIRST || pageType == CatapultPageLayoutFile.TITLE)
			{
				return "first";
			}
			else if(pageType == CatapultPageLayoutFile.LEFT)
			{
				return "even";
			}
			else if(pageType == CatapultPageLayoutFile.RIGHT)
			{
				return "odd";
			}
			return "both";
		}

		///-------------------------------------------------------------------------
		protected void ProcessBodyProxy(IBox proxyBox)
		{
			CssComputedStyle style = proxyBox.CachedStyle.Style;

			mPageNumberFormat = ConvertNumberFormat(style.LookupString("mc-page-number-format"));

			mPendingStartNumber = style.LookupString("mc-page-number-start-value");

			mPendingTopMargin = ConvertLengthToTwips(
				style.LookupString("mc-printer-page-margin-top"));
			mPendingBottomMargin = ConvertLengthToTwips(
				style.LookupString("mc-printer-page-margin-bottom"));
			mPendingRightMargin = ConvertLengthToTwips(
				style.LookupString("mc-printer-page-margin-right"));
			mPendingLeftMargin = ConvertLengthToTwips(
				style.LookupString("mc-printer-page-margin-left"));
			mPendingHeaderMargin = ConvertLengthToTwips(
				style.LookupString("mc-printer-page-header-margin"));
			mPendingFooterMargin = ConvertLengthToTwips(
				style.LookupString("mc-printer-page-footer-margin"));

			// A missing size defaults to letter. Any other name except "custom" must exist in
			// PrinterPageSizes, or the indexer lookup fails.
			string pageSize = style.LookupString("mc-printer-page-size");
			if(pageSize == null)
			{
				pageSize = "letter";
			}
			else
			{
				pageSize = pageSize.ToLower();
			}

			if(pageSize != "custom")
			{
				PrinterPageSizes sizes = new PrinterPageSizes();
				mPendingPageHeight = ConvertLengthToTwips(sizes.Heights[pageSize]);
				mPendingPageWidth = ConvertLengthToTwips(sizes.Widths[pageSize]);
			}
			else
			{
				mPendingPageHeight = ConvertLengthToTwips(
					style.LookupString("mc-printer-page-custom-height"));
				mPendingPageWidth = ConvertLengthToTwips(
					style.LookupString("mc-printer-page-custom-width"));
			}

			mPendingPageOrientation = style.LookupString("mc-printer-page-orientation");
			// A missing orientation defaults to portrait. Comparison is done in lower case, so
			// "Landscape" is also accepted.
			if(mPendingPageOrientation == null)
			{
				mPendingPageOrientation = "portrait";
			}
			else
			{
				mPendingPageOrientation = mPendingPageOrientation.ToLower();
			}
			if(mPendingPageOrientation == "landscape")
			{
				// Word does not have a landscape property. To create a landscape orientation, the height
				// and width are swapped.
				string holdHeight = mPendingPageHeight;
				mPendingPageHeight = mPendingPageWidth;
				mPendingPageWidth = holdHeight;
			}

			// The pending values are computed even when there is no chapter yet, so that they are
			// ready to be applied once one exists.
			if(mCurrentChapter != null)
			{
				ProcessPageMargins();
				ProcessPageNumbering(mPageNumberFormat, mPendingStartNumber);
				ProcessPageSize();

				// The CSS page type decides where the new section starts. Anything other than
				// "even" or "odd", including null, produces a continuous section.
				XmlNode sectionTypeNode = mCurrentChapter.AcquireChild(mSectionProperties, "w:type");
				string pageType = style.LookupString("mc-page-type");
				if(pageType == "even")
				{
					mCurrentChapter.SetAttribute(sectionTypeNode, "w:val", "even-page");
				}
				else if(pageType == "odd")
				{
					mCurrentChapter.SetAttribute(sectionTypeNode, "w:val", "odd-page");
				}
				else /* pageType == "default" */ 
				{
					mCurrentChapter.SetAttribute(sectionTypeNode, "w:val", "continuous");
				}
			}
		}

		///-------------------------------------------------------------------------
		protected void ProcessPageMargins()
		{
			// When all six margins are null, no w:pgMar element is created at all, so Word falls
			// back to its own defaults.
			if(mPendingTopMargin == null && mPendingBottomMargin == null &&
				mPendingRightMargin == null && mPendingLeftMargin == null &&
				mPendingHeaderMargin == null && mPendingFooterMargin == null)
			{
				return;
			}

			XmlNode pgMarNode = mCurrentChapter.AcquireChild(mSectionProperties, "w:pgMar");
			mCurrentChapter.SetAttribute(pgMarNode, "w:top", mPendingTopMargin);
			mCurrentChapter.SetAttribute(pgMarNode, "w:bottom", mPendingBottomMargin);
			mCurrentChapter.SetAttribute(pgMarNode, "w:right", mPendingRightMargin);
			mCurrentChapter.SetAttribute(pgMarNode, "w:left", mPendingLeftMargin);
			mCurrentChapter.SetAttribute(pgMarNode, "w:header", mPendingHeaderMargin);
			mCurrentChapter.SetAttribute(pgMarNode, "w:footer", mPendingFooterMargin);

			if(mMirrorMargins) mCurrentChapter.SetMirrorMarginsProperty();
		}

		///-------------------------------------------------------------------------
		protected void ProcessPageNumbering(string numFormat, string startNumber)
		{
			XmlNode pgNumTypeNode = mCurrentChapter.AcquireChild(mSectionProperties, "w:pgNumType");
			mCurrentChapter.SetAttribute(pgNumTypeNode, "w:start", startNumber);
			mCurrentChapter.SetAttribute(pgNumTypeNode, "w:fmt", numFormat);

			// There are no other Catapult settings for page numbering used by Word.
		}

		///-------------------------------------------------------------------------
		protected void ProcessPageSize()
		{
			// Both dimensions are needed. A half-specified size is dropped rather than written.
			if(mPendingPageHeight == null || mPendingPageWidth == null) return;

			XmlNode pgNode = mCurrentChapter.AcquireChild(mSectionProperties, "w:pgSz");
			mCurrentChapter.SetAttribute(pgNode, "w:h", mPendingPageHeight);
			mCurrentChapter.SetAttribute(pgNode, "w:w", mPendingPageWidth);
			mCurrentChapter.SetAttribute(pgNode, "w:orient", mPendingPageOrientation);
			// Note that the width attribute was explicitly set as there is no default.
		}

		///-------------------------------------------------------------------------
		/// <summary>Convert a MC page number format to a value that Word accepts</summary>
		/// <param name="format">The Catapult page number format</param>
		protected string ConvertNumberFormat(string format)
		{
			if(format == "decimal")
			{
				return "Arabic";
			}
			else if(format == "decimal-dash")
			{
				return "ArabicDash";
			}
			else if(format == "lower-roman")
			{
				return "roman";
			}
			else if(format == "upper-roman")
			{
				return "ROMAN";
			}
			else if(format == "lower-alpha")
			{
				return "alphabetic";
			}
			else if(format == "upper-alpha")
			{
				return "ALPHABETIC";
			}
			else if(format == "text")
			{
				LogEntry le = new LogEntry();
				le.ErrorID = 40022;
				le.Subsystem = mSubsystemUIString;
				le.Message = 
					StringResources.Get(65,
						"The \"text\" page number format is not supported in Word or Frame outputs. \"Arabic\" will be used instead.");
				LogWarning(le);
				return "Arabic";
			}
			// Null and unknown formats fall back to Arabic without a warning. Only "text" produces
			// a warning.
			return "Arabic";
		}

		///-------------------------------------------------------------------------
		/// <summary>Convert a CSS length to a string representing the length in twips</summary>
		/// <remarks>Word uses twips (1,440 twips == 1 inch), Catapult uses points (72 point == 1 inch).</remarks>
		/// <param name="length">The CSS length to convert. Expected in points.</param>
		protected string ConvertLengthToTwips(string length)
		{
			if(length == null) return null;
			// Catapult lengths are converted to points first, and 1 point is 20 twips. For
			// example, "0.75in" is 54pt, which gives "1080". Rounding is away from zero, so
			// 10.025pt becomes 200.5 twips and then "201". A null length stays null so that later
			// steps can tell "not set" apart from zero.
			return Convert.ToInt32(Math.Round(new Value(length).GetPointValue(100) * 20.0,
				MidpointRounding.AwayFromZero)).ToString();
		}

		///-------------------------------------------------------------------------
		protected override void ProcessTocEntry(XmlNode node, CatapultTopicFile topic)
		{
			// The end of the TOC closes the last chapter; chapter and section notes end with theirs.
			string breakType = node == null ? "chapter" : XmlNodeWrapper.GetAttributeString(node, "BreakType", null, true, null, true);
			if(breakType == "chapter" || breakType == "pageLayout")
				GenerateEndOfNotesBlock(mEndOfSectionNotes, ref mNextEndOfSectionNote);
			if(breakType == "chapter")
				GenerateEndOfNotesBlock(mEndOfChapterNotes, ref mNextEndOfChapterNote);
			if(node == null)
			{
				CloseChapter();
				return;
			}
			if(breakType == "chapter")
			{
				if(mMultiDocOutput) CloseChapter(); else StartNewSection();
				mLastTocTitle = XmlNodeWrapper.GetAttributeString(node, "Title", null, true, null, true);
				mChapterName = XmlNodeWrapper.GetAttributeString(node, "ChapterName", null, true, null, true);
				mChapterBreak = true;
				ProcessChapterBreak(node);
			}
			else if(breakType == "pageLayout")
			{
				StartNewSection();
				ProcessPageLayoutBreak(node);
			}
			if(topic != null) GenerateToc(topic, node);
		}

		///-------------------------------------------------------------------------
		protected void ProcessChapterBreak(XmlNode node)
		{
			string tocStartPageNum = XmlNodeWrapper.GetAttributeString(node, "PageNumberReset",
				null, true, null, true);
			// The start number is kept only when it is numeric. A non-numeric reset value is
			// warned about and leaves any earlier mTocStartNumber in place. When the value is not
			// "reset", the start number is cleared so that numbering continues.
			if(tocStartPageNum == "reset")
			{
				tocStartPageNum = XmlNodeWrapper.GetAttributeString(node, "PageNumber",
					null, true, null, true);
				if(new Value(tocStartPageNum).IsNumber)
				{
					mTocStartNumber = tocStartPageNum;
				}
				else
				{
					string chapTitle = XmlNodeWrapper.GetAttributeString(node, "Title", null, true, null, true);
					LogEntry le = new LogEntry();
					le.ErrorID = 40012;
					le.Subsystem = mSubsystemUIString;
					le.Message = string.Format(
						StringResources.Get(66,
							"TOC entry \"{0}\" has a non-numeric value \"{1}\" for the \"Reset to:\" field. This is not supported in Word or Frame outputs and will not be used."),
						chapTitle, tocStartPageNum);
					LogWarning(le);
				}
			}
			else
			{
				mTocStartNumber = null;
			}

			mTocPageNumberFormat = ConvertNumberFormat(XmlNodeWrapper.GetAttributeString(node,
				"PageNumberFormat", null, true, null, true));

			mPendingPageType = XmlNodeWrapper.GetAttributeString(node, "PageType", null, true, null, true);

			string masterPageLayout = XmlNodeWrapper.GetAttributeString(node, "PageLayout", null, true, null, true);
			if(masterPageLayout == null)
			{
				masterPageLayout = Target.LookupAttribute("MasterPageLayout");
				// This branch applies only on a chapter break when a layout was active. It clears
				// the layout and returns, so master pages are not applied.
				if(masterPageLayout == null && mPendingPageLayout != null && mChapterBreak)
				{
					// A master page layout was active, but no new one was specifed
					// and this is the first page in the chapter from the break.
					ProcessPageLayout(null, null);
					return;
				}
			}
			// A page layout takes priority over a master page. Master pages are used only when no
			// layout applies and they are enabled.
			if(masterPageLayout != null && mChapterBreak)
			{
				ProcessPageLayout(Project.ResolveLocalLink(masterPageLayout), mPendingPageType);
			}
			else if(mDisableMasterPages == false)
			{
				string masterPage = XmlNodeWrapper.GetAttributeString(node, "MasterPage",
					null, true, null, true);
				if(masterPage == null)
				{
					masterPage = Target.LookupAttribute("MasterPage");
					if(masterPage == null)
					{
						ProcessMasterPage(null);
						return;
					}
				}
				ProcessMasterPage(Project.ResolveLocalLink(masterPage));
			}
		}

		///-------------------------------------------------------------------------
		protected void ProcessPageLayoutBreak(XmlNode node)
		{
			mPendingPageType = XmlNodeWrapper.GetAttributeString(node, "PageType", null, true, null, true);

			string masterPageLayout = XmlNodeWrapper.GetAttributeString(node, "PageLayout", null, true, null, true);
			if(masterPageLayout == null)
			{
				masterPageLayout = Target.LookupAttribute("MasterPageLayout");
				if(masterPageLayout == null && mPendingPageLayout != null)
				{
					// A master page layout was active, but no new one was specifed
					// and this is the first page in the chapter from the break.
					ProcessPageLayout(null, null);
				}
			}
			if(masterPageLayout != null)
			{
				ProcessPageLayout(Project.ResolveLocalLink(masterPageLayout), mPendingPageType);
			}

			if(masterPageLayout == null && mDisableMasterPages == false)
			{
				string masterPage = XmlNodeWrapper.GetAttributeString(node, "MasterPage",
					null, true, null, true);
				if(masterPage == null)
				{
					masterPage = Target.LookupAttribute("MasterPage");
					if(masterPage == null)
					{
						ProcessMasterPage(null);
						return;
					}
				}
				ProcessMasterPage(Project.ResolveLocalLink(masterPage));
			}
		}
		///-------------------------------------------------------------------------
		protected void ProcessTocPageNumbering()
		{
			// The stored format and start number from the TOC are applied once and then cleared,
			// so the next section does not reset numbering again. The format is also kept for the
			// PageNumber and PageCount fields.
			if(mTocPageNumberFormat != null || mTocStartNumber != null)
			{
				ProcessPageNumbering(mTocPageNumberFormat, mTocStartNumber);
				mPageNumberFormat = mTocPageNumberFormat;
				mTocStartNumber = null;
				mTocPageNumberFormat = null;
			}
		}

		///-------------------------------------------------------------------------
		protected void StartNewSection()
		{
			if (mCurrentChapter == null) return;
			mCurrentChapter.AddTerminatingParagraph(mSectionProperties);

			// The section that is ending gets a terminating paragraph after its sectPr, so that
			// the section's headers and footers survive when the section is moved in Word.
			XmlNode oldSection = mCurrentChapter.AcquireSection();
			XmlNode sectPrNode = mCurrentChapter.LookupChild(oldSection, "w:sectPr");

			if (sectPrNode != null)
			{
				mCurrentChapter.AddTerminatingParagraph(sectPrNode);
			}

			// Ensure there is an extra paragraph at the end of the section.
			// When moving a section in Word with an empty section we may lose the section
			// header/footer if the last sectPr directly follows a section break.
			XmlNode newSection = mCurrentChapter.AddSection();
			mSectionProperties = mCurrentChapter.CreateSectionProperties(GetComputedLanguage());
			newSection.AppendChild(mSectionProperties);
		}

		///-------------------------------------------------------------------------
		/// <summary>Get rid of all the page numbering settings</summary>
		/// <remarks>
		/// This is used when we need to create a new section, but not reset the page numbering.
		///
		/// This is done by taking a clone of the first section properties from the body and then
		/// removing the pgNumType, which is needed when a chapter page numbering setting is used.
		/// </remarks>
		protected void ResetSectionProperties()
		{
			if(mCurrentChapter == null) return;
			
			// Section property is outside the body, so that is what must be cloned.
			XmlNode body = mCurrentChapter.AcquireBody();
			// The first sectPr in the body is used as the template, so the chapter's page size and
			// margins carry over to the new section.
			XmlNode firstSectPr = XmlNodeWrapper.LookupDecendant(body, "w:sectPr");
			XmlNode newSectionProperties = firstSectPr.CloneNode(true);

			// Remove the page numbering from the new section properties so
			// page numbering will continue.
			XmlNode pgNumType = XmlNodeWrapper.LookupChild(newSectionProperties, "w:pgNumType");
			// Removing pgNumType stops the cloned section from restarting the page count.
			if(pgNumType != null) pgNumType.ParentNode.RemoveChild(pgNumType);

			// Ensure the headers and footers are empty.
			mSectionProperties.ParentNode.ReplaceChild(newSectionProperties, mSectionProperties);
			mSectionProperties = newSectionProperties;
			mCurrentChapter.ResetHeadersAndFooters(mSectionProperties);
		}

		///-------------------------------------------------------------------------
		private void AddVariableTextRun(string inner, SpanBox box, XmlNode changeNode)
		{
			XmlNode runNode = mCurrentChapter.AddRun(mCurrentParagraph, inner, box.CachedStyle, null);
			InsertAnnotationTag(changeNode, mCurrentParagraph, runNode);
			if (mWordCharacterStyleStack.Count > 0)
			{
				mCurrentChapter.SetRunStyleName(runNode, mWordCharacterStyleStack.Peek());
			}
		}

		///-------------------------------------------------------------------------
		protected void ProcessVariable(SpanBox box, XmlNode changeNode)
		{
			AssureChapter(box);
			AssureParagraph(box, null);
			bool isTracked = false;
			string name = XmlNodeWrapper.GetAttributeString(box.SourceElement, "name", null, true, null, true);
			string inner = null;
			// This is the value computed in advance. Running H/F, Title and other variables may
			// replace it with a value looked up at this point.
			if (box.GeneratedAfterContent != null)
			{
				// This is the pre-compiled variable created by VariableFormatter's
				// FormatVariable method.
				inner = box.GeneratedAfterContent.InnerText;
			}

			XmlNode currentNode = mCurrentParagraph;
			// In native tracked-change mode the field is placed inside the aml:content of the
			// change annotation instead of directly in the paragraph.
			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null)
			{
				// Insert or Delete on the topic level
				XmlNode childchange = mCurrentChapter.AppendAnnotationTag(changeNode, mCurrentParagraph,
					InsertDeleteCheck(changeNode, ref isTracked));
				// embedded in childchange node, so we won't worry about isTracked elements
				currentNode = mCurrentChapter.AddElement(childchange, "aml:content");
			}
			
			if (name != null)
			{
				string group;
				string variableName;
				VariableFormatter.SplitLongVariable(name, out group, out variableName);

				if (variableName.StartsWith("Running H/F"))
				{
					if (string.IsNullOrEmpty(inner))
					{
						VariableDefinition definition = LookupVariable(name);
						if (definition != null)
						{
							definition.OutputFile = box.Layout.BoxDocument.SourceUrl;
							definition.VariableNode = box.SourceElement;
							inner = definition.FormattedValue;
						}
					}

					// Only values of the form "<$paratext[style]$>" can be turned into a STYLEREF
					// field. Anything else is skipped with a warning.
					if (inner == null || !inner.StartsWith("<$paratext["))
					{
						IUrl file = box.Layout.BoxDocument.SourceUrl;
						LogEntry le = new LogEntry();
						le.ErrorID = 110002;
						le.Subsystem =
							StringResources.Get(45,
								"MsWord Output: Variable Compiler");
						le.Message = string.Format(
							StringResources.Get(46,
								"Running Header/Footer variable {0}.{1} contains a bad value. It will be skipped."),
							group,
							variableName);
						le.File = file.ToFileSystemPath();

						LogWarning(le);
						return;
					}
					StringBuilder resultEntry = new StringBuilder();
					resultEntry.Append(" STYLEREF ");
					int indexOfVal = inner.IndexOf("[");
					string styleName = inner.Substring(indexOfVal + 1);
					// This drops the last three characters of the text after the first "[", and
					// those are expected to be the closing "]" and "$>". For example,
					// "<$paratext[h1]$>" gives "h1". A value shorter than that would make
					// Substring throw, so the StartsWith check above must stay in front of this.
					styleName = styleName.Substring(0, (styleName.Length - 3));
					resultEntry.Append(styleName);
					resultEntry.Append(" \\* MERGEFORMAT ");
					mCurrentChapter.AddSimpleField(currentNode, resultEntry.ToString(), null);
					return;
				}

				if (group == "Heading")
				{
					if (variableName == "AnyLevel")
					{
						LogEntry le = new LogEntry();
						le.ErrorID = 40010;
						le.Subsystem = mSubsystemUIString;
						le.File = box.Layout.BoxDocument.SourceUrl.ToFileSystemPath();
						le.Message = StringResources.Get(47,
							"Heading.AnyLevel is not a supported variable in Word outputs. Levels 1 through 6 should be used instead.");
						LogWarning(le);
						return;
					}

					if (variableName == "FirstGlossaryPageHeading" ||
						variableName == "LastGlossaryPageHeading" ||
						variableName == "FirstIndexHeading" ||
						variableName == "LastIndexHeading" ||
						variableName == "FirstIndexTerm" ||
						variableName == "LastIndexTerm" ||
						variableName == "FirstGlossaryPageTerm" ||
						variableName == "LastGlossaryPageTerm")
					{
						// This warning is given only once per variable name, even though the
						// variable is dropped every time it appears.
						if (mVariablesAlerted.Contains(variableName) == false)
						{
							LogEntry le = new LogEntry();
							le.ErrorID = 40009;
							le.Subsystem = mSubsystemUIString;
							le.File = box.Layout.BoxDocument.SourceUrl.ToFileSystemPath();
							le.Message = string.Format(
								StringResources.Get(62,
									"Heading.{0} is not supported in Word outputs and will be removed from the output."), variableName);
							LogWarning(le);
							mVariablesAlerted.Add(variableName);
						}
						return;
					}

					StringBuilder resultEntry = new StringBuilder();
					resultEntry.Append(" STYLEREF ");
					// This assumes variableName has the form "LevelN". For example, "Level3" gives
					// "3" and the field code " STYLEREF h3 \* MERGEFORMAT ". Heading names shorter
					// than five characters that are not filtered out above would make Substring
					// throw.
					string levelVal = variableName.Substring(5); // 5 is "Level".Length.
					resultEntry.Append("h" + levelVal);
					resultEntry.Append(" \\* MERGEFORMAT ");
					mCurrentChapter.AddSimpleField(currentNode, resultEntry.ToString(), null);
					return;
					
				}

				if (group == "System")
				{
					if (variableName == "PageNumber") // The only legal value here I believe.
					{
						// When no number format has been set yet, Arabic is used so that the field
						// switch is never empty.
						string fmt = mPageNumberFormat;
						if (fmt == null) fmt = "Arabic";
						string charStyleName = mCurrentChapter.AcquireCharacterStyle(box.CachedStyle);
						mCurrentChapter.AddBeginFieldChar(currentNode, charStyleName);
						mCurrentChapter.AddPageNumberFieldCode(currentNode, fmt, charStyleName, isTracked);
						mCurrentChapter.AddEndFieldChar(currentNode, charStyleName);
						return;
					}

					if (variableName == "PageCount") // The only legal value here I believe.
					{
						string fmt = mPageNumberFormat;
						if (fmt == null) fmt = "Arabic";
						mCurrentChapter.AddBeginFieldChar(currentNode);
						mCurrentChapter.AddPageCountFieldCode(currentNode, fmt, isTracked, box.CachedStyle);
						mCurrentChapter.AddEndFieldChar(currentNode);
						return;
					}

					if (variableName == "LongDate")
					{
						// The field takes its date pattern from the current culture of the machine
						// doing the build, not from the document's language.
						string dateFormat = DateTimeFormatInfo.CurrentInfo.LongDatePattern.ToString();
						mCurrentChapter.AddBeginFieldChar(currentNode);
						mCurrentChapter.AddDateFieldCode(currentNode, dateFormat, isTracked, box.CachedStyle);
						mCurrentChapter.AddEndFieldChar(currentNode);
						return;
					}

					if (variableName == "ShortDate")
					{
						string dateFormat = DateTimeFormatInfo.CurrentInfo.ShortDatePattern.ToString();
						mCurrentChapter.AddBeginFieldChar(currentNode);
						mCurrentChapter.AddDateFieldCode(currentNode, dateFormat, isTracked, box.CachedStyle);
						mCurrentChapter.AddEndFieldChar(currentNode);
						return;
					}

					if (variableName == "LongTime")
					{
						mCurrentChapter.AddBeginFieldChar(currentNode);
						mCurrentChapter.AddTimeFieldCode(currentNode, "h:mm:ss am/pm", isTracked, box.CachedStyle);
						mCurrentChapter.AddEndFieldChar(currentNode);
						return;
					}

					if (variableName == "ShortTime")
					{
						mCurrentChapter.AddBeginFieldChar(currentNode);
						mCurrentChapter.AddTimeFieldCode(currentNode, "h:mm am/pm", isTracked, box.CachedStyle);
						mCurrentChapter.AddEndFieldChar(currentNode);
						return;
					}

					if (variableName == "Title")
					{
						// Header and footer text cannot depend on a topic, so the project variable
						// definition is used there when one exists.
						if (mProcessingHeaderFooter)
						{
							VariableDefinition definition = LookupVariable(name);
							if (definition != null)
							{
								definition.OutputFile = box.Layout.BoxDocument.SourceUrl;
								definition.VariableNode = box.SourceElement;
								inner = definition.FormattedValue;
								AddVariableTextRun(inner, box, changeNode);
								return;
							}
						}

						// If the source file is a topic, we can use its <title> as the variable value.
						// Otherwise we have to ignore the variable.
						CatapultTopicFile topic = CurrentSourceFile as CatapultTopicFile;
						// A Title that is not in a header or footer, or not in a topic, produces
						// no output.
						if (topic != null)
						{
							string topicInner = GetTopicTitle(topic);
							topicInner = ProcessVariableText(topicInner, Target, mCurrentSourceFileStack.Peek().SourceUrl, null);
							AddVariableTextRun(topicInner, box, changeNode);
						}
						return;
					}
				}
				else
				{
					// Variables in other groups are resolved at this point only inside headers and
					// footers. Elsewhere the precomputed text is used.
					if (mProcessingHeaderFooter)
					{
						VariableDefinition definition = LookupVariable(name);
						if (definition != null)
						{
							definition.OutputFile = box.Layout.BoxDocument.SourceUrl;
							definition.VariableNode = box.SourceElement;
							inner = definition.FormattedValue;
							AddVariableTextRun(inner, box, changeNode);
							return;
						}
					}
				}
			}

			if (box.GeneratedAfterContent != null)
			{
				AddVariableTextRun(inner, box, changeNode);
			}
		}

		///-------------------------------------------------------------------------
		protected void ProcessFooterProxy(IBox box)
		{
			// The header or footer section is pushed as the current block so that child content
			// goes into it. The flag must be cleared before the stack is popped, because variable
			// handling depends on it.
			mBlockStack.Push(mCurrentSection);
			mProcessingHeaderFooter = true;
			ProcessTopicLayoutChildren(box, null);
			mProcessingHeaderFooter = false;
			CloseParagraph();
			mBlockStack.Pop();
		}

		///-------------------------------------------------------------------------
		protected void ProcessHeaderProxy(IBox box)
		{
			mBlockStack.Push(mCurrentSection);
			mProcessingHeaderFooter = true;
			ProcessTopicLayoutChildren(box, null);
			mProcessingHeaderFooter = false;
			CloseParagraph();
			mBlockStack.Pop();
		}
	}
}
