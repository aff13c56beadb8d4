/*
 * Checks that Microsoft Word and the needed add-ins are present, then builds Word chapter
 * documents from laid-out boxes and fixes up their links afterwards. AssureChapter opens a chapter
 * from a template only when none is open, and it must run before AssureParagraph, which falls back
 * to the chapter's section. Open paragraphs and table cells are tracked on mBlockStack, and
 * CloseParagraph and CloseChapter unwind this state. Closed chapters move to mChapters, which is
 * the only list FindChapter searches. The resolve methods use the anchors and maps recorded while
 * paragraphs were opened (mWordDocLinkMap, mHtml2WordMap, ParagraphMap) and rewrite hyperlinks,
 * PAGEREF fields and paragraph-number pointers in place.
 */
namespace TELTATRO.CatapultCompilerMsWordKit
{
    using TELTATRO.AppKit;
    using TELTATRO.CatapultCompilerKit;
    using TELTATRO.CatapultProjectKit;
    using TELTATRO.CommonInterfacesKit;
    using TELTATRO.CoreKit;
    using TELTATRO.CssKit;
    using TELTATRO.MimicFlareIntegrationKit;
    using TELTATRO.MsWordKit;
    using TELTATRO.XmlFormatKit;
    using TELTATRO.XmlKit;
    using TELTATRO.XmlPageKit;
    using TELTATRO.XmlTextKit;
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
    {
        /// <summary>
        /// Loads the Word wrapper, checks the Word version, derives the output file name and checks
        /// PDF, XPS and DOCX support. Each throw raises error 110013, and the wrapper is quit
        /// before every throw after loading and once more at the end, so Word is released on every
        /// exit path. The method advances progress by one step.
        /// </summary>
        protected override void StartupChecks()
        {
            // begin with environment tests
            LogLine(StringResources.Get(74, "Checking Word version..."));

            // A null wrapper and a Word version that is too old both lead to the same "not
            // installed" error.
            IMsWordWrapper wordWrapper = AppComponentLoader.TryLoadMsWordWrapper(LocalSettings.DontUseWord);
            if ((wordWrapper == null) || !wordWrapper.IsMinimumWordMLVersionInstalled(null))
            {
                // The wrapper can be non-null and still too old, so it is quit before the
                // exception is raised.
                if (wordWrapper != null) wordWrapper.Quit(false);

                throw new TargetCompilerException(
                    StringResources.Get(75, "Microsoft Word is not installed. To generate Word documents without Microsoft Word installed, open the Options dialog and on the General tab click \"Import/Export Word Files Without MS Office.\""), 110013);
            }
            else if (LocalSettings.DontUseWord)
            {
                // This branch is reached only when a valid wrapper loaded; the setting is just
                // logged and the checks go on.
                LogLine(StringResources.Get(85, "Option to export Word files without MS Office is enabled..."));
            }

            string outputFile = Target.OutputFile;
            if (String.IsNullOrEmpty(outputFile))
            {
                // Default name: a target named "Manual" gives "Manual.xml", and a target with no
                // name keeps "WordOutput.xml".
                outputFile = "WordOutput.xml";

                if (!String.IsNullOrEmpty(Target.Name))
                    outputFile = String.Format("{0}.xml", Target.Name);
            }
            else
            {
                // A configured output name goes through variable substitution before its extension
                // is tested.
                outputFile = ProcessVariableText(outputFile, Target, null, null);
            }

            // determine if we will generate a PDF
            XmlNode printedout = XmlNodeWrapper.LookupChild(Target.XmlRoot, "PrintedOutput");
            // Both flags default to false when the PrintedOutput child or its attribute is
            // missing.
            bool generate_pdf = XmlNodeWrapper.GetAttributeBool(printedout, "GeneratePDF", false);
            bool generate_xps = XmlNodeWrapper.GetAttributeBool(printedout, "GenerateXPS", false);

            Url out_file = new Url(OutputFolder, outputFile);
            // The PDF check runs when the extension is "pdf", compared without a leading dot, or
            // when GeneratePDF is set, even for a ".xml" file name.
            if ((out_file.Extension == "pdf") || generate_pdf)
            {
                if (!wordWrapper.IsPdfAddInInstalled())
                {
                    wordWrapper.Quit(false);
                    throw new TargetCompilerException(
                        StringResources.Get(76, "To generate PDF files from your Word target, Microsoft Word 2007 and the Save as PDF add-in are required."), 110013);
                }
            }

            if ((out_file.Extension == "xps") || generate_xps)
            {
                if (!wordWrapper.IsXpsAddInInstalled())
                {
                    wordWrapper.Quit(false);
                    throw new TargetCompilerException(
                        StringResources.Get(77, "To generate XPS files from your Word target, Microsoft Word 2007 and the Save as XPS add-in are required."), 110013);
                }
            }

            // DOCX support is tested only from the extension; no attribute turns this check on.
            if ((out_file.Extension == "docx"))
            {
                if (!wordWrapper.IsMinimumDocxVersionInstalled(null))
                {
                    wordWrapper.Quit(false);
                    throw new TargetCompilerException(
                        StringResources.Get(78, "To generate DOCX files from your Word target, Microsoft Word 2007 or newer is required. To generate DOCX files without Microsoft Word 2007 installed, open the Options menu and on the General tab click \"Import/Export Word Files Without MS Office.\""), 110013);
                }
            }

            // All checks passed, so the Word instance is released before compiling starts.
            wordWrapper.Quit(false);

            IncProgress(1);
            // Gives a cancel request a chance to stop the build right after the checks.
            ThrowOnAborted();
        }

        /// <summary>
        /// Bookmarks the paragraph under the name GetTopicAnchorName derives from the URL and
        /// returns that name. AssureParagraph builds link fragments with the same function, so the
        /// links and the bookmarks agree.
        /// </summary>
        protected string AddTopicAnchor(MsWordDocument chapter, Url url, XmlNode paragraph)
        {
            string anchor_name = GetTopicAnchorName(url);
            chapter.AddBookmark(paragraph, anchor_name);

            return anchor_name;
        }

        /// <summary>
        /// Does a linear search of closed chapters only and returns null when nothing matches. The
        /// chapter still open in mCurrentChapter is not found until CloseChapter adds it to
        /// mChapters.
        /// </summary>
        protected MsWordDocument FindChapter(IUrl url)
        {
            foreach (MsWordDocument chapter in mChapters)
            {
                if (chapter.SourceUrl.Equals(url))
                    return chapter;
            }

            return null;
        }

        protected string GetTopicAnchorName(IUrl url)
        {
            // The name is "_Ref" plus the URL's hash code: a hash of 12345 gives "_Ref12345", and
            // a negative hash gives a name such as "_Ref-12345".
            return "_Ref" + url.GetHashCode().ToString();
        }

        /// <summary>
        /// For each referenced pointer, replaces its full tag with the mapped paragraph number and
        /// its number-only tag with just the digits. Pointers missing from ParagraphMap get an
        /// error text instead. Each Replace reserializes and reparses the whole subtree under root,
        /// so the cost grows with both the pointer count and the document size. The second progress
        /// bar counts pointers.
        /// </summary>
        protected void ResolveCrossReferences(XmlNode root)
        {
            SetProgress2(0, DocumentFormatter.Formatter.ReferencedParaPointers.Count);

            // strings must be in proper order for this to work correctly; [!ParaNumAndPara]
            // must lead to [!ParaNum] and [!Para]
            foreach (string ptr in DocumentFormatter.Formatter.ReferencedParaPointers)
            {
                if (ParagraphMap.ContainsKey(ptr))
                {
                    string paraNumber = ParagraphMap[ptr];
                    string tag = Formatter.FormatParaNumPointerString(ptr);
                    // The mapped value can itself be markup, and it is inserted into the XML as it
                    // stands.
                    root.InnerXml = root.InnerXml.Replace(tag, paraNumber);

                    // When the value is an element such as "<span>…</span>", it is parsed into a
                    // span node so the plain paragraph text can be read before the digits are
                    // extracted.
                    if (paraNumber.StartsWith("<") && paraNumber.EndsWith(">"))
                    {
                        XmlNodeCreator spanCreator = new XmlNodeCreator("span");
                        spanCreator.OuterXml = paraNumber;
                        paraNumber = DocumentFormatter.Formatter.ExtractParaText(spanCreator.Node);
                    }

                    // remove chars like - and . from numbers and use to replace pointer
                    paraNumber = DocumentFormatter.Formatter.ExtractNumber(paraNumber);

                    string numOnlyTag = Formatter.FormatParaNumOnlyPointerString(ptr);
                    root.InnerXml = root.InnerXml.Replace(numOnlyTag, paraNumber);
                }
                else
                {
                    // Both tag forms get the same message, so no raw pointer markup is left in the
                    // output.
                    string errormsg = StringResources.Get(72, "UNRESOLVED CROSS-REFERENCE");
                    string tag;
                    tag = Formatter.FormatParaNumPointerString(ptr);
                    root.InnerXml = root.InnerXml.Replace(tag, errormsg);
                    tag = Formatter.FormatParaNumOnlyPointerString(ptr);
                    root.InnerXml = root.InnerXml.Replace(tag, errormsg);
                }

                // Checks for a cancel request once per pointer, so a long list can be stopped
                // midway.
                ExecContext.ThrowOnAborted();

                IncProgress2(1);
            }
        }

        /// <summary>
        /// Reads w:dest and returns at once when it is empty. A destination known in
        /// mWordDocLinkMap is rewritten to point at the chapter file and bookmark. Any other
        /// destination is only reported.
        /// </summary>
        protected void ResolveLink(XmlNode hlink)
        {
            string dest = XmlNodeWrapper.GetAttributeString(hlink, "w:dest", null, true, null, true);
            if (String.IsNullOrEmpty(dest)) return;

            Url dest_url = new Url(dest, UrlParseOptions.None, UriKind.RelativeOrAbsolute);

            IUrl doc_url;
            if (mWordDocLinkMap.TryGetValue(dest_url, out doc_url))
            {
                // With a single chapter, w:dest is cleared so the link stays inside the same
                // document; otherwise it names the target chapter's file.
                if (mChapters.Count == 1)
                    XmlNodeWrapper.SetAttribute(hlink, "w:dest", null);
                else
                    XmlNodeWrapper.SetAttribute(hlink, "w:dest", doc_url.GetFileNameAndExtension());

                // Substring(1) drops the fragment's first character, so a fragment "#_Ref42"
                // yields the bookmark "_Ref42".
                XmlNodeWrapper.SetAttribute(hlink, "w:bookmark", doc_url.Fragment.Substring(1));
            }
            else
            {
                // check to see if it is a webhelp file
                if ((mUnresolvedLinks.IndexOf(dest_url) < 0) && (!(dest.Contains(".chm::/"))))
                {
                    mUnresolvedLinks.AddUnique(dest_url);

                    string path = dest_url.ToFileSystemPath();
                    LogEntry entry = new LogEntry();
                    entry.ErrorID = 40017;
                    entry.Subsystem = mSubsystemUIString;
                    entry.Message = String.Format(StringResources.Get(57, "Unresolved link to file: {0}. File may not be included in the output."), path);
                    entry.File = path;
                    LogWarning(entry);
                }
            }
        }

        /// <summary>
        /// The page-reference node arrives with the target link in w:instr, and the chapter holding
        /// the node is found through its owner document's BaseURI. When tempnodepath names a mapped
        /// paragraph, that exact paragraph is bookmarked. Otherwise the topic anchor from
        /// mWordDocLinkMap is used. The result is a PAGEREF field with the \h and \* MERGEFORMAT
        /// switches.
        /// </summary>
        protected void ResolvePageRef(XmlNode pageRef)
        {
            MsWordDocument chapter = FindChapter(new Url(pageRef.OwnerDocument.BaseURI, UrlParseOptions.None, UriKind.RelativeOrAbsolute));
            string targetLink = chapter.GetAttribute(pageRef, "w:instr");
            Url url = new Url(targetLink, UrlParseOptions.None, UriKind.RelativeOrAbsolute);

            string anchorName = null;
            // The tempnodepath attribute is removed at the end of this block whether or not a
            // paragraph was found, so it never reaches the output.
            string tempNodePath = XmlNodeWrapper.GetAttributeString(pageRef, "tempnodepath", null, true, null, true);
            if (tempNodePath != null)
            {
                if (mHtml2WordMap.ContainsKey(url))
                {
                    Dictionary<string, XmlNode> topicMap = mHtml2WordMap[url];
                    if ((topicMap != null) && (topicMap.ContainsKey(tempNodePath)))
                    {
                        XmlNode paragraph = topicMap[tempNodePath];
                        string nodePath = targetLink + tempNodePath;

                        // The anchor name is built from the target link plus the node path, so each
                        // paragraph in a topic gets its own name. The same text always hashes to
                        // the same name within one run.
                        anchorName = "_Ref" + nodePath.GetHashCode().ToString();

                        FindChapter(new Url(paragraph.OwnerDocument.BaseURI, UrlParseOptions.None, UriKind.RelativeOrAbsolute)).AddBookmark(paragraph, anchorName);
                    }
                }

                XmlNodeWrapper.SetAttribute(pageRef, "tempnodepath", null);
            }

            string instr = null;

            IUrl linked_target;
            if (mWordDocLinkMap.TryGetValue(url, out linked_target))
            {
                if (anchorName == null)
                    anchorName = linked_target.PlainFragment.Replace("%20", "_");

                // For anchor "_Ref42" this builds " PAGEREF _Ref42 \h  \* MERGEFORMAT ".
                instr = " PAGEREF " + anchorName + " \\h " + " \\* MERGEFORMAT ";
            }
            else
            {
                LogEntry entry = new LogEntry();
                entry.ErrorID = 40017;
                entry.Subsystem = mSubsystemUIString;
                entry.Message = StringResources.Get(23, "Unresolved link to file. File may not be included in the output. The page reference will be removed from the output.");
                entry.File = url.ToFileSystemPath();
                pageRef.ParentNode.RemoveChild(pageRef);

                LogWarning(entry);
            }

            // On success this replaces the original link text with the field instruction.
            chapter.SetAttribute(pageRef, "w:instr", instr);
        }

        /// <summary>
        /// Runs the same steps as ResolvePageRef, line for line; a change to one usually needs the
        /// same change in the other so both produce matching bookmarks and fields.
        /// </summary>
        protected void ResolveCSPageRef(XmlNode pageRef)
        {
            MsWordDocument chapter = FindChapter(new Url(pageRef.OwnerDocument.BaseURI, UrlParseOptions.None, UriKind.RelativeOrAbsolute));
            string targetLink = chapter.GetAttribute(pageRef, "w:instr");
            Url url = new Url(targetLink, UrlParseOptions.None, UriKind.RelativeOrAbsolute);

            string anchorName = null;
            string tempNodePath = XmlNodeWrapper.GetAttributeString(pageRef, "tempnodepath", null, true, null, true);
            if (tempNodePath != null)
            {
                if (mHtml2WordMap.ContainsKey(url))
                {
                    Dictionary<string, XmlNode> topicMap = mHtml2WordMap[url];
                    if ((topicMap != null) && topicMap.ContainsKey(tempNodePath))
                    {
                        XmlNode paragraph = topicMap[tempNodePath];
                        string nodePath = targetLink + tempNodePath;

                        // Uses the same "_Ref" plus hash naming as ResolvePageRef, so the same
                        // link and node path always give the same bookmark name.
                        anchorName = "_Ref" + nodePath.GetHashCode().ToString();

                        FindChapter(new Url(paragraph.OwnerDocument.BaseURI, UrlParseOptions.None, UriKind.RelativeOrAbsolute)).AddBookmark(paragraph, anchorName);
                    }
                }

                XmlNodeWrapper.SetAttribute(pageRef, "tempnodepath", null);
            }

            string instr = null;

            IUrl linked_target;
            if (mWordDocLinkMap.TryGetValue(url, out linked_target))
            {
                if (anchorName == null)
                    anchorName = linked_target.PlainFragment.Replace("%20", "_");

                instr = " PAGEREF " + anchorName + " \\h " + " \\* MERGEFORMAT ";
            }
            else
            {
                LogEntry entry = new LogEntry();
                entry.ErrorID = 40017;
                entry.Subsystem = mSubsystemUIString;
                entry.Message = StringResources.Get(23, "Unresolved link to file. File may not be included in the output. The page reference will be removed from the output.");
                entry.File = url.ToFileSystemPath();
                pageRef.ParentNode.RemoveChild(pageRef);

                LogWarning(entry);
            }

            chapter.SetAttribute(pageRef, "w:instr", instr);
        }

        protected bool IsDivLikeBox(IBox box)
        {
            // True only for a div element whose used display is block, list-item or table-cell; an
            // inline div, or any other element, gives false.
            return box.SourceNode.Name == "div" && (box.UsedDisplayType == CssDisplayType.Block || box.UsedDisplayType == CssDisplayType.ListItem || box.UsedDisplayType == CssDisplayType.TableCell);
        }

        /// <summary>
        /// Opens a new chapter from the Chapter.xml resource only when none is open, then sets up
        /// its section and applies any pending page settings. ProcessTocPageNumbering runs on every
        /// call, even when a chapter is already open.
        /// </summary>
        protected void AssureChapter(IBox box)
        {
            if (mCurrentChapter == null)
            {
                Url template = new Url("resources:MsWordCompiler/Chapter.xml", UrlParseOptions.None, UriKind.RelativeOrAbsolute);

                mCurrentChapter = new MsWordDocument(LocalSettings.DontUseWord);
                mCurrentChapter.Load(template);

                // The default font comes from the first box that opens a chapter and is reused for
                // all later chapters.
                if (mDefaultFont == null)
                    mDefaultFont = GetDefaultFontFromBox(box);

                mCurrentChapter.SetDefaultFont(mDefaultFont);

                // The post-increment means index 0 gives "Chapter1". The counter also advances
                // when a pending name replaces this default.
                string filename = string.Format("Chapter{0}", mNextChapterIndex++ + 1);
                if (!string.IsNullOrEmpty(mLastTocTitle))
                {
                    filename = mLastTocTitle;
                    mLastTocTitle = null;
                }
                // Precedence is mChapterName, then mLastTocTitle, then "ChapterN", and each
                // pending name is consumed once.
                if (!string.IsNullOrEmpty(mChapterName))
                {
                    filename = mChapterName;
                    mChapterName = null;
                }

                IUrl outputChapterName = OutputContentFolder.AddFile(filename);
                // The name is cut to 128 characters, made safe as a file name, given ".xml", and
                // then passed through ToUniqueChapterFilename.
                string truncatedName = StringHelpers.TruncateToLength(filename, 128);
                outputChapterName = OutputContentFolder.AddFile(Url.ToSafeFilename(truncatedName) + ".xml");
                outputChapterName = ToUniqueChapterFilename(outputChapterName);

                mCurrentChapter.SourceUrl = outputChapterName;
                // The chapter is written to its output path and reloaded from there before any
                // content is added.
                mCurrentChapter.Save();
                mCurrentChapter.Load(mCurrentChapter.SourceUrl);
                mCurrentChapter.InsertBasedOnHeadingStyle();

                // The new chapter has one section for us to use. These next lines
                // create and initialize the section properties for this section.
                XmlNode section = mCurrentChapter.AcquireSection();
                // Section properties from the template are kept when present; otherwise new ones
                // are created for the computed language.
                mSectionProperties = mCurrentChapter.LookupChild(section, "w:sectPr");

                if (mSectionProperties == null)
                {
                    mSectionProperties = mCurrentChapter.CreateSectionProperties(GetComputedLanguage());
                }
                else if (box.CachedStyle.Direction == CssDirection.Rtl)
                {
                    // w:bidi is added for right-to-left text only when it is absent, so it is
                    // never duplicated.
                    if (mCurrentChapter.LookupChild(mSectionProperties, "w:bidi") == null)
                        mCurrentChapter.AddElement(mSectionProperties, "w:bidi");
                }

                if (mPendingPageLayout != null)
                {
                    ProcessPageLayout(mPendingPageLayout, mPendingPageType);

                    // When both are pending, the page layout wins, a 110004 warning is logged, and
                    // the master page is discarded.
                    if (mPendingMasterPage != null)
                    {
                        LogEntry entry = new LogEntry();
                        entry.ErrorID = 110004;
                        entry.Subsystem = mSubsystemUIString;
                        entry.Message = StringResources.Get(96, "Page Layout and Template Page both set for the upcoming chapter. The page layout will be used.");
                        LogWarning(entry);

                        mPendingMasterPage = null;
                    }
                }

                // A pending master page is also ignored while master pages are disabled.
                if (mPendingMasterPage != null && !mDisableMasterPages)
                    ProcessMasterPage(mPendingMasterPage);

                if (mPendingTopMargin != null || mPendingBottomMargin != null
                    || mPendingRightMargin != null || mPendingLeftMargin != null
                    || mPendingHeaderMargin != null || mPendingFooterMargin != null)
                {
                    ProcessPageMargins();
                }

                // The page size is applied only when both the height and the width are pending.
                if (mPendingPageHeight != null && mPendingPageWidth != null)
                {
                    ProcessPageSize();
                }
            }

            ProcessTocPageNumbering();
        }

        /// <summary>
        /// Makes sure a paragraph is open for the box. It needs mCurrentChapter to be set. If a
        /// paragraph is already open, it may restyle it, add an autonumber or nest a new paragraph
        /// in a table cell, and then returns. Otherwise it creates a paragraph, records it by the
        /// XML node path of its source, pushes it on mBlockStack and, for the first paragraph of a
        /// topic, records the topic's anchor and link.
        /// </summary>
        protected void AssureParagraph(IBox box, XmlNode changeNode = null)
        {
            IBox block_box = box.NearestBlockBox;

            IInheritedStyle style = AcquireInheritedStyle(block_box, CssSkipLocalStyle.BackgroundAndAbsolutelyPositioned);

            // peek paragraph stack
            // only close the paragraph when we terminate the previous block
            // this allows inline svg image content
            XmlNode parent = (mBlockStack.Count > 0) && !mProcessingFootnote ? mBlockStack.Peek() : mCurrentChapter.AcquireSection();

            bool firstTc = false;
            if (mDivTable > 0)
            {
                // fix for table cell direction issues
                if (parent.Name == "w:tc")
                {
                    // firstTc is true when the cell has no paragraph or table yet; it is passed on
                    // as suppressTopMargin so the cell's first paragraph gets no top margin.
                    firstTc = IsFirstContentInCell(parent);
                }
            }

            if (mCurrentParagraph != null)
            {
                // The open node may be something other than a w:p, and it is restyled only when it
                // is a paragraph.
                if (mCurrentParagraph.Name == "w:p")
                {
                    // fix for table cell direction issues
                    if (mDivTable > 0)
                    {
                        mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                        mCurrentChapter.Language = GetComputedLanguage();

                        mCurrentParagraph = mCurrentChapter.SetParagraphStyle(style, mCurrentParagraph, false);
                    }

                    // fix for direction issues with list items
                    if (box.ParentBox.UsedDisplayType != CssDisplayType.ListItem)
                    {
                        SetupAutoNumFormat(box);
                        AddAutoNumHead(box);
                    }
                }

                // fix for table cell direction issues
                if (mDivTable > 0)
                {
                    if (mBlockStack.Count > 0)
                    {
                        // Inside a div table whose stack top is a cell, a new empty paragraph is
                        // added to the cell, becomes current and is pushed.
                        if (mBlockStack.Peek().Name == "w:tc")
                        {
                            mCurrentParagraph = mCurrentChapter.AddParagraph(mBlockStack.Peek(), string.Empty, style, false);

                            SetLocalParagraphStyle(box, block_box, firstTc);

                            mBlockStack.Push(mCurrentParagraph);

                            SetupAutoNumFormat(box);
                            AddAutoNumHead(box);
                        }
                    }
                }

                return;
            }

            style = AcquireInheritedStyle(block_box, CssSkipLocalStyle.AllLocal);

            if (mBlockStack.Count > 0 && !mProcessingFootnote)
            {
                // Whether the parent is a header or footer is passed to AddParagraph.
                bool lastHeaderFooter = (mBlockStack.Peek().Name == "w:hdr" || mBlockStack.Peek().Name == "w:ftr");
                mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                mCurrentChapter.Language = GetComputedLanguage();
                mCurrentParagraph = mCurrentChapter.AddParagraph(mBlockStack.Peek(), null, style, lastHeaderFooter);

                // Header and footer paragraphs are kept out of the topic map; only body content is
                // recorded.
                if (!mProcessingHeaderFooter)
                {
                    XmlNodePath path = new XmlNodePath(block_box.SourceElement);
                    mTopicHtml2WordMap[path.ToString()] = mCurrentParagraph;
                }
            }

            // Reached when the stack is empty or a footnote is being processed; the paragraph is
            // appended to the chapter instead.
            if (mCurrentParagraph == null)
            {
                mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                mCurrentChapter.Language = GetComputedLanguage();
                mCurrentParagraph = mCurrentChapter.AppendParagraph(null, style);

                // A tracked-change annotation is added only when changes are preserved, changeNode
                // is given, and the parent source element has an id, class or style value.
                if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null)
                {
                    string id = XmlNodeWrapper.GetAttributeString(box.ParentBox.SourceElement, "id", "", true, null, true);
                    string data_change_type = XmlNodeWrapper.GetAttributeString(box.ParentBox.SourceElement, "class", "", true, null, true);
                    string style_class = XmlNodeWrapper.GetAttributeString(box.ParentBox.SourceElement, "style", "", true, null, true);

                    if (!String.IsNullOrEmpty(id) || !String.IsNullOrEmpty(data_change_type) || !String.IsNullOrEmpty(style_class))
                    {
                        XmlNode pPr = mCurrentChapter.AcquireElement(mCurrentParagraph, "w:pPr");
                        mCurrentChapter.AppendAnnotationTag(changeNode, pPr);
                    }
                }

                if (!mProcessingHeaderFooter)
                {
                    XmlNodePath path = new XmlNodePath(block_box.SourceElement);
                    mTopicHtml2WordMap[path.ToString()] = mCurrentParagraph;
                }
            }

            SetLocalParagraphStyle(box, block_box, firstTc);

            SetupAutoNumFormat(box);
            mBlockStack.Push(mCurrentParagraph);

            // Only the first paragraph after a chapter break is recorded, because the flag is
            // cleared here.
            if (mChapterBreak)
            {
                mChapterParagraphs.Add(mCurrentParagraph);
                mChapterBreak = false;
            }

            AddAutoNumHead(box);

            if (!mProcessingHeaderFooter)
            {
                // This block runs only while mProcessedFirstParagraph is false; setting it here
                // makes later paragraphs skip it.
                if (!mProcessedFirstParagraph)
                {
                    mProcessedFirstParagraph = true;

                    // The flag is already set, so a missing topic source skips all anchor
                    // bookkeeping for these paragraphs.
                    if (CurrentTopicSourceFile == null) return;

                    Url source = new Url(CurrentTopicSourceFile.SourceUrl.ToFileSystemPath(), UrlParseOptions.None, UriKind.RelativeOrAbsolute);

                    // If an earlier link was waiting for this topic, the paragraph is bookmarked
                    // now and removed from the pending list; otherwise the start paragraph is kept
                    // for later.
                    int i = mPendingTopicAnchors.IndexOf(source);
                    if (i >= 0)
                    {
                        // pending links
                        AddTopicAnchor(mCurrentChapter, source.ToUrl(), mCurrentParagraph);
                        mPendingTopicAnchors.RemoveAt(i);
                    }
                    else
                    {
                        // unknown links
                        if (!mTopic2StartParagraphMap.ContainsKey(source))
                            mTopic2StartParagraphMap[source] = mCurrentParagraph;
                    }

                    IUrl baseurl = CurrentTopicSourceFile.SourceUrl.ToPathOnly();
                    if (!mTopic2ChapterMap.ContainsKey(baseurl))
                        mTopic2ChapterMap[baseurl] = mCurrentChapter;

                    // The link uses the chapter path with the output file's extension and the
                    // topic anchor as fragment; the first entry recorded for a source is kept.
                    Url link = new Url(mCurrentChapter.SourceUrl);
                    link.Extension = mOutfile.Extension;
                    link.Fragment = GetTopicAnchorName(source);

                    if (!mWordDocLinkMap.ContainsKey(source))
                        mWordDocLinkMap[source] = link;
                }
            }
        }

