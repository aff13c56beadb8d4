/*
 * Compiles project topics into Word XML chapters (MsWordDocument objects holding w:p paragraphs);
 * the code here covers setup, document properties, equations and proxy handling. The constructor
 * reads target options and fixes the output URL. FAQ proxies are expanded inline by building an
 * in-memory HTML host topic whose response placeholders run deferred processing actions.
 * Relationships and mini-TOC proxies are handled afterwards: they reload each topic's processed
 * copy, find placeholder paragraphs by holder attribute in the already built chapter and insert
 * markup there, so they rely on mTopic2ChapterMap and related maps being filled first.
 * Cross-reference page formats write PAGEREF fields, which point at a bookmark when the target
 * paragraph is already known and are otherwise queued in pending lists.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELTATRO.CoreKit;
using TELTATRO.CoreKit.Logging;
using TELTATRO.XmlKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlFormatKit.TorbeTraTeXExtension;
using TELTATRO.XmlFormatKit.TorbeTraMathExtension;
using TELTATRO.XmlFormatKit.MathMLExtension;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlPageKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlTextKit;
using TELTATRO.CssKit;
using TELTATRO.CssKit.CssDom;
using TELTATRO.MsWordKit;
using TELTATRO.MimicFlareIntegrationKit;
using TELTATRO.EchoFlareIntegrationKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.AvalonEditKit.Highlighting;
using static TELTATRO.AvalonEditKit.Highlighting.McHighlightingProcessor;
using static TELTATRO.XmlKit.ImageUtility;

namespace TELTATRO.CatapultCompilerMsWordKit
{
    public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
    {
        #region Member Variables

        /// <summary>
        /// Placeholder paragraph (a w:p with a miniTocProxyHolder attribute) for the mini-TOC proxy
        /// being handled. ProcessMiniTocProxies sets it, together with the two depth fields and
        /// mMiniTocProxyChapter, right before it calls GenerateMiniTocMarkup.
        /// </summary>
        XmlNode            mMiniTocHolder;
        /// <summary>
        /// Reset to 1 for each proxy, then replaced by the TOC level of the nearest heading style
        /// that comes before the proxy's top-level block.
        /// </summary>
        Int32              mMiniTocStartDepth;
        /// <summary>
        /// Parsed from the inherited mc-toc-depth style value. A proxy whose value does not parse
        /// as an integer is skipped with warning 40004.
        /// </summary>
        Int32              mMiniTocEndDepth;
        MsWordDocument     mMiniTocProxyChapter;
        XmlNode            mListOfParaHolder;
        IBox               mCurrentListProxyBox;
        string             mListProxyWordStyle;
        MsWordDocument     mCurrentListProxyChapter;
        IInheritedStyle    mCurrentListProxyStyle;
        MsWordDocument     mGlossaryChapter;
        XmlNode            mGlossaryParagraph;
        CssComputedStylesheet  mGlossaryStylesheet;
        string             mGlossaryDefinitionClass;
        string             mGlossaryTermClass;
        string             mGlossaryHeadingClass;
        string             mGlossaryHeadingFormat;
        bool               mGenerateGlossaryHeadings;
        bool               mUpperHeadings;
        MsWordDocument     mTocChapter;
        XmlNode            mTocParagraph;
        XmlNode            mTocRootNode;
        Int32              mMaxDepth;
        CssListStyleType   mListStyle;
        bool               mFirstCell;
        XmlNode            mPendingTableBottomMarginSpacer;
        XmlNode            mTableRemoveChangeNode;
        Int32              mCurrentMaxDepth;
        XmlNode            mCurrentTocEntry;
        MsWordDocument     mConceptProxyChapter;
        XmlNode            mConceptParaHolder;
        CssInheritedStyle  mConceptTermStyle;
        CssInheritedStyle  mConceptContextStyle;
        MsWordDocument     mIndexChapter;
        XmlNode            mIndexParagraph;
        string             mIndexRefSeparator;
        MsWordDocument     mCurrentChapter;
        XmlNode            mCurrentParagraph;
        XmlNode            mLastParagraph;
        XmlNode            mCurrentSection;
        XmlNode            mSectionProperties;
        bool               mFirstListItem;
        CssInheritedStyle  mPendingAutoNumStyle;
        string             mPendingAutoNumFormat;
        CssAutoNumberPosition  mPendingAutoNumType;
        XmlNode            mPendingAutoNumNode;
        IUrl               mPendingMasterPage;
        IUrl               mPendingPageLayout;
        string             mPendingPageType;
        string             mPendingBottomMargin;
        string             mPendingFooterMargin;
        string             mPendingHeaderMargin;
        string             mPendingLeftMargin;
        string             mPendingRightMargin;
        string             mPendingTopMargin;
        CatapultTocFile    mWordTocFile;
        string             mTocPageNumberFormat;
        string             mTocStartNumber;
        string             mPendingStartNumber;
        string             mPendingPageHeight;
        string             mPendingPageOrientation;
        string             mPendingPageWidth;
        string             mChapterName;
        Url                mOutfile;
        string             mDefaultFont;
        string             mLastTocTitle;
        Int32              mNextChapterIndex;
        Box                mCurrentRootBox;
        bool               mChapterBreak;
        bool               mMultiDocOutput;
        bool               mRemoveTocImages;
        bool               mDisableMasterPages;
        bool               mMirrorMargins;
        bool               mProcessedFirstParagraph;
        bool               mProcessingBookmark;
        bool               mProcessingFootnote;
        bool               mProcessingHeaderFooter;
        int                mInSpan;
        IUrl               mMasterStylesheet;
        IUrl               mBrandingStylesheet;
        IMsWordWrapper     mWordWrapper;
        string             mPageNumberFormat;
        /// <summary>
        /// Shared id counter for images and equations. ProcessEquation post-increments it, so each
        /// call uses up one id.
        /// </summary>
        int                mImageId;
        int                mNextConceptId;
        int                mNextMiniTocBookmark;
        int                mListOfId;
        int                mRelationshipsProxyCounter;
        int                mListOfProxyCounter;
        int                mConceptProxyCounter;
        int                mMiniTocProxyCounter;
        /// <summary>
        /// Numbering for each of the four note placements starts at 1.
        /// </summary>
        int                mNextEndOfBookNote = 1;
        int                mNextEndOfTopicNote = 1;
        int                mNextEndOfChapterNote = 1;
        int                mNextEndOfSectionNote = 1;
        List<XmlNode>      mEndOfBookNotes = new List<XmlNode>();
        List<XmlNode>      mEndOfTopicNotes = new List<XmlNode>();
        List<XmlNode>      mEndOfChapterNotes = new List<XmlNode>();
        List<XmlNode>      mEndOfSectionNotes = new List<XmlNode>();
        List<XmlNode>      mPendingLinks = new List<XmlNode>();
        /// <summary>
        /// Page-number cross-reference fields whose target paragraph was not known when the field
        /// was written. Each holds the destination URL as its text and the target node path in a
        /// tempnodepath attribute.
        /// </summary>
        List<XmlNode>      mPendingPageRefs = new List<XmlNode>();
        /// <summary>
        /// Deferred entries of the same shape, but coming from the page-ref cross-reference format.
        /// </summary>
        List<XmlNode>      mPendingCSPageRefs = new List<XmlNode>();
        List<XmlNode>      mChapterParagraphs = new List<XmlNode>();
        List<MsWordDocument>  mChapters = new List<MsWordDocument>();
        List<IUrl>         mPendingTopicAnchors = new List<IUrl>();
        List<string>       mVariablesAlerted = new List<string>();
        List<string>       mTocLevels = new List<string>();
        List<string>       mConceptTerms = new List<string>();
        List<string>       mPageLayouts = new List<string>();
        UrlList            mUnresolvedLinks = new UrlList();
        Stack<XmlNode>     mBlockStack = new Stack<XmlNode>();
        Stack<XmlNode>     mListDefinitionStack = new Stack<XmlNode>();
        Stack<string>      mWordCharacterStyleStack = new Stack<string>();
        Dictionary<int, int>  mListValues = new Dictionary<int, int>();
        Dictionary<string, string>  mGeneratedGlossaryHeaders = new Dictionary<string, string>();
        Dictionary<string, XmlNode>  mTopicHtml2WordMap = new Dictionary<string, XmlNode>();
        Dictionary<string, List<XmlNode>>  mConcept2BookmarkMap = new Dictionary<string, List<XmlNode>>();
        /// <summary>
        /// Maps a topic URL to the Word link used by relationships proxies. The link's
        /// PlainFragment becomes the PAGEREF bookmark name, and a topic with no entry produces
        /// warning 40016 instead of an item.
        /// </summary>
        Dictionary<IUrl, IUrl>  mWordDocLinkMap = new Dictionary<IUrl, IUrl>();
        /// <summary>
        /// Start paragraph of a topic, used up once. The relationships generator adds a topic
        /// anchor there and then removes the entry, so this path anchors each topic at most once.
        /// </summary>
        Dictionary<IUrl, XmlNode>  mTopic2StartParagraphMap = new Dictionary<IUrl, XmlNode>();
        /// <summary>
        /// Chapter that holds each topic, keyed by path-only URL. Proxy post-processing looks
        /// chapters up here and skips topics that have no entry.
        /// </summary>
        Dictionary<IUrl, MsWordDocument>  mTopic2ChapterMap = new Dictionary<IUrl, MsWordDocument>();
        Dictionary<IUrl, CatapultTocFile>  mTopic2TocMap = new Dictionary<IUrl, CatapultTocFile>();
        /// <summary>
        /// For each destination topic (path-only URL), maps a source node path to the Word
        /// paragraph produced for it. Cross-reference page fields use it to bookmark the target
        /// directly.
        /// </summary>
        Dictionary<IUrl, Dictionary<string, XmlNode>>  mHtml2WordMap = new Dictionary<IUrl, Dictionary<string, XmlNode>>();
 
        int mDivTable = 0;

        #endregion

        /// <summary>
        /// A boolean option is on only when its target attribute is exactly the string "true". With
        /// no OutputFile, the file name is the target name plus ".xml", or "WordOutput.xml" when
        /// the target has no name either; for example, target "Manual" gives "Manual.xml". A
        /// configured OutputFile has its variables expanded and gets no extension appended. The URL
        /// resolved under OutputFolder is stored in both OutputFile and mOutfile.
        /// </summary>
        public MsWordTargetCompiler(CatapultProject project, CatapultTarget target) : base(project, target)
        {
            mMultiDocOutput = Target.LookupAttribute("MultiDocOutput") == "true";
            mRemoveTocImages = Target.LookupAttribute("RemoveTocImages") == "true";
            mDisableMasterPages = Target.LookupAttribute("DisableMasterPages") == "true";
            mMirrorMargins = Target.LookupAttribute("MirrorMargins") == "true";
            string outputFile = String.IsNullOrEmpty(Target.OutputFile) ? (String.IsNullOrEmpty(Target.Name) ? "WordOutput" : Target.Name) + ".xml" : ProcessVariableText(Target.OutputFile, Target, null, null);
            OutputFile = mOutfile = new Url(OutputFolder, outputFile);
        }

        protected override McHighlightingProcessor.HighlightingType HighlightingType => HighlightingType.Math;

        /// <summary>
        /// Makes sure a current paragraph exists for the equation box, then appends the equation to
        /// it in the current chapter, using the next value of the shared image id counter.
        /// </summary>
        public void ProcessEquation(IBox eqBox)
        {
            AssureParagraph(eqBox);
            mCurrentChapter.AddEquation(mCurrentParagraph, eqBox.SourceElement, mImageId++);
        }

        /// <summary>
        /// Only Author has a fallback, which is the current operating-system user name; every other
        /// property falls back to an empty string.
        /// </summary>
        private String GetDocumentPropertyDefaultValue(string propertyName)
        {
            switch (propertyName)
            {
                case "Author":
                    return Environment.UserName;
            }
            return String.Empty;
        }

        /// <summary>
        /// Reads the seven built-in properties from attributes of the target's DocumentProperties
        /// element and expands variables in each value. When the element or attribute is absent, a
        /// null value is passed on, and any null or empty result is replaced by
        /// GetDocumentPropertyDefaultValue. The list keeps the order of the name array.
        /// </summary>
        private List<BuiltInDocumentProperty> GetDocumentProperties()
        {
            XmlNode properties = XmlNodeWrapper.LookupChild(Target.XmlRoot, "DocumentProperties");

            List<BuiltInDocumentProperty> documentProperties = new List<BuiltInDocumentProperty>();
            foreach (string name in new[] { "Title", "Subject", "Author", "Keywords", "Category", "Manager", "Company" })
            {
                string value = ProcessVariableText(properties?.Attributes[name]?.Value, Target, null, null);
                documentProperties.Add(new BuiltInDocumentProperty(name, String.IsNullOrEmpty(value) ? GetDocumentPropertyDefaultValue(name) : value));
            }
            return documentProperties;
        }

        /// <summary>
        /// Builds one custom property per compiled target meta tag. Tags whose raw Content is null
        /// are skipped, while the value stored is the evaluated content.
        /// </summary>
        private List<CustomDocumentProperty> GetCustomDocumentProperties()
        {
            var metaTags = CompileTargetMeta(true);

            List<CustomDocumentProperty> customDocumentProperties = new List<CustomDocumentProperty>();
            foreach (var metaTag in metaTags)
            {
                if (metaTag.Content != null)
                    customDocumentProperties.Add(CustomDocumentProperty.FromString(metaTag.Name, metaTag.EvaluatedContent));
            }
            return customDocumentProperties;
        }

        #region Proxy Processing

        /// <summary>
        /// Renders an FAQ proxy by building an in-memory HTML host topic and sending it through the
        /// normal topic pipeline. Returns 0 when the query finds no micro content or the skin
        /// cannot be applied, and 1 once the host topic has been processed. Each micro content
        /// becomes a phrase/response pair. Its response is filled later, when the host's layout
        /// reaches a customProcessingNode placeholder and runs the action attached to it.
        /// </summary>
        protected override int ProcessFaqProxy(IBox box)
        {
            var proxyNode = box.SourceElement;
            MicroContentProxyModel proxyModel = new MicroContentProxyModel();
            proxyModel.Load(proxyNode, CurrentSourceFile.BaseUrl);

            // Meta-tag queries add a filter built from the proxy box and the query's meta-tag map;
            // other query types use only the model's filter.
            var additionalFilter = proxyModel.QueryType == MicroContentProxyModel.MicroContentQueryType.MetaTag ?
            GetAdditionalFilter(box, proxyModel.QueryMetaTagMap) : null;

            var microContentDocs = GetFaqMicroContentDocuments(proxyModel.Filter, additionalFilter);

            if (!microContentDocs.Any())
            {
                return 0;
            }

            XmlDocument proxyHostDocument = new XmlDocument();
            proxyHostDocument.LoadXml("<html><head></head><body><div class=\"micro-content-proxy\"></div></body></html>");
            var proxyHostNode = proxyHostDocument.DocumentElement.LookupDecendant("div");
            var proxyFile = new CatapultTopicFile(Project);
            var proxyFileUrl = new Url(CurrentSourceFile.SourceUrl) { Fragment = "#faq" };
            // The host file gets a unique temporary path: the source file name followed by the
            // unsigned hash of the source URL with a #faq fragment. The cast to uint keeps a minus
            // sign out of the name, so a hash of -5 becomes 4294967291.
            proxyFile.SourceUrl = TempFolder.AddFile(proxyFileUrl.GetFileName() + ((uint)proxyFileUrl.GetHashCode()).ToString(), proxyFileUrl.Extension);
            proxyFile.Document = proxyHostDocument;
            // The skin is applied to the host node before any content is added. If that fails,
            // nothing is emitted for the proxy.
            if (!TryProcessFaqProxySkin(proxyFile, proxyModel.Skin, proxyHostNode))
            {
                return 0;
            }

            if (proxyModel.SortAlphabetically)
                MicroContentHelper.OrderByPhraseInPlace(microContentDocs);

            if (!String.IsNullOrEmpty(proxyModel.ProxyTitle))
            {
                var proxyTitle = proxyHostNode.AddChild("div");
                proxyTitle.AddClass("proxy-title");
                proxyTitle.InnerText = proxyModel.ProxyTitle;
            }

            // Captured before the loop because the deferred actions run later, during host
            // processing. They reuse the current topic's stylesheet settings and the target's
            // master stylesheet and override flag.
            var currentTopicStylesheets = ((CatapultTopicFile)CurrentSourceFile).Stylesheets;
            var currentTopicOnlyLocalStylesheets = ((CatapultTopicFile)CurrentSourceFile).OnlyLocalStylesheets;
            var masterStylesheet = Project.GetMasterStylesheetUrl(Target) as Url;
            var overrideMasterStylesheets = Project.GetLocalStylesheetOverride(Target);

            foreach (var microContent in microContentDocs)
            {
                var htmlMicroContent = proxyHostNode.AddChild("div");
                htmlMicroContent.SetAttributeString("class", "micro-content");
                XmlNodeWrapper.AppendChild(proxyHostNode, htmlMicroContent);

                var termContainer = htmlMicroContent.AddChild("div");
                termContainer.SetAttributeString("class", "micro-content-phrase");

                var termLabel = termContainer.AddChild("span");
                termLabel.InnerText = microContent.phrase;

                var definitionContainer = htmlMicroContent.AddChild("div");
                definitionContainer.SetAttributeString("class", "micro-response");

                // Topic linked from the micro content, if there is one. Its URL is made relative
                // to the temporary host file's folder so the link resolves from where the host
                // document lives.
                Url linkedTopicUrl = (Url)GetLinkedTopicUrlForFaqProxy(microContent.topicFile.SourceUrl);
                if (linkedTopicUrl != null)
                {
                    var linkedTopicTitle = GetTopicTitle(linkedTopicUrl);
                    linkedTopicUrl.MakeRelative(proxyFile.SourceUrl.ToFolder());
                    AddFaqLinkedTopicUrl(htmlMicroContent, linkedTopicUrl, linkedTopicTitle);
                }

                // The action stored on this node runs with the box created for it while the host
                // is processed, and it renders the micro content topic in place.
                var definitionContent = definitionContainer.AddChild("customProcessingNode");
                CustomProcessingBox.AssignProcessingAction(definitionContent, (processableBox) =>
                {
                    var file = microContent.topicFile;
                    var styleSheetUrls = file.Stylesheets;
                    CssStylesheetLinkList styleSheetLinks = new CssStylesheetLinkList();
                    // Stylesheet links already in the micro content topic are collected and their
                    // link nodes removed, so that only the list assembled below gets attached.
                    CssStylesheetLinkList.CollectHtmlStylesheets(file.SourceUrl, file.Document.DocumentElement, null, StylesheetType.Css, styleSheetLinks);

                    foreach (CssStylesheetLink styleSheetLink in styleSheetLinks)
                    {
                        var styleSheetNode = styleSheetLink.XmlNode;
                        if (styleSheetNode != null && styleSheetNode.ParentNode != null)
                            styleSheetNode.ParentNode.RemoveChild(styleSheetNode);
                    }

                    // Builds the stylesheet list in order. Example: a host topic not limited to
                    // local sheets, with no override, gives [master]. If
                    // AllowMicroContentStylesheets is set and the micro topic is limited to local
                    // sheets, its own sheets are then appended, giving [master, its sheets].
                    UrlList microContentStyles = new UrlList();

                    //by default the FAQ proxy will ignore the local and master stylesheets on the micro content topic, so we want to add the
                    //current topic stylesheets
                    if (!currentTopicOnlyLocalStylesheets)
                    {
                        if (masterStylesheet != null)
                            microContentStyles.Add(masterStylesheet);
                    }

                    // When the target overrides master stylesheets or the host topic uses only
                    // local sheets, the host topic's own stylesheets are added, skipping
                    // duplicates.
                    if (overrideMasterStylesheets || currentTopicOnlyLocalStylesheets)
                    {
                        foreach (Url url in currentTopicStylesheets)
                        {
                            microContentStyles.AddUnique(url);
                        }
                    }

                    //if the proxy allows the micro content topic's stylesheets then ...
                    if (proxyModel.AllowMicroContentStylesheets)
                    {
                        var onlyLocalStylesheets = file.OnlyLocalStylesheets;
                        if (!onlyLocalStylesheets && masterStylesheet != null)
                        {
                            // Removing and then adding moves the master stylesheet to the end of
                            // the list rather than listing it twice.
                            microContentStyles.Remove(masterStylesheet);
                            microContentStyles.Add(masterStylesheet);
                        }

                        if (overrideMasterStylesheets || onlyLocalStylesheets)
                        {
                            // The same move-to-end is applied to the micro content topic's own
                            // stylesheets, so they follow everything added for the host topic.
                            microContentStyles.RemoveUrls(styleSheetUrls);
                            microContentStyles.AddRange(styleSheetUrls);
                        }
                    }

                    // Attaches the assembled list and marks the document element with
                    // onlyLocalStylesheets=true, since the list already names every sheet to use.
                    file.AcquireStylesheetLinks(file.BaseUrl, microContentStyles, true);
                    file.Document.DocumentElement.SetTorbeTraAttribute("onlyLocalStylesheets", true);

                    try
                    {
                        //copying body stuff into micro-content-reveal box
                        ProxyBoxOfPrimaryProcessingDocument = processableBox.ParentBox;
                        ProcessTopic(file);
                    }
                    finally
                    {
                        ProxyBoxOfPrimaryProcessingDocument = box;
                    }
                });
            }

            try
            {
                //Processing the host document
                ProxyBoxOfPrimaryProcessingDocument = box;
                ProcessTopic(proxyFile);
            }
            finally
            {
                ProxyBoxOfPrimaryProcessingDocument = null;
            }

            return 1;
        }

        /// <summary>
        /// Runs once chapters exist. For each topic with a relationships proxy that has a chapter,
        /// it reloads the processed copy, rebuilds the box layout to find the proxy boxes, and
        /// fills each proxy's placeholder paragraph with generated markup. These are skipped
        /// silently: topics without a chapter entry, proxy boxes with another mc-proxy value,
        /// proxies with no relationships, and placeholders not found in the chapter body.
        /// </summary>
        protected void ProcessRelationshipsProxies()
        {
            if (TopicsWithRelationshipsProxies.Count == 0)
                return;

            foreach (IUrl proxyFileSourceUrl in TopicsWithRelationshipsProxies.Values)
            {
                if (mTopic2ChapterMap.ContainsKey(proxyFileSourceUrl.ToPathOnly()))
                {
                    // The processed copy is read by direct lookup, so one must exist for every
                    // topic in the chapter map.
                    IUrl processedTopicCopy = ProcessedTopicCopies[proxyFileSourceUrl.ToPathOnly()];
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(processedTopicCopy.ToFileSystemPath());
                    using (BoxDocumentCompiler boxCompiler = CreateBoxDocumentCompiler(xmlDocument))
                    {
                        MsWordDocument proxyChapter = mTopic2ChapterMap[proxyFileSourceUrl.ToPathOnly()];
                        var proxyBody = proxyChapter.AcquireBody();
                        foreach (IBox box in boxCompiler.BoxLayout.ProxyBoxes)
                        {
                            if (box.GetStyle().LookupString("mc-proxy", null) != "relationships")
                                continue;
                            Dictionary<string, UrlList> rellinks = new Dictionary<string, UrlList>();
                            // Relationships are collected afresh for each proxy box into a new
                            // dictionary keyed by relationship type.
                            CollectRelationships(proxyFileSourceUrl, rellinks);
                            if (rellinks.Count == 0)
                                continue;
                            string proxyHolderAttr = box.SourceElement.GetAttributeString("relationshipsProxyHolder", null);
                            // The placeholder paragraph is matched by the relationshipsProxyHolder
                            // value that the proxy's source element carries.
                            XmlNode paraNode = proxyBody.LookupDescendantWithAttribute("w:p", "relationshipsProxyHolder", proxyHolderAttr);
                            if (paraNode == null)
                                continue;
                            GenerateRelationshipsMarkup(proxyChapter, box, paraNode, rellinks);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After the placeholder paragraph, inserts a heading paragraph for each relationship type,
        /// followed by one item paragraph per related topic holding its title, a tab and a PAGEREF
        /// field. Each new paragraph goes after the previous one through currentNode, so the output
        /// follows the order of the dictionary and URL lists. When tracked changes are preserved
        /// and change data exists for the placeholder's change ids, each paragraph's content is
        /// wrapped in an annotation. Chapters that received topic anchors are saved at the end, and
        /// so is the proxy chapter.
        /// </summary>
        protected void GenerateRelationshipsMarkup(MsWordDocument proxyChapter, IBox proxyBox, XmlNode parent,
            Dictionary<string, UrlList> rellinks)
        {
            XmlNode pendingChange = null;
            bool deleted = false;

            string changeId = parent.GetAttributeString("TorbeTra:changeId", "");
            string changeTopicId = parent.GetAttributeString("TorbeTra:changeTopicId", "");
            Dictionary<string, XmlNode> pendingChanges = null;

            XmlNode currentNode = parent;
            // The page number format is looked up once from the placeholder and used in every
            // PAGEREF field below.
            string numFormat = FindPageNumFormat(parent);

            List<MsWordDocument> touchedChapters = new List<MsWordDocument>();
            foreach (KeyValuePair<string, UrlList> kvp in rellinks)
            {
                if (kvp.Value.Count == 0)
                    continue;

                // Works as an any-check: a type gets a heading only if at least one of its URLs is
                // included in the TOC. The loop stops at the first hit, so count ends as 0 or 1.
                int count = 0;
                foreach (Url relurl in kvp.Value)
                {
                    if (IncludedInToc(relurl))
                    {
                        count++;
                        break;
                    }
                }

                if (count > 0)
                {
                    var headingIS = GetInheritedStyle(proxyBox, proxyBox.Layout.EditorBehavior.relationshipsHeadingTag, kvp.Key, CssSkipLocalStyle.Before);
                    proxyChapter.BoxDirection = proxyBox.CachedStyle.Direction == CssDirection.Rtl ? CssDirection.Rtl : CssDirection.Ltr;
                    XmlNode headingPara = proxyChapter.AddParagraphAfter(currentNode, headingIS);

                    // mCurrentParagraph keeps the w:p itself, while headingPara may be pointed
                    // below to the aml:content inside an annotation.
                    mCurrentParagraph = headingPara;
                    if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes)
                    {
                        if (ProjectChangeData != null && ProjectChangeData.TryGetValue(changeTopicId, out pendingChanges)
                            && pendingChanges != null && pendingChanges.TryGetValue(changeId, out pendingChange))
                        {
                            // deleted is passed by reference to InsertDeleteCheck and is not reset
                            // between paragraphs here. When set, text is written as deleted text
                            // instead of a normal run.
                            headingPara = proxyChapter.AppendAnnotationTag(pendingChange, headingPara, InsertDeleteCheck(pendingChange, ref deleted));
                            headingPara = proxyChapter.AddElement(headingPara, "aml:content");
                        }
                    }

                    if (deleted)
                        proxyChapter.AddDelText(headingPara, GetLanguageSkinStyleProperty(headingIS, "mc-label"));
                    else
                        proxyChapter.AddRun(headingPara, GetLanguageSkinStyleProperty(headingIS, "mc-label"), null);


                    // Only the placeholder carries relationshipsProxyHolder, so it is removed
                    // once, after the first heading has been placed after it. Later headings
                    // follow item paragraphs instead.
                    if (currentNode.GetAttributeString("relationshipsProxyHolder") != null)
                        currentNode.ParentNode.RemoveChild(currentNode);
                    // Continues from the w:p, not from an aml:content child, so the next paragraph
                    // becomes a sibling in the body.
                    currentNode = mCurrentParagraph;

                    var itemIs = GetInheritedStyle(proxyBox, proxyBox.Layout.EditorBehavior.relationshipsItemTag, kvp.Key, CssSkipLocalStyle.Before);
                    foreach (Url relurl in kvp.Value)
                    {
                        IUrl wordsLink = null;
                        // A related topic with no Word link is logged as warning 40016 and gets no
                        // item; its heading has already been written.
                        if (!mWordDocLinkMap.TryGetValue(relurl, out wordsLink))
                        {
                            LogEntry entry = new LogEntry();
                            entry.ErrorID = 40016;
                            entry.Subsystem = StringResources.Get(63, "Relationships Proxy Compiler");
                            entry.Message = StringResources.Get(64, "Unresolved link to related topic. Topic may not be included in the output.");
                            entry.File = relurl.ToFileSystemPath();
                            LogWarning(entry);
                            continue;
                        }

                        XmlNode liNode = proxyChapter.AddParagraphAfter(currentNode, itemIs);
                        mCurrentParagraph = liNode;
                        if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes)
                        {
                            if (ProjectChangeData != null && ProjectChangeData.TryGetValue(changeTopicId, out pendingChanges)
                                && pendingChanges != null && pendingChanges.TryGetValue(changeId, out pendingChange))
                            {
                                liNode = proxyChapter.AppendAnnotationTag(pendingChange, liNode, InsertDeleteCheck(pendingChange, ref deleted));
                                liNode = proxyChapter.AddElement(liNode, "aml:content");
                            }
                        }
                        // Without an item style, a default right-aligned tab with a dot leader is
                        // added at position 9000. w:pos is measured in twentieths of a point, so
                        // this is 450 pt, or 6.25 inches.
                        if (itemIs == null)
                        {
                            XmlNode paraProps = proxyChapter.AddElement(liNode, "w:pPr");
                            XmlNode tabs = proxyChapter.AddElement(paraProps, "w:tabs");
                            XmlNode tabStop = proxyChapter.AddElement(tabs, "w:tab");
                            proxyChapter.SetAttribute(tabStop, "w:val", "right");
                            proxyChapter.SetAttribute(tabStop, "w:leader", "dot");
                            proxyChapter.SetAttribute(tabStop, "w:pos", "9000");
                        }

                        XmlNode topicParaNode = null;
                        // The first time a topic appears here, a topic anchor is added at its
                        // start paragraph and the entry is removed so it is not anchored again.
                        // Its chapter is remembered so it can be saved.
                        if (mTopic2StartParagraphMap.TryGetValue(relurl, out topicParaNode))
                        {
                            MsWordDocument chapterEntry = mTopic2ChapterMap[relurl.ToPathOnly()];
                            AddTopicAnchor(chapterEntry, relurl, topicParaNode);
                            mTopic2StartParagraphMap.Remove(relurl);
                            if (!touchedChapters.Contains(chapterEntry))
                                touchedChapters.Add(chapterEntry);
                        }

                        if (deleted)
                            proxyChapter.AddDelText(liNode, GetTopicTitle(relurl));
                        else
                            proxyChapter.AddRun(liNode, GetTopicTitle(relurl), null);
                        proxyChapter.AddTabChar(liNode);
                        // Example: fragment "abc" with format ARABIC gives " PAGEREF abc \h \*
                        // ARABIC ". The \h switch makes Word show the result as a link to the
                        // bookmark.
                        string pageRef = String.Format(" PAGEREF {0} \\h \\* {1} ", wordsLink.PlainFragment, numFormat);
                        proxyChapter.AddSimpleField(liNode, pageRef, null);
                        currentNode = mCurrentParagraph;

                    }
                }
            }

            foreach (MsWordDocument chapter in touchedChapters)
                chapter.Save();
            proxyChapter.Save();
        }

        /// <summary>
        /// Writes a field into the current paragraph as a begin char, the page-count field code and
        /// an end char, in that order. Returns the parent of the last node the field code produced.
        /// </summary>
        protected XmlNode ProcessPageCountXrefFormat(StringSimpleBox box)
        {
            mCurrentChapter.AddBeginFieldChar(mCurrentParagraph);
            XmlNode lastFieldNode = mCurrentChapter.AddPageCountFieldCode(mCurrentParagraph, mPageNumberFormat, false, box.CachedStyle);
            mCurrentChapter.AddEndFieldChar(mCurrentParagraph);
            return lastFieldNode.ParentNode;
        }

        /// <summary>
        /// Writes a PAGEREF field for a cross reference shown in the page-ref format. The href is
        /// resolved against the layout base URL and the source document path. If mHtml2WordMap
        /// already holds a paragraph for the href's node path in the destination topic, a bookmark
        /// is added there and the field points to it. Otherwise the field text is the destination
        /// URL, the node path is stored in tempnodepath, and the field is queued in
        /// mPendingCSPageRefs to be resolved later. A screen tip on the link only triggers warning
        /// 110001.
        /// </summary>
        protected XmlNode ProcessPageRefXrefFormat(StringSimpleBox box)
        {
            XmlNode pageRefField = null;
            IBox xrefBox = box.NearestCrossReferenceBoxIncludingSelf;
            if (xrefBox != null)
            {
                string targetFile = xrefBox.SourceElement.GetAttributeString("href");
                string targetNodePath = xrefBox.SourceElement.GetAttributeString("nodepath");

                if (!String.IsNullOrEmpty(xrefBox.SourceElement.GetAttributeString("title")))
                {
                    LogEntry warning = new LogEntry();
                    warning.ErrorID = 110001;
                    warning.Subsystem = mSubsystemUIString;
                    warning.Message = StringResources.Get(69, "Screen tip detected in a cross-reference link. Screen tips for cross references are not supported in MS Word output.");
                    warning.File = xrefBox.Layout.BoxDocument.SourceUrl.ToFileSystemPath();
                    LogWarning(warning);
                }

                if (targetFile != null)
                {
                    Dictionary<string, XmlNode> anchorMap = null;

                    Url link = new Url(targetFile, UrlParseOptions.None, UriKind.RelativeOrAbsolute);
                    IUrl sourceLink = box.Layout.BoxDocument.SourceUrl.ToPathOnly();
                    IUrl destinationLink = link.ToResolved(box.Layout.BaseUrl, sourceLink).ToPathOnly();

                    if (mHtml2WordMap.ContainsKey(destinationLink))
                        anchorMap = mHtml2WordMap[destinationLink];

                    if (targetNodePath != null && anchorMap != null && anchorMap.ContainsKey(targetNodePath))
                    {
                        XmlNode paraNode = anchorMap[targetNodePath];
                        // The bookmark name is "_Ref" plus the string hash of href followed by
                        // node path, for example "_Ref-1234567". The same href and node path give
                        // the same name within one run, so repeated references share a bookmark.
                        string bookmarkName = targetFile + targetNodePath;
                        // create a bookmark name from hashcode
                        string hashedBookmarkName = "_Ref" + bookmarkName.GetHashCode().ToString();
                        mTopic2ChapterMap[destinationLink.ToPathOnly()].AddBookmark(paraNode, hashedBookmarkName);
                        // Add the PAGEREF field with the named bookmark name as is
                        string pageRefFieldCode = " PAGEREF " + hashedBookmarkName + " \\h  \\* MERGEFORMAT ";
                        // The second argument is true here and false in
                        // ProcessPageNumberXrefFormat. Apart from the pending list used, that is
                        // the only difference between the two field kinds.
                        pageRefField = AddPageRefMarkup(pageRefFieldCode, true);
                    }
                    else
                    {
                        pageRefField = AddPageRefMarkup(destinationLink.ToString(), true);
                        pageRefField.SetAttribute("tempnodepath", targetNodePath);
                        mPendingCSPageRefs.Add(pageRefField);
                    }
                }
            }
            return pageRefField.FirstChild;
        }

        /// <summary>
        /// Resolves the target the same way as ProcessPageRefXrefFormat, but builds the field with
        /// false as the second argument to AddPageRefMarkup and queues unresolved fields in
        /// mPendingPageRefs.
        /// </summary>
        protected XmlNode ProcessPageNumberXrefFormat(StringSimpleBox box)
        {
            XmlNode pageRefField = null;
            IBox xrefBox = box.NearestCrossReferenceBoxIncludingSelf;
            if (xrefBox != null)
            {
                string targetFile = xrefBox.SourceElement.GetAttributeString("href");
                string targetNodePath = xrefBox.SourceElement.GetAttributeString("nodepath");

                if (!String.IsNullOrEmpty(xrefBox.SourceElement.GetAttributeString("title")))
                {
                    LogEntry warning = new LogEntry();
                    warning.ErrorID = 110001;
                    warning.Subsystem = mSubsystemUIString;
                    warning.Message = StringResources.Get(70, "Screen tip detected in a cross-reference link. Screen tips for cross references are not supported in MS Word output.");
                    warning.File = xrefBox.Layout.BoxDocument.SourceUrl.ToFileSystemPath();
                    LogWarning(warning);
                }

                if (targetFile != null)
                {
                    Dictionary<string, XmlNode> anchorMap = null;

                    Url link = new Url(targetFile, UrlParseOptions.None, UriKind.RelativeOrAbsolute);
                    IUrl sourceLink = box.Layout.BoxDocument.SourceUrl.ToPathOnly();
                    IUrl destinationLink = link.ToResolved(box.Layout.BaseUrl, sourceLink).ToPathOnly();
                    if (mHtml2WordMap.ContainsKey(destinationLink))
                        anchorMap = mHtml2WordMap[destinationLink];

                    if (targetNodePath != null && anchorMap != null && anchorMap.ContainsKey(targetNodePath))
                    {
                        XmlNode paraNode = anchorMap[targetNodePath];
                        string bookmarkName = targetFile + targetNodePath;
                        // create a bookmark name from hashcode
                        string hashedBookmarkName = "_Ref" + bookmarkName.GetHashCode().ToString();
                        mTopic2ChapterMap[destinationLink.ToPathOnly()].AddBookmark(paraNode, hashedBookmarkName);
                        // Add the PAGEREF field with the named bookmark name as is
                        string pageRefFieldCode = " PAGEREF " + hashedBookmarkName + " \\h  \\* MERGEFORMAT ";
                        pageRefField = AddPageRefMarkup(pageRefFieldCode, false);
                    }
                    else
                    {
                        pageRefField = AddPageRefMarkup(destinationLink.ToString(), false);
                        pageRefField.SetAttribute("tempnodepath", targetNodePath);
                        mPendingPageRefs.Add(pageRefField);
                    }
                }
            }
            return pageRefField.FirstChild;
        }

        /// <summary>
        /// For each topic with mini-TOC proxies that has a chapter, reloads the processed copy,
        /// lays it out again and generates a mini TOC at each mini-toc proxy's placeholder
        /// paragraph. Styles are set up only once, from the first mini-toc proxy with a valid depth
        /// across all topics. For each proxy, the holder paragraph and the start and end depths are
        /// stored in fields, which GenerateMiniTocMarkup then reads.
        /// </summary>
        protected void ProcessMiniTocProxies()
        {
            if (TopicsWithMiniTocProxies.Count == 0)
                return;

            bool miniTocSetup = false;
            foreach (IUrl proxyFileSourceUrl in TopicsWithMiniTocProxies.Values)
            {
                if (!mTopic2ChapterMap.ContainsKey(proxyFileSourceUrl.ToPathOnly()))
                    continue;

                IUrl processedTopicCopy = ProcessedTopicCopies[proxyFileSourceUrl.ToPathOnly()];
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(processedTopicCopy.ToFileSystemPath());
                mMiniTocProxyChapter = mTopic2ChapterMap[proxyFileSourceUrl.ToPathOnly()];
                var proxyBody = mMiniTocProxyChapter.AcquireBody();
                using (BoxDocumentCompiler boxCompiler = CreateBoxDocumentCompiler(xmlDocument))
                {
                    foreach (IBox box in boxCompiler.BoxLayout.ProxyBoxes)
                    {
                        // Direction is set for every proxy box, before the mc-proxy check. It is
                        // right-to-left when the nearest block has RTL content or the box's style
                        // direction is RTL.
                        mMiniTocProxyChapter.BoxDirection = box.NearestBlockBox.HasRTL || box.CachedStyle.Direction == CssDirection.Rtl ? CssDirection.Rtl : CssDirection.Ltr;
                        if (box.GetStyle().LookupString("mc-proxy", null) != "mini-toc")
                            continue;

                        if (!Int32.TryParse(box.GetStyle().LookupInheritedString("mc-toc-depth"), out mMiniTocEndDepth))
                        {
                            LogEntry entry = new LogEntry();
                            entry.ErrorID = 40004;
                            entry.Subsystem = mSubsystemUIString;
                            entry.Message = StringResources.Get(1, "Mini-TOC proxy does not have the depth properly set. This proxy will be skipped.");
                            entry.File = proxyFileSourceUrl.ToFileSystemPath();
                            LogWarning(entry);
                            continue;
                        }
                        if (!miniTocSetup)
                        {
                            SetupMiniTocStyles(box, mMiniTocProxyChapter);
                            miniTocSetup = true;
                        }
                        var proxyHolderGuid = box.SourceElement.GetAttributeString("miniTocProxyHolder");
                        // Proxies with no holder id, or whose holder paragraph is not in the
                        // chapter body, are skipped without a warning.
                        if (String.IsNullOrEmpty(proxyHolderGuid))
                            continue;

                        mMiniTocHolder = proxyBody.LookupDescendantWithAttribute("w:p", "miniTocProxyHolder", proxyHolderGuid);
                        if (mMiniTocHolder == null)
                            continue;

                        mMiniTocStartDepth = 1;


                        // Climbs from the placeholder to the block directly under w:body or
                        // wx:sect, so a placeholder nested inside another block is measured from
                        // its outer block.
                        XmlNode topBlock = mMiniTocHolder, topBlockParent = mMiniTocHolder.ParentNode;
                        while (topBlockParent.Name != "w:body" && topBlockParent.Name != "wx:sect")
                        {
                            topBlock = topBlockParent;
                            topBlockParent = topBlock.ParentNode;
                        }
                        // Scans earlier top-level blocks backward. The first one with a w:pStyle
                        // found in TocHeadings gives the start depth, so the nearest preceding
                        // heading wins. Example: a preceding paragraph whose style maps to 2 gives
                        // start depth 2; if none is found, the depth stays 1.
                        for (var previousBlock = topBlock.PreviousSibling; previousBlock != null; previousBlock = previousBlock.PreviousSibling)
                        {
                            var styleElem = previousBlock.LookupDecendant("w:pStyle");
                            if (styleElem == null)
                                continue;
                            var styleName = mMiniTocProxyChapter.GetAttribute(styleElem, "val");
                            int headingDepth;
                            if (mMiniTocProxyChapter.TocHeadings.TryGetValue(styleName, out headingDepth))
                            {
                                mMiniTocStartDepth = headingDepth;
                                break;
                            }
                        }
                        GenerateMiniTocMarkup();
                    }
                }
            }

        }

        #endregion

    }
}
