namespace TELTATRO.CatapultCompilerMsWordKit
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Globalization;
	using System.Xml.XPath;
	using TELTATRO.AppKit;
	using TELTATRO.CatapultCompilerKit;
	using TELTATRO.CatapultProjectKit;
	using TELTATRO.CommonInterfacesKit;
	using TELTATRO.CoreKit;
	using TELTATRO.CssKit;
	using TELTATRO.MsWordKit;
	using TELTATRO.XmlKit;
	using TELTATRO.XmlPageKit;
	using TELTATRO.XmlTextApi;
	using TELTATRO.XmlTextKit;
	using System.Xml;

	public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
	{
		/// <summary>
		/// Processes the master page and sets it up as the current page layout
		/// and creates the WordProcessingML document, which will receive all
		/// of the formatted output of this layout.
		/// </summary>
		/// <param name="masterPage">
		/// The master page.
		/// </param>
		protected void ProcessMasterPage(IUrl masterPage)
		{
			if (masterPage != null)
			{
				if (!masterPage.DoesFileExist())
				{
					LogEntry logEntry = new LogEntry();
					logEntry.ErrorID = 40015;
					logEntry.Subsystem = mSubsystemUIString;
					logEntry.Message = StringResources.Get(94, "Template page file does not exist.");
					logEntry.File = masterPage.ToFileSystemPath();
					LogWarning(logEntry);
					return;
				}

				// Exclude master pages (not used)
				if (!IncludeInBuild(masterPage))
				{
					string message = string.Format(
						StringResources.Get(3, "Excluded from output:{0}."),
						IsCloudBuild ? masterPage.ToRelative(Project.BaseUrl).ToString() : masterPage.ToString());
					LogLine(message);
					return;
				}
			}

			// Wait with master page processing until we have a document.
			if (mCurrentChapter == null)
			{
				if (masterPage != null)
					mPendingMasterPage = masterPage;
				return;
			}

			if (masterPage == null)
			{
				ResetSectionProperties();
				mPendingMasterPage = null;
				return;
			}

			XmlDocument masterDocument = new XmlDocument();
			masterDocument.Load(masterPage.ToFileSystemPath());

			CatapultTopicFile file = new CatapultTopicFile(Project);
			file.Document = masterDocument;

			// Update change tracking markup
			Dictionary<string, XmlNode> changeDataSave = ChangeData;
			ChangeData = GetChangeData(file);

			using (BoxDocumentCompiler compiler = new BoxDocumentCompiler(Project))
			{
				compiler.TableStylesToRTL = this.mTableStylesToRTL;
				compiler.LayoutSettings.DoQuickCompilerLayout = false;
				compiler.LayoutSettings.UseFixedDpiFonts = true;
				compiler.LayoutSettings.Medium = Medium;
				compiler.DocumentFormatter = DocumentFormatter;
				compiler.StylesheetOverride = mMasterStylesheet;
				compiler.DefaultLanguage = GetComputedLanguage();
				compiler.LanguageSkinProvider = this;
				StylesheetsCache.ExecContext = ExecContext;
				compiler.StylesheetsCache = StylesheetsCache;
				compiler.SnippetCache = SnippetCache;
				compiler.ProcessVariables = false;
				compiler.ConditionTagProvider = Project;
				compiler.Layout(masterDocument);
				compiler.UpdateDocument(ConditionApplyer, true);

				// Process body content
				XmlNode bodyProxy = XmlNodeWrapper.LookupDecendant(masterDocument.DocumentElement, "TorbeTra:bodyProxy");
				if (bodyProxy != null)
				{
					IBox bodyParentBox = compiler.BoxLayout.LookupBox(bodyProxy);
					ProcessBodyProxy(bodyParentBox);
				}

				// Process header and footer content
				foreach (IBox lbox in compiler.BoxLayout.Boxes)
				{
					if (lbox.UsedDisplayType == CssDisplayType.Header)
					{
						if (lbox.ChildBoxesCount == 0) continue;

						CloseParagraph();
						IInheritedStyle style = lbox.CachedStyle;
						SetPropertiesForHeaderFooterBox(style);
						mCurrentSection = mCurrentChapter.AddHeader(mSectionProperties, GetFeaderType(style));
						ProcessHeaderProxy(lbox);
						mCurrentSection = null;
					}
					else if (lbox.UsedDisplayType == CssDisplayType.Footer)
					{
						if (lbox.ChildBoxesCount == 0) continue;

						CloseParagraph();
						IInheritedStyle style = lbox.CachedStyle;
						SetPropertiesForHeaderFooterBox(style);
						mCurrentSection = mCurrentChapter.AddFooter(mSectionProperties, GetFeaderType(style));
						ProcessFooterProxy(lbox);
						mCurrentSection = null;
					}
				}
			}

			ChangeData = changeDataSave;

			mPendingMasterPage = masterPage;
		}

		protected override Dictionary<string, XmlNode> GetChangeData(CatapultTopicFile file)
		{
			return base.GetChangeData(file);
		}

		protected string GetFeaderType(IInheritedStyle style)
		{
			string type = style.Style.LookupString("mc-feader-type");
			if (type == "all" || string.IsNullOrEmpty(type)) type = "odd";
			return type;
		}

		protected void SetPropertiesForHeaderFooterBox(IInheritedStyle style)
		{
			if (style != null)
			{
				string property = style.Style.LookupString("mc-feader-type");
				if (property == "even" || property == "odd")
				{
					mCurrentChapter.SetBothHeadersProperty();
				}
				else if (property == "first")
				{
					mCurrentChapter.SetTitlePageProperty(mSectionProperties);
				}
			}
		}

		protected void GenerateEndOfNotesBlock(List<XmlNode> noteList, ref int nextNote)
		{
			nextNote = 1;
			// Only generate block if there were any notes.
			if (noteList.Count > 0)
			{
				CssInheritedStyle style = GetInheritedStyle(mCurrentRootBox, "TorbeTra:footnotesBlock", null, CssSkipLocalStyle.UserStyleAndAttributes);
				mCurrentChapter.AppendParagraph(null, style);
				CloseParagraph();
				foreach (XmlNode node in noteList)
				{
					mCurrentChapter.AppendParagraphToEnd(node);
				}
				noteList.Clear();
			}
		}

		protected void GetFootnoteStyles(IBox box, ref string footnoteStyle, ref string commentStyle)
		{
			string commentCharStyle = box.CachedStyle.Style.LookupString("mc-footnote-comment-style");
			if (!string.IsNullOrEmpty(commentCharStyle))
			{
				CssInheritedStyle spanStyle = GetInheritedStyle(box, "span", commentCharStyle, CssSkipLocalStyle.UserStyleAndAttributes);
				commentStyle = mCurrentChapter.AcquireCharacterStyle(spanStyle);
			}

			string footnoteCharStyle = box.CachedStyle.Style.LookupString("mc-footnote-style");
			if (!string.IsNullOrEmpty(footnoteCharStyle))
			{
				CssInheritedStyle spanStyle = GetInheritedStyle(box, "span", footnoteCharStyle, CssSkipLocalStyle.UserStyleAndAttributes);
				footnoteStyle = mCurrentChapter.AcquireCharacterStyle(spanStyle);
			}
		}

		/// <summary>
		/// Process end-of-note notes. Get the number for the footnote, generate the block to be inserted at
		/// the end.
		/// </summary>
		/// <param name="box"></param>
		protected void ProcessEndOfNote(IBox box, List<XmlNode> notesList, int currentNote, XmlNode changeNode)
		{
			// Determine Character formatting.
			AssureParagraph(box, null);

			// Block for the note:

			string commentCharStyle = box.CachedStyle.Style.LookupString("mc-footnote-comment-style");
			string footnoteCharStyle = box.CachedStyle.Style.LookupString("mc-footnote-style");

			Box mcBox = box as Box;

			// Footnote identifier.
			XmlNode prefixSource = mcBox.GenerateFootnotePrefixXmlFor(box.SourceElement, currentNote, true);

			//TorbeTra:NumberSymbol is replaced by just word "span" as it produces these tags simply w/o any introduced attributes and in Word it will produce 
			//just number symbol after "p" also is not valid in inline context
			prefixSource = XmlNodeWrapper.ReplaceName(prefixSource, "span");

			//apply comment marker stylesheet's class to number generated element
			if (commentCharStyle != null)
			{
				XmlNodeWrapper.SetAttribute(prefixSource, "class", commentCharStyle);
			}

			// pack generated start-of-context footnote together with stylesheets-defined bypass of notes and get a UI layout box from that 
			string footnoteValue = box.CachedStyle.Style.LookupFullyInheritedString("mc-footnote-position");
			var blockName = "TorbeTra:footnoteBlock";
			if (footnoteValue == "endnote")
			{
				blockName = "TorbeTra:endnoteBlock";
			}
			XmlNode blockNode = XmlDocumentWrapper.CreateElement(box.SourceElement.OwnerDocument, blockName);

			// Store input markup innerXml inside a bypass block so that this inner block will have it's original style as defined in the stylesheet. 
			CssInheritedStyle blockStyle = GetInheritedStyle(box, blockName,
				null, CssSkipLocalStyle.UserStyleAndAttributes);
			XmlNode para = mCurrentChapter.AppendParagraph(null, blockStyle);

			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null)
			{
				string changeID = XmlNodeWrapper.GetAttributeString(changeNode, "TorbeTra:id", "");
				XmlNodeWrapper.SetAttributeString(blockNode, "TorbeTra:changes", changeID, true, null);
			}

			// Create layout box vor end-of-note text marrkup and UI.
			XmlNode noteContentSource = box.SourceElement.CloneNode(true);
			ConditionApplyer.ApplyConditions(noteContentSource);

			blockNode.InnerXml = prefixSource.OuterXml + noteContentSource.InnerXml;
			BoxLayout blockLayout = null;
			IBox endOfNoteBlock = ConvertXmlToIBox(blockNode.OuterXml, false, ref blockLayout);

			mCurrentParagraph = para;
			// put all new block notation to the stack to know where we are currently
			mBlockStack.Push(para);
			mProcessingFootnote = true;

			ProcessTopicLayoutChildren(endOfNoteBlock, null);
			mProcessingFootnote = false;

			blockLayout.Dispose();
			blockLayout = null;

			if (para == mBlockStack.Peek())
			{
				// nothing was added. Pop up current block notation from stack
				mBlockStack.Pop();
			}
			if (mBlockStack.Count > 0)
			{
				mCurrentParagraph = mBlockStack.Peek();
			}

			// If the note contained block elements, move those elements to the
			// paragraph list to be appended at the end of the chapter.
			XmlNodeList children = XmlNodeWrapper.LookupChildren(blockNode, "p");
			if (children.Count > 0)
			{
				var end = para;
				for (int i = children.Count; i > 0; i--)
				{
					if (end.LocalName == "sectPr")
					{
						break;
					}
					XmlNode nextSibling = end.NextSibling;
					end.ParentNode.RemoveChild(end);
					notesList.Add(end);
					end = nextSibling;
				}
			}
			else
			{
				para.ParentNode.RemoveChild(para);
				notesList.Add(para);
			}

			// Footnote character
			prefixSource = mcBox.GenerateFootnotePrefixXmlFor(box.SourceElement, currentNote, false);

			//TorbeTra:NumberSymbol is replaced by just word "span" as it produces these tags simply w/o any introduced attributes and in Word it will produce 
			//just number symbol after "p" also is not valid in inline context
			prefixSource = XmlNodeWrapper.ReplaceName(prefixSource, "span");

			//apply footnote marker stylesheet's class
			if (footnoteCharStyle != null)
			{
				XmlNodeWrapper.SetAttribute(prefixSource, "class", footnoteCharStyle);
			}

			blockNode = XmlDocumentWrapper.CreateElement(box.SourceElement.OwnerDocument, "p");
			blockNode.InnerXml = prefixSource.OuterXml;
			blockLayout = null;
			endOfNoteBlock = ConvertXmlToIBox(blockNode.InnerXml, true, ref blockLayout);

			mInSpan++;
			ProcessTopicLayoutChildren(endOfNoteBlock, null);
			mInSpan--;

			blockLayout.Dispose();
			blockLayout = null;
		}

		// Process page footnotes notes
		protected void ProcessEndOfPageNote(IBox box)
		{
			bool isDelete = false;
			XmlNode insertMarkupNode = RetrieveChangeNode(box.SourceElement);

			mCurrentChapter.BoxDirection = BidiHelpers.HasRTL(box.SourceNode.InnerText) ? CssDirection.Rtl : CssDirection.Ltr;

			mCurrentChapter.SetupFootnotes(box.CachedStyle);

			string footnoteStyle = null;
			string commentStyle = null;
			GetFootnoteStyles(box, ref footnoteStyle, ref commentStyle);

			// add element to aml:content
			if (insertMarkupNode != null)
			{
				mCurrentParagraph = mCurrentChapter.AppendAnnotationTag(insertMarkupNode, mCurrentParagraph, InsertDeleteCheck(insertMarkupNode, ref isDelete));
				mCurrentParagraph = mCurrentChapter.AddElement(mCurrentParagraph, "aml:content");
			}

			XmlNode footnoteRun = mCurrentChapter.AddFootnoteRun(mCurrentParagraph, footnoteStyle, commentStyle);
			XmlNode footnoteParagraph = footnoteRun.ParentNode;

			//  then add paragraph to that block node
			mBlockStack.Push(footnoteRun.ParentNode);
			mBlockStack.Push(footnoteRun);
			mCurrentParagraph = footnoteRun;

			XmlNode blockNode = XmlDocumentWrapper.CreateElement(box.SourceElement.OwnerDocument, "TorbeTra:footnoteBlock");
			XmlNode noteContentSource = box.SourceElement.CloneNode(true);

			ConditionApplyer.ApplyConditions(noteContentSource);
			if (noteContentSource.FirstChild != null && noteContentSource.FirstChild.Name == "p")
			{
				XmlNodeWrapper.ReplaceName(noteContentSource.FirstChild, "span");
			}
			blockNode.InnerXml = noteContentSource.InnerXml;
			BoxLayout blockLayout = null;
			IBox endOfNoteBlock = ConvertXmlToIBox(blockNode.OuterXml, false, ref blockLayout);

			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && insertMarkupNode != null)
			{
				string changeID = XmlNodeWrapper.GetAttributeString(insertMarkupNode, "TorbeTra:id", "");
				if (string.IsNullOrEmpty(changeID))
					changeID = XmlNodeWrapper.GetAttributeString(insertMarkupNode, "TorbeTra:changes", "");
				XmlNodeWrapper.SetAttributeString(endOfNoteBlock.SourceElement, "TorbeTra:changes", changeID, true, null);
			}

			ProcessTopicLayoutChildren(endOfNoteBlock, null);
			blockLayout.Dispose();
			blockLayout = null;

			//clean up the stack
			while (mBlockStack.Contains(footnoteParagraph))
				mBlockStack.Pop();

			if (mBlockStack.Count > 0)
			{
				mCurrentParagraph = mBlockStack.Peek();
			}
		}

		protected void ProcessFootnote(IBox box, XmlNode changeNode)
		{
			// regulate chapter, i.e., current document. necessary for footnotes/endnotes. but ok for all cases anyway as chapter is also chapter representation for 'workspace' in PDF
			AssureChapter(box);
			// regulate paragraph, should be there, no matter which type of footnote we have then.
			AssureParagraph(box, null);

			if (mProcessingHeaderFooter)
			{
				LogEntry logEntry = new LogEntry();
				logEntry.ErrorID = 110007;
				logEntry.Subsystem = StringResources.Get(27, "Header/Footer Compiler");
				logEntry.Message = StringResources.Get(48, "Footnotes/Endnotes are not supported in Headers or Footers.");
				LogWarning(logEntry);
				return;
			}

			mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;

			// ok, which type of note do we have here?
			string footnote_position = box.CachedStyle.Style.LookupFullyInheritedString("mc-footnote-position");
			if (footnote_position == "endnote") // reffered to book
			{
				ProcessEndOfNote(box, mEndOfBookNotes, this.mNextEndOfBookNote++, changeNode);
			}
			else if (footnote_position == "page") // reffered to sheet
			{
				// this is done complley different way, because of the page chapters inside of the word file.
				ProcessEndOfPageNote(box);
			}
			else if (footnote_position == "topic") // reffered to current topic only
			{
				ProcessEndOfNote(box, mEndOfTopicNotes, this.mNextEndOfTopicNote++, changeNode);
			}
			else if (footnote_position == "chapter") // a footnote at the end of a chapter; an endnote
			{
				ProcessEndOfNote(box, mEndOfChapterNotes, this.mNextEndOfChapterNote++, changeNode);
			}
			else if (footnote_position == "section") // topics join the section into body. second chapter-level unit for Word.
			{
				ProcessEndOfNote(box, mEndOfSectionNotes, this.mNextEndOfSectionNote++, changeNode);
			}
		}

		protected void ProcessImage(IBox box, XmlNode changeNode)
		{
			AssureChapter(box);
			AssureParagraph(box, null);

			#region image processing

			XmlNode sourceNode = box.SourceElement;

			string src = XmlNodeWrapper.GetAttributeString(sourceNode, "src", null);
			if (String.IsNullOrEmpty(src))
			{
				return;
			}

			string alt = XmlNodeWrapper.GetAttributeString(sourceNode, "alt", String.Empty);
			alt = ProcessVariableText(alt, Target, null, null);

			Url srcUrl = new Url(src, UrlParseOptions.Basic, UriKind.RelativeOrAbsolute);
			if (!srcUrl.HasExtensionIn("jpeg;jpg;png;bmp;gif;tif;tiff;jpe;emf;wmf;svg;ps;eps;pdf"))
			{
				Url topicUrl = new Url(box.SourceElement.OwnerDocument.BaseURI, UrlParseOptions.Basic, UriKind.RelativeOrAbsolute);
				topicUrl.Fragment = String.Empty;

				LogEntry logEntry = new LogEntry();
				logEntry.ErrorID = 40019;
				logEntry.Subsystem = mSubsystemUIString;
				logEntry.Message = string.Format(CultureInfo.CurrentCulture, StringResources.Get(49, "Unsupported file format. This file will be skipped in the output: {0}"), srcUrl.GetFileNameAndExtension());
				logEntry.File = topicUrl.ToFileSystemPath();
				LogWarning(logEntry);
				return;
			}

			if (srcUrl.IsHttp)
			{
				Image image = box.Layout.SharedResourcesManager.GetImage(srcUrl);
				if (image == null)
				{
					Url topicUrl = new Url(box.SourceElement.OwnerDocument.BaseURI, UrlParseOptions.Basic, UriKind.RelativeOrAbsolute);
					topicUrl.Fragment = String.Empty;

					LogEntry logEntry = new LogEntry();
					logEntry.ErrorID = 40018;
					logEntry.Subsystem = mSubsystemUIString;
					logEntry.Message = string.Format(CultureInfo.CurrentCulture, SharedStrings.ExternalImageSkipped, srcUrl.ToFileSystemPath());
					logEntry.File = topicUrl.ToFileSystemPath();
					LogWarning(logEntry);
					return;
				}

				Url resourceUrl = OutputFolder.AddFolder("Resources").AddFile(srcUrl.GetFileNameAndExtension()).ToUrl();
				image.Save(resourceUrl.ToFileSystemPath());

				srcUrl = resourceUrl;
			}

			// Make source url absolute before attempting to resolve.
			srcUrl = srcUrl.ToAbsolute(box.Layout.BoxDocument.SourceUrl.ToFolder());

			// Source file may have been skipped due to Start relationship.
			if (!srcUrl.DoesFileExist()) return;

			// Use actual size for the image.
			Size imageSize = new Size();
			try
			{
				ThreadUtilities.ExecuteActionOnSTAThread(delegate()
				{
					using (CustomImage image = new CustomImage(srcUrl, false))
					{
						imageSize = image.Size;
					}
				});
			}
			catch (Exception)
			{
				LogEntry logEntry = new LogEntry();
				logEntry.ErrorID = 110017;
				logEntry.Subsystem = SharedStrings.Compiler;
				logEntry.File = CurrentSourceFile.SourceUrl.ToFileSystemPath();
				logEntry.Message = string.Format(CultureInfo.CurrentCulture, StringResources.Get(82, "Failed to load image {0}."), srcUrl.ToFileSystemPath());
				LogWarning(logEntry);
			}

			Size dimensions = CalculateDimensions(imageSize, box);

			if (dimensions.Height == 0 || dimensions.Width == 0)
			{
				LogEntry logEntry = new LogEntry();
				logEntry.ErrorID = 10124;
				logEntry.Subsystem = mSubsystemUIString;
				logEntry.Message = string.Format(CultureInfo.CurrentCulture, StringResources.Get(35, "Image {0} has invalid dimensions. Original width and height will be used."), srcUrl.GetFileNameAndExtension());
				logEntry.File = box.Layout.BoxDocument.SourceUrl.ToFileSystemPath();
				LogWarning(logEntry);

				// Use original dimensions
				dimensions = imageSize;
			}

			// No scaling required.
			if (dimensions.Equals(imageSize))
			{
				try
				{
					XmlNode imageRun = mCurrentChapter.AddImage(mCurrentParagraph, CopyLinkedFileToOutput(srcUrl), alt,
						mImageId++, box.CachedStyle, box.CachedStyle.UserWidth, box.CachedStyle.UserHeight);
					InsertAnnotationMarkup(box, changeNode, imageRun);
				}
				catch (Exception e)
				{
					LogEntry logEntry = new LogEntry();
					logEntry.ErrorID = 40021;
					logEntry.Subsystem = mSubsystemUIString;
					logEntry.Message = StringResources.Get(50, "Failed to add image to Word document. Error: ") + e.Message;
					logEntry.File = srcUrl.ToFileSystemPath();
					LogWarning(logEntry);
				}
				return;
			}

			// Determine destination
			IUrl newUrl = GetOutputUrl(srcUrl);

			// Search for image.
			IUrl imageUrl = srcUrl;

			if (newUrl.DoesFileExist())
			{
				imageUrl = newUrl;
			}

			// Generate new name
			string name = string.Format("{0}_{1}x{2}.{3}", newUrl.NameWithoutExtension,
				dimensions.Width, dimensions.Height, newUrl.Extension);
			Url scaledcopyUrl = new Url(newUrl.ToFolder(), name);

			try
			{
				// Resize image if not already done so.
				if (!scaledcopyUrl.DoesFileExist())
				{
					GraphicsHelper.CopyAndResizeImage(imageUrl, scaledcopyUrl, dimensions);
				}

				XmlNode imageRun = mCurrentChapter.AddImage(mCurrentParagraph, scaledcopyUrl, alt, mImageId++, box.CachedStyle);
				InsertAnnotationMarkup(box, changeNode, imageRun);
			}
			catch (Exception e)
			{
				LogEntry logEntry = new LogEntry();
				logEntry.ErrorID = 40021;
				logEntry.Subsystem = mSubsystemUIString;
				logEntry.Message = StringResources.Get(50, "Failed to add image to Word document. Error: ") + e.Message;
				logEntry.File = srcUrl.ToFileSystemPath();
				LogWarning(logEntry);
			}

			// Register new file in files collection.
			Url sizedUrl = new Url(srcUrl);
			sizedUrl.SetFileNameAndExtension(name);
			FilePath sizedFile = mFiles[sizedUrl];
			FilePath newFile = mFiles[scaledcopyUrl];

			sizedFile.OutputFile = newFile;
			sizedFile.OutputLink = newFile;

			#endregion
		}

		private void InsertAnnotationMarkup(IBox box, XmlNode changeNode, XmlNode run)
		{

			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null)
			{
				if (changeNode.Name == "TorbeTra:AttributesChange")
				{
					string attribute = XmlNodeWrapper.GetAttributeString(changeNode, "TorbeTra:attribute", string.Empty);
					if (!string.IsNullOrEmpty(attribute))
					{
						string newValue = XmlNodeWrapper.GetAttributeString(box.SourceElement, attribute, string.Empty);

						if (!string.IsNullOrEmpty(newValue))
						{
							newValue = "New " + attribute + " value: " + newValue + ". ";
						}

						string oldValue = XmlNodeWrapper.GetAttributeString(changeNode, "TorbeTra:value", string.Empty);

						if (!string.IsNullOrEmpty(oldValue))
						{
							newValue = newValue + "Old " + attribute + " value: " + oldValue + ".";
						}

						if (!string.IsNullOrEmpty(newValue))
						{
							XmlNodeWrapper.SetAttributeString(box.SourceElement, "TorbeTra:comment", newValue, true, null);
						}
					}

					AddCommentMarkup(box.SourceElement, mCurrentParagraph, run.InnerText, run);

				}
				else if (changeNode.Name == "TorbeTra:ReplaceChange")
				{
					XmlNodeWrapper.SetAttributeString(changeNode, "TorbeTra:comment", StringResources.Get(88, "Image modified"), true, null);

					AddCommentReference(changeNode, mCurrentParagraph);
				}
				else
				{
					InsertAnnotationTag(changeNode, mCurrentParagraph, run);
				}
			}
		}

		private void InsertAnnotationTag(XmlNode changeNode, XmlNode paragraph, XmlNode run)
		{
			if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null)
			{
				bool isDeleteChange = false;
				XmlNode annotationTag;

				paragraph.RemoveChild(run);

				annotationTag = mCurrentChapter.AppendAnnotationTag(changeNode, paragraph, InsertDeleteCheck(changeNode, ref isDeleteChange));

				//add content tag to the output
				XmlNode annotationContent = mCurrentChapter.AddElement(annotationTag, "aml:content");
				annotationContent.AppendChild(run);

				XmlNode textNode = XmlNodeWrapper.LookupChild(run, "w:t");
				if (isDeleteChange && textNode != null)
				{
					run.RemoveChild(textNode);
					mCurrentChapter.AddDelText(annotationContent, textNode.InnerText);
				}
			}
		}

		private string InsertDeleteCheck(XmlNode changeNode, ref bool deleteChange)
		{
			string insertType = "Word.Insertion";

			if (changeNode.Name == "TorbeTra:RemoveChange")
			{
				deleteChange = true;
				insertType = "Word.Deletion";
			}
			return insertType;
		}





		protected void RemoveTocImages(MsWordDocument doc)
		{

			XmlNode body = doc.AcquireBody();
			XmlNode pStyle = XmlNodeWrapper.LookupDescendantWithAttribute(body, "w:pStyle", "w:val", "TOC1");
			XmlNode paragraph = pStyle.ParentNode.ParentNode;

			while (paragraph != null)
			{
				//check if the paragraph is part of the ToC, stop removing images is not
				//this way we can never remove images from the document as all images are located after ToC
				//image in the document would appear as image-paragraph without any "pStyle", image is the end of that chain
				//TOCstyles serve as check for the ToC part of the document
				pStyle = XmlNodeWrapper.LookupDecendant(paragraph, "w:pStyle");
				if (pStyle == null || !XmlNodeWrapper.GetAttributeString(pStyle, "w:val", null).StartsWith("TOC"))
				{
					break;
				}

				XmlNode[] pictNodes = XmlNodeWrapper.LookupDescendantsWithAttribute(paragraph, "w:pict", null, null);
				foreach (XmlNode imageNode in pictNodes)
				{
					imageNode.ParentNode.RemoveChild(imageNode);
				}
				paragraph = paragraph.NextSibling;
			}
		}

		protected void ProcessAnchor(SpanBox box)
		{
			XmlNode sourceNode = box.SourceElement;
			string name = XmlNodeWrapper.GetAttributeString(sourceNode, "name", null);

			mProcessingBookmark = (!string.IsNullOrEmpty(name));
			AssureChapter(box);

			// Only one block level per box: a link or a bookmark, not both. Check name first. 
			// There are some cases of links that have a name value - see issue #606. 
			AssureParagraph(box, null);

			if (mProcessingBookmark)
			{
				ProcessBookmark(box, name);
				mProcessingBookmark = false;
				return;
			}

			// if href attribute exists, it should appear after name attribute in the xml.
			// this condition will fail only if there is no href or the name attr formed href.

			// Do not process anchors that would cause bookmarks in the hyperlink content
			// written to the toc regions.
			string target = XmlNodeWrapper.GetAttributeString(sourceNode, "target", null);
			if (!string.IsNullOrEmpty(target) && target == "_popup")
			{
				ProcessTopicLayoutChildren(box, null);
				return;
			}

			string href = XmlNodeWrapper.GetAttributeString(sourceNode, "href", null);
			href = ProcessVariableText(href, Target, null, null);
			if (!(string.IsNullOrEmpty(href)))
			{
				ProcessHyperlink(box, href);
			}
			else
			{
				ProcessTopicLayoutChildren(box, null);
			}
		}

		protected void ProcessBookmark(IBox box, string bookmark)
		{
			Url bookmarkUrl = new Url(box.Layout.BoxDocument.SourceUrl.ToFileSystemPath(), UrlParseOptions.Basic, UriKind.RelativeOrAbsolute);
			bookmarkUrl.Fragment = "#" + bookmark;

			string bookmarkID = "_Ref" + bookmarkUrl.GetHashCode().ToString();
			// Create the WPML bookmark for the current paragraph.
			mCurrentChapter.AddBookmark(mCurrentParagraph, bookmarkID);

			// Map the bookmark to the hyperlink
			Url chapter = new Url(mCurrentChapter.SourceUrl);
			chapter.Fragment = bookmarkID;
			chapter.Extension = mOutfile.Extension;
			IUrl result = null;
			if (!mWordDocLinkMap.TryGetValue(bookmarkUrl, out result))
			{
				mWordDocLinkMap.Add(bookmarkUrl, chapter);
			}

			// Continue processing ourself
			ProcessTopicLayoutChildren(box, null);
		}
	}

}