        /// <summary>
        /// Computes style from the source element's own attributes alone. It takes a shallow clone,
        /// which keeps the attributes, and renames it to "dummy" so rules that select the original
        /// element name no longer match. A source node that is not an element leaves the paragraph
        /// as it is.
        /// </summary>
        private void SetLocalParagraphStyle(IBox box, IBox blockBox, bool suppressTopMargin = false)
        {
            if (blockBox.SourceElement is XmlElement)
            {
                XmlNode neutralClone = blockBox.SourceElement.CloneNode(false);
                neutralClone = XmlNodeWrapper.ReplaceName(neutralClone, "dummy");

                ICssStyle uncachedStyle = box.Layout.Stylesheet.GetUncachedStyle(neutralClone, neutralClone, CssSkipLocalStyle.BackgroundAndAbsolutelyPositioned);
                CssInheritedStyle customStyle = new CssInheritedStyle(uncachedStyle);

                mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                mCurrentChapter.Language = GetComputedLanguage();

                // Header and footer placement is judged only by the paragraph's direct parent.
                bool isHeaderFooter = mCurrentParagraph.ParentNode.Name == "w:hdr" || mCurrentParagraph.ParentNode.Name == "w:ftr";

                mCurrentChapter.SetLocalParagraphStyle(mCurrentParagraph, customStyle, blockBox.CachedStyle, blockBox.CachedStyle.DisplayType, isHeaderFooter, suppressTopMargin);
            }
        }

        /// <summary>
        /// Returns false as soon as the cell has any w:p or w:tbl child and ignores all other
        /// children; an empty cell gives true.
        /// </summary>
        private bool IsFirstContentInCell(XmlNode cell)
        {
            foreach (XmlNode child in cell.ChildNodes)
            {
                // Ignore whitespace; whitespace following a paragraph is ignored.
                if (child.Name == "w:p")
                {
                    return false;
                }
                if (child.Name == "w:tbl")
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Acts only when a format is pending and its position is InsideBefore or
        /// InsideBeforeSpace; other positions leave the pending state as it is. The number is added
        /// as a run at the top of the block stack, followed by a tab for InsideBeforeSpace. The
        /// pending state is then cleared and the TorbeTra:autonum attribute is removed from the
        /// source node.
        /// </summary>
        protected void AddAutoNumHead(IBox box)
        {
            if (mPendingAutoNumFormat != null)
            {

                if (this.mPendingAutoNumType == CssAutoNumberPosition.InsideBefore || 
                    this.mPendingAutoNumType == CssAutoNumberPosition.InsideBeforeSpace)
                {
                    // fix for table cell direction issues
                    if (mDivTable > 0)
                    {
                        if (mBlockStack.Count > 0)
                        {
                            if (mBlockStack.Peek().Name == "w:tc")
                            {
                                // In a div table cell with no open w:p, a paragraph is opened
                                // first so the run has a paragraph to go into.
                                if (mCurrentParagraph == null || 
                                    (mCurrentParagraph != null && mCurrentParagraph.Name != "w:p"))
                                {
                                    AssureParagraph(box);
                                }
                            }
                        }
                    }

                    if (mPendingAutoNumStyle != null)
                    {
                        // During bookmark processing the run gets no style.
                        if (mProcessingBookmark) mPendingAutoNumStyle = null;

                        XmlNode run = mCurrentChapter.AddRun(mBlockStack.Peek(), mPendingAutoNumFormat, mPendingAutoNumStyle, true);

                        if (this.mPendingAutoNumType == CssAutoNumberPosition.InsideBeforeSpace)
                        {
                            XmlNode tab = mCurrentChapter.CreateElement("w:tab");
                            run.AppendChild(tab);
                        }

                        // A pending style is used for one run only.
                        mPendingAutoNumStyle = null;
                    }
                    else
                    {
                        IInheritedStyle style = box.CachedStyle;
                        if (mProcessingBookmark) style = null;

                        XmlNode run = mCurrentChapter.AddRun(mBlockStack.Peek(), mPendingAutoNumFormat, style);

                        if (this.mPendingAutoNumType == CssAutoNumberPosition.InsideBeforeSpace)
                        {
                            XmlNode tab = mCurrentChapter.CreateElement("w:tab");
                            run.AppendChild(tab);
                        }
                    }

                    mPendingAutoNumFormat = null;
                    mPendingAutoNumType = CssAutoNumberPosition.None;
                    mPendingAutoNumNode?.Attributes?.RemoveNamedItem("TorbeTra:autonum");
                    mPendingAutoNumNode = null;
                }
            }
        }

        /// <summary>
        /// Does nothing when no chapter is open. The trailing-table step and the section properties
        /// run only when section properties exist. The chapter then moves to mChapters, where
        /// FindChapter can see it, and clearing mCurrentChapter makes the next AssureChapter start
        /// a new chapter.
        /// </summary>
        protected void CloseChapter()
        {
            if (mCurrentChapter != null)
            {
                if (mSectionProperties != null)
                {
                    TerminateTrailingTable();
                    mCurrentChapter.AddSectionProperties(mSectionProperties);
                }

                mChapters.Add(mCurrentChapter);
                mCurrentChapter = null;
            }
        }

        /// <summary>
        /// When the section's last content element is a table, inserts a nearly invisible paragraph
        /// after it so the section does not end on a table.
        /// </summary>
        private void TerminateTrailingTable()
        {
            if (mCurrentChapter == null) return;

            XmlNode section = mCurrentChapter.AcquireSection();

            XmlNode lastChild = null;
            // Walks backwards, skipping non-element nodes and w:sectPr, to find the last real
            // content element.
            for (XmlNode child = section.LastChild; child != null; child = child.PreviousSibling)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    if (child.Name != "w:sectPr")
                    {
                        lastChild = child;
                        break;
                    }
                }
            }

            if (lastChild == null || lastChild.Name != "w:tbl") return;

            XmlNode paragraph = mCurrentChapter.CreateElement("w:p");
            section.InsertAfter(paragraph, lastChild);

            XmlNode pPr = mCurrentChapter.AcquireElement(paragraph, "w:pPr");

            if (mCurrentChapter.BoxDirection == CssDirection.Rtl)
                mCurrentChapter.AddElement(pPr, "w:bidi");

            XmlNode spacing = mCurrentChapter.AcquireElement(pPr, "w:spacing");
            mCurrentChapter.SetAttribute(spacing, "w:after", 0);
            // Spacing is in twentieths of a point, so an exact line of 20 is one point high, with
            // no space after.
            mCurrentChapter.SetAttribute(spacing, "w:line", 20);
            mCurrentChapter.SetAttribute(spacing, "w:line-rule", "exact");

            XmlNode rPr = mCurrentChapter.AcquireElement(pPr, "w:rPr");
            XmlNode sz = mCurrentChapter.AcquireElement(rPr, "w:sz");
            // w:sz is in half-points, so 2 sets a one-point font size.
            mCurrentChapter.SetAttribute(sz, "w:val", 2);

            mCurrentChapter.AddElement(paragraph, "wx:allowEmptyCollapse");
        }

        /// <summary>
        /// Does nothing while inside a span (mInSpan above zero). Otherwise it remembers the
        /// paragraph as mLastParagraph and pops the stack down to and including it, discarding
        /// anything pushed above it; if the paragraph is not on the stack, the stack is emptied.
        /// </summary>
        protected void CloseParagraph()
        {
            if (mCurrentParagraph != null && mInSpan == 0)
            {
                mLastParagraph = mCurrentParagraph;

                // we need to pop all pending elements in the stack until we pop the current paragraph
                do { } while (mBlockStack.Count > 0 && mBlockStack.Pop() != mCurrentParagraph);

                mCurrentParagraph = null;
            }
        }
    }
}
