using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.AppKit;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.EchoFlareIntegrationKit;
using TELTATRO.MimicFlareIntegrationKit;
using TELTATRO.MsWordKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlTextApi;

namespace TELTATRO.CatapultCompilerMsWordKit
{
    /// <summary>
    /// Used by <see cref="MsWordCompileTaskController"/> to produce a proprietary Word Document from
    /// source topics. An instance of this type manages the overall process of creating the Word document,
    /// inputting source html, and orchestrating output.
    /// </summary>
    public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
    {
        // --------------------------------------------------------------------------------
        //
        /// <summary>
        /// Manage hyperlinks: resolve jump targets, create external links. Handle support for Catapult Markup hyperlinks for Mimic and Echo.
        /// </summary>
        /// 
        protected void ProcessHyperlink(IBox box, string href)
        {
            var url = new Url(href, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);

            // Logging
            if (url.IsEmpty)
            {
                // The warning names the topic file without its fragment, so every link from one
                // topic reports the same file path.
                var errorUrl = new Url(box.SourceElement.OwnerDocument.BaseURI, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
                errorUrl.Fragment = "";

                var logEntry = new LogEntry();
                logEntry.ErrorID = 40027;
                logEntry.Subsystem = mSubsystemUIString;
                logEntry.Message = string.Format(StringResources.Get(6, "Malformed hyperlink: \"{0}\" in topic: {1}"), href, errorUrl.ToFileSystemPath());
                logEntry.File = errorUrl.ToFileSystemPath();
                LogWarning(logEntry);
            }


            // Capture the title attribute from the link img element, if available.
            string title = XmlNodeWrapper.GetAttributeString(box.SourceElement, "title");
            // A title on a child image takes precedence over the link's own title, even when the
            // image's title is empty.
            XmlNode imgNode = XmlNodeWrapper.LookupChild(box.SourceElement, HtmlTag.kHtmlImg);
            if (imgNode != null)
            {
                string imgTitle = XmlNodeWrapper.GetAttributeString(imgNode, "title");
                if (imgTitle != null)
                {
                    title = imgTitle;
                }
            }

            // -- Mimic -- Handling Flare .movie content.

            if (MimicCompilerClient.HandlesLink(url))
            {
                var errorUrl = new Url(box.SourceElement.OwnerDocument.BaseURI, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
                errorUrl.Fragment = "";

                var logEntry = new LogEntry();
                logEntry.ErrorID = 40002;
                logEntry.Subsystem = mSubsystemUIString;
                logEntry.Message = string.Format(StringResources.Get(41, "Mimic Movie link detected. These should be conditionalized out for Print targets."), href, errorUrl.ToFileSystemPath());
                logEntry.File = errorUrl.ToFileSystemPath();
                LogWarning(logEntry);
            }


            // -- Echo -- Handling Flare .echoaudio content.

            if (EchoCompilerClient.HandlesLink(url))
            {
                var errorUrl = new Url(box.SourceElement.OwnerDocument.BaseURI, UrlParseOptions.Default, UriKind.RelativeOrAbsolute);
                errorUrl.Fragment = "";

                var logEntry = new LogEntry();
                logEntry.ErrorID = 40001;
                logEntry.Subsystem = mSubsystemUIString;
                logEntry.Message = string.Format(StringResources.Get(42, "Echo Audio link detected. These should be conditionalized out for Print targets."), href, errorUrl.ToFileSystemPath());
                logEntry.File = errorUrl.ToFileSystemPath();
                LogWarning(logEntry);
            }

            // -- /Echo


            if (url.Scheme.Equals("javascript") ||
                url.Scheme.Equals("https") ||
                url.Scheme.Equals("http") ||
                url.Scheme.Equals("file") ||
                url.Scheme.Equals("ftp") ||
                url.Scheme.Equals("gopher") ||
                url.Scheme.Equals("mailto") ||
                MimicCompilerClient.HandlesLink(url) ||
                EchoCompilerClient.HandlesLink(url))
            {
                // External or move links. Replicate external links here.
                XmlNode link = mCurrentChapter.AddHyperlink(mCurrentParagraph, url.ToString(), null, title);

                // AddHyperlink can return null. In that case the children are written into the
                // unchanged current paragraph and no state is pushed.
                XmlNode savedParagraph = null;
                if (link != null)
                {
                    ++mInSpan;
                    mBlockStack.Push(link);
                    savedParagraph = mCurrentParagraph;
                    mCurrentParagraph = link;
                }

                ProcessTopicLayoutChildren(box, null);

                if (mDivTable > 0)
                {
                    mCurrentParagraph = mBlockStack.Peek();
                    mBlockStack.Pop();
                }

                if (link != null)
                {
                    --mInSpan;
                    if (mDivTable == 0)
                    {
                        CloseParagraph();
                    }
                    mCurrentParagraph = savedParagraph;
                }
                return;
            }

            // Look up anchor point for topic link, or mark link for later processing.
            XmlNode targetNode = null;

            // Relative topic paths are made absolute against the folder of the current topic, so
            // that they match the absolute keys of the topic maps. For example, "b.htm" in
            // "/p/t/a.htm" becomes "/p/t/b.htm".
            if (!url.IsEmpty && !string.IsNullOrEmpty(url.PlainPath))
            {
                // Does not have a fragment and could be a topic link.  Make the url absolute so it can be looked up in
                // the table of topics
                url = url.ToAbsolute(box.Layout.BoxDocument.SourceUrl.ToFolder());
            }
            else if (url.IsAnchorName)
            {
                string fragment = url.Fragment;
                url = new Url(box.Layout.BoxDocument.SourceUrl);
                url.Fragment = fragment;
            }

            // A topic's start paragraph is in this map only until its anchor is emitted. The first
            // link to it adds the anchor and records the local target, and later links find it in
            // mWordDocLinkMap instead.
            if (mTopic2StartParagraphMap.TryGetValue(url, out targetNode) == true)
            {
                // Add the anchor to the section of the chapter where the topic is located
                MsWordDocument chapter = mTopic2ChapterMap[url.ToPathOnly()];
                string name = AddTopicAnchor(chapter, url, targetNode);

                // Remove the target node from the list, so that we don't add 
                // multiple anchors for the same topic.
                mTopic2StartParagraphMap.Remove(url);

                // Create the local file link from the source link
                Url localUrl = new Url(mCurrentChapter.SourceUrl);
                localUrl.Fragment = name;
                localUrl.Extension = mOutfile.Extension;
                // The first recorded local target for a source url wins, so later links never
                // overwrite it.
                if (mWordDocLinkMap.ContainsKey(url) == false)
                {
                    mWordDocLinkMap[url] = localUrl; // saves all links in a hash table by key
                }
            }
            else if (!url.IsEmpty)
            {
                // The target topic has not been placed yet, or its anchor already exists. The url
                // is queued so it can be resolved later against topic start paragraphs.
                mPendingTopicAnchors.Add(url);
            }

            XmlNode internalLink = null;

            // Links to another file keep their full url and are recorded in mPendingLinks, so they
            // can be rewritten once every target's local location is known.
            if (!url.IsEmpty && !string.IsNullOrEmpty(url.PlainPath))
            {
                internalLink = mCurrentChapter.AddHyperlink(mCurrentParagraph, url.ToString(), null, title);
                mPendingLinks.Add(internalLink);
            }
            else if (!url.IsEmpty && url.Fragment.Length > 0)
            {
                // Substring(1) drops the leading '#', which Fragment includes, so "#top" becomes
                // the bookmark name "top".
                internalLink = mCurrentChapter.AddHyperlink(mCurrentParagraph, null, url.Fragment.Substring(1), title);
            }

            // While the hyperlink node is the current paragraph, child text runs are written
            // inside the link. The previous paragraph is saved so it can be restored afterwards.
            XmlNode previousParagraph = null;
            if (internalLink != null)
            {
                ++mInSpan;
                mBlockStack.Push(internalLink);
                previousParagraph = mCurrentParagraph;
                mCurrentParagraph = internalLink;
            }

            ProcessTopicLayoutChildren(box, null);

            // Inside a div table, the paragraph pushed here is popped and becomes current again.
            // Outside one, the push is left on the stack.
            if (mDivTable > 0 && internalLink != null)
            {
                mCurrentParagraph = mBlockStack.Peek();
                mBlockStack.Pop();
            }

            // The span count and current paragraph are restored only when a link node was actually
            // created. When there was no link, the children were written directly into the
            // paragraph.
            if (internalLink != null)
            {
                --mInSpan;
                if (mDivTable == 0)
                {
                    CloseParagraph();
                }
                mCurrentParagraph = previousParagraph;
            }
        }

        /// <summary>
        /// Adjust the paragraph properties in the provided glossary style so that it is hidden from the style
        /// lists within the Word user interface. This keeps users from messing up the formatting for the
        /// generated glossary.
        /// </summary>
        /// <param name="box"></param>
        /// <param name="className"></param>
        protected void CreateGlossaryParagraphStyle(IBox box, string className)
        {
            CssInheritedStyle inheritedStyle = GetInheritedStyle(box, HtmlTag.kHtmlDiv, className, CssSkipLocalStyle.No);
            XmlNode styleNode = mGlossaryChapter.AcquireParagraphStyle(inheritedStyle, false);
            // Hidden from styles list in Word
            mGlossaryChapter.AddElement(styleNode, "w:semiHidden");
            // Get the glossary heading node
            XmlNode nameNode = mGlossaryChapter.LookupChild(styleNode, "w:name");
            // Set style name to the class attribute, to match the style to be used.
            mGlossaryChapter.SetAttribute(nameNode, "w:val", className);
            // Set styleId to class name for font inheritance
            mGlossaryChapter.SetAttribute(styleNode, WordConsts.kStyleId, className);
        }

        /// <summary>
        /// Generate the final glossary from the merged glossary terms.
        /// </summary>
        protected void ProcessFinalGlossary()
        {
            // If the document wasn't initialized during ProcessGlossaryProxy, emit no output.
            if (mGlossaryChapter == null)
            {
                // Don't process anything
                return;
            }

            LogLine(StringResources.Get(7, "Generating Final Glossary..."));

            // Sort the terms.
            List<KeyValuePair<string, string>> termList = new List<KeyValuePair<string, string>>();
            foreach (string term in MergedGlossaryFile.Term2EntryMap.Keys)
            {
                termList.Add(new KeyValuePair<string, string>(term, CatapultGlossaryFile.GetSortAs(MergedGlossaryFile.Term2EntryMap[term])));
            }

            StringSorter sort = new StringSorter(GetComputedLanguage(), CompareOptions.IgnoreKanaType | CompareOptions.StringSort);
            // Terms sort by their sort-as value when they have one, and by the term text
            // otherwise. The comparison uses the computed language and ignores kana type, so
            // entries of different kana types sort together.
            termList.Sort((x, y) =>
            {
                string sortX = string.IsNullOrEmpty(x.Value) ? x.Key : x.Value;
                string sortY = string.IsNullOrEmpty(y.Value) ? y.Key : y.Value;

                return sort.Compare(sortX, sortY);
            });

            //Setup headers
            string headingPrefix = string.Empty;
            string headingSuffix = string.Empty;

            //Determine heading position
            int headerPosIndex = mGlossaryHeadingFormat.IndexOf("{A}");
            // "{A}" is checked before "{a}", so a format that contains both gives upper-case
            // headings. With neither marker, headings default to upper case and have no prefix or
            // suffix.
            if (headerPosIndex >= 0)
            {
                mUpperHeadings = true;
            }
            else
            {
                headerPosIndex = mGlossaryHeadingFormat.IndexOf("{a}");
                if (headerPosIndex >= 0)
                {
                    mUpperHeadings = false;
                }
                else
                {
                    //Default to upper
                    mUpperHeadings = true;
                }
            }

            if (headerPosIndex >= 0)
            {
                //Parse Heading Pefix
                headingPrefix = mGlossaryHeadingFormat.Substring(0, headerPosIndex);
                //Parse heading suffix
                headingSuffix = mGlossaryHeadingFormat.Substring(headerPosIndex + 3);
            }


            // Place the cursor in the only glossary paragraph.
            // This paragraph is to serve as a template for all term/definiton
            // pairs, so we must not modify it in any way other than to
            // change the last definition XML.
            mCurrentParagraph = mGlossaryParagraph;


            bool firstPara = true;


            // Evaluate tracked change evidence.
            XmlNode changeNode = null;
            Dictionary<string, XmlNode> changeMap = new Dictionary<string, XmlNode>();
            bool isDelete = false;
            string changeId = XmlNodeWrapper.GetAttributeString(mGlossaryParagraph, "TorbeTra:changeId", "");
            string changeTopicId = XmlNodeWrapper.GetAttributeString(mGlossaryParagraph, "TorbeTra:changeTopicId", "");

            XmlNode insertionTargetParagraph = mCurrentParagraph;
            // The tracked-change wrapper is applied only when the proxy paragraph carries change
            // ids that resolve to a change node in the project change data. When they don't,
            // changeNode stays null and every paragraph is written plainly.
            if (this.Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
                && this.ProjectChangeData != null
                && this.ProjectChangeData.TryGetValue(changeTopicId, out changeMap) == true
                && changeMap != null
                && changeMap.TryGetValue(changeId, out changeNode) == true)
            {
                // Append required annotation tag.  The XML emitted from compiling the box tree will be added to the inner content tag.
                XmlNode annotationTag = mGlossaryChapter.AppendAnnotationTag(changeNode, mCurrentParagraph, InsertDeleteCheck(changeNode, ref isDelete));
                // Runs go into the annotation's content element rather than the paragraph, so the
                // text appears as a tracked change.
                insertionTargetParagraph = mGlossaryChapter.AddElement(annotationTag, WordConsts.kAMLTag_Content);
            }


            // Maintains a list of documents changed so that their modifications may be saved outside the loop.
            List<MsWordDocument> chapters = new List<MsWordDocument>();
            //Iterate through terms
            SetProgress2(0, termList.Count);
            foreach (KeyValuePair<string, string> entry in termList)
            {
                string term = entry.Key;

                IUrl targetUrl = null;

                XmlNode definition = MergedGlossaryFile.Term2EntryMap[term];

                string elementText = ProcessVariableText(term, Target);
                string linkText = CatapultGlossaryFile.GetDefinitionLink(definition);
                string innerText = CatapultGlossaryFile.GetDefinitionInnerText(definition);
                innerText = ProcessVariableText(innerText, Target);


                //Create new paragraph per paragraph after the first one
                if (firstPara == false)
                {
                    mCurrentParagraph = mGlossaryChapter.AddParagraphAfter(mCurrentParagraph);

                    // Setup the tracked changes stuff.
                    insertionTargetParagraph = mCurrentParagraph;
                    // Each new paragraph gets its own annotation wrapper, and isDelete is
                    // refreshed from the same change node every time.
                    if (changeNode != null)
                    {
                        XmlNode annotationTag = mGlossaryChapter.AppendAnnotationTag(changeNode, mCurrentParagraph, InsertDeleteCheck(changeNode, ref isDelete));
                        insertionTargetParagraph = mGlossaryChapter.AddElement(annotationTag, WordConsts.kAMLTag_Content);
                    }
                }

                if (firstPara)
                {
                    firstPara = false;
                }


                if (mGenerateGlossaryHeadings == true && string.IsNullOrEmpty(elementText) == false)
                {
                    // Determine heading value
                    string headingValue = GetIndexHeading((!string.IsNullOrEmpty(entry.Value)) ? entry.Value[0] : elementText[0]).ToUpperInvariant();

                    // If this is the first heading, or we haven't already created the heading, go ahead and create the heading.
                    if (mGeneratedGlossaryHeaders.Keys.Count == 0 ||
                        (_collator == null && !mGeneratedGlossaryHeaders.ContainsKey(headingValue)) ||
                        (_collator != null && !_collator.SameCollatedCharForLanguage(mGeneratedGlossaryHeaders.Keys.Last()[0], headingValue[0])))
                    {
                        // Record that we've generated the heading.
                        mGeneratedGlossaryHeaders[headingValue] = headingValue;

                        // Extract header letter if it was included.
                        string headerCharString = headingValue;


                        //Tweak header letter for casing
                        if (mUpperHeadings)
                        {
                            headerCharString = headerCharString.ToUpperInvariant();
                        }
                        else
                        {
                            headerCharString = headerCharString.ToLowerInvariant();
                        }

                        //Insert header using the prefix and suffix
                        headerCharString = string.Format("{0}{1}{2}", headingPrefix, headerCharString, headingSuffix);


                        // Update the paragraph style of the current paragraph to be the heading
                        // Add the properties element to the last paragraph if not present
                        XmlNode pProp = mGlossaryChapter.AddElement(insertionTargetParagraph, WordConsts.kPProperties);
                        // Add paragraph style
                        XmlNode pStyle = mGlossaryChapter.AddElement(pProp, WordConsts.kPStyle);
                        // Set the paragraph style to the heading style name
                        mGlossaryChapter.SetAttribute(pStyle, WordConsts.kWOrdVal, mGlossaryHeadingClass);

                        // Add heading content
                        if (isDelete)
                        {
                            mGlossaryChapter.AddDelText(insertionTargetParagraph, headerCharString);
                        }
                        else
                        {
                            mGlossaryChapter.AddRun(insertionTargetParagraph, headerCharString);
                        }

                        // Append a new paragraph to hold the element
                        mCurrentParagraph = mGlossaryChapter.AddParagraphAfter(mCurrentParagraph);

                        // Setup the tracked changes stuff.
                        insertionTargetParagraph = mCurrentParagraph;
                        if (changeNode != null)
                        {
                            XmlNode annotationTag = mGlossaryChapter.AppendAnnotationTag(changeNode, mCurrentParagraph, InsertDeleteCheck(changeNode, ref isDelete));
                            insertionTargetParagraph = mGlossaryChapter.AddElement(annotationTag, WordConsts.kAMLTag_Content);
                        }
                    }
                }

                // Add content to new Paragraph after the heading (if applicable)

                //Create term paragraph per entry in the glossary
                // Add the properties element to the last paragraph if not present
                XmlNode termProp = mGlossaryChapter.AddElement(insertionTargetParagraph, WordConsts.kPProperties);
                // Add paragraph style
                XmlNode termStyle = mGlossaryChapter.AddElement(termProp, WordConsts.kPStyle);
                // Set the paragraph style to the term style name
                mGlossaryChapter.SetAttribute(termStyle, WordConsts.kWOrdVal, mGlossaryTermClass);

                // Add term content
                if (isDelete)
                {
                    mGlossaryChapter.AddDelText(insertionTargetParagraph, elementText);
                }
                else
                {
                    mGlossaryChapter.AddRun(insertionTargetParagraph, elementText);
                }


                //Create definition paragraph per entry
                // Append a new paragraph to hold the element
                mCurrentParagraph = mGlossaryChapter.AddParagraphAfter(mCurrentParagraph);

                // Setup the tracked changes stuff.
                insertionTargetParagraph = mCurrentParagraph;
                if (changeNode != null)
                {
                    XmlNode annotationTag = mGlossaryChapter.AppendAnnotationTag(changeNode, mCurrentParagraph, InsertDeleteCheck(changeNode, ref isDelete));
                    insertionTargetParagraph = mGlossaryChapter.AddElement(annotationTag, WordConsts.kAMLTag_Content);
                }

                // Add the properties element to the last paragraph if not present
                XmlNode definitionProp = mGlossaryChapter.AddElement(insertionTargetParagraph, WordConsts.kPProperties);
                // Add paragraph style
                XmlNode definitionStyle = mGlossaryChapter.AddElement(definitionProp, WordConsts.kPStyle);
                // Set the paragraph style to the definition style name
                mGlossaryChapter.SetAttribute(definitionStyle, WordConsts.kWOrdVal, mGlossaryDefinitionClass);


                // Check for glossary text term
                if (string.IsNullOrEmpty(linkText) == false)
                {
                    targetUrl = MergedGlossaryFile.ResolveLocalLink(linkText, false);
                    // An entry whose definition topic is excluded from the build is skipped whole.
                    // The term paragraph and an empty definition paragraph, both already added,
                    // are left in place.
                    if (IncludeInBuild(targetUrl) == false)
                    {
                        string excludedOutput = string.Format(StringResources.Get(3, "Excluded from output:{0}."), IsCloudBuild ? linkText.ToString() : targetUrl.ToString());
                        LogLine(excludedOutput);
                        ExecContext.ThrowOnAborted();
                        IncProgress2(1);
                        continue;
                    }

                    IUrl wordUrl = null;
                    // A definition topic that no topic link reached has no local anchor yet. In
                    // that case a warning is logged and the definition paragraph stays empty.
                    if (mWordDocLinkMap.TryGetValue(targetUrl, out wordUrl) == true)
                    {
                        // If there are remaining references for the definition topic, emit those now, and pop the work from the map.
                        XmlNode definitionTopicNode = null;
                        // If the definition topic's anchor has not been emitted, it is added now,
                        // and that chapter is saved after the loop.
                        if (mTopic2StartParagraphMap.TryGetValue(targetUrl, out definitionTopicNode) == true)
                        {
                            // Add the anchor to the section of the chapter where the topic is located
                            MsWordDocument chapter = mTopic2ChapterMap[targetUrl.ToPathOnly()];
                            string name = AddTopicAnchor(chapter, targetUrl.ToUrl(), definitionTopicNode);

                            // Remove the target node from the list, so that we don't add
                            // multiple anchors for the same topic.
                            mTopic2StartParagraphMap.Remove(targetUrl);

                            // Indicate to save this file at the end (to cause the topic header anchor to be emitted), if not already scheduled.
                            if (chapters.Contains(chapter) == false)
                            {
                                chapters.Add(chapter);
                            }
                        }

                        // Add formulaic glossary text per assumption that all glossary topics are included in the output.
                        if (isDelete)
                        {
                            mGlossaryChapter.AddDelText(insertionTargetParagraph, StringResources.Get(29, "See definition on page "));
                        }
                        else
                        {
                            mGlossaryChapter.AddRun(insertionTargetParagraph, StringResources.Get(29, "See definition on page "));
                        }

                        // This builds a PAGEREF field to the topic's bookmark. The "1" is
                        // placeholder result text until Word updates the fields.
                        mGlossaryChapter.AddBeginFieldChar(insertionTargetParagraph);
                        mGlossaryChapter.AddPageRefFieldCode(insertionTargetParagraph, wordUrl.Fragment.Substring(1));
                        mGlossaryChapter.AddSeparateFieldChar(insertionTargetParagraph);
                        mGlossaryChapter.AddRun(insertionTargetParagraph, "1");
                        mGlossaryChapter.AddEndFieldChar(insertionTargetParagraph);

                        if (isDelete)
                        {
                            mGlossaryChapter.AddDelText(insertionTargetParagraph, ". ");
                        }
                        else
                        {
                            mGlossaryChapter.AddRun(insertionTargetParagraph, ". ");
                        }
                    }
                    else
                    {
                        LogEntry logEntry = new LogEntry();
                        logEntry.ErrorID = 110006;
                        logEntry.Subsystem = StringResources.Get(30, "Glossary Compiler");
                        logEntry.Message = StringResources.Get(9, "Unresolved link to glossary definition topic. Topic may not be included in the output.");
                        logEntry.File = targetUrl.ToFileSystemPath();

                        LogWarning(logEntry);
                    }
                }
                else
                {
                    if (isDelete)
                    {
                        mGlossaryChapter.AddDelText(insertionTargetParagraph, innerText);
                    }
                    else
                    {
                        mGlossaryChapter.AddRun(insertionTargetParagraph, innerText);
                    }
                }

                ExecContext.ThrowOnAborted();
                IncProgress2(1);
            }

            // Chapters that gained anchors are saved once each, after every term has been
            // processed.
            foreach (MsWordDocument chapter in chapters)
            {
                chapter.Save();
            }

            // Due to replicating the term/def paragraph on a per entry basis, be sure to save it since originally that was part of ProcessGlossaryProxy.
            mGlossaryChapter.Save();
        }


        /// <summary>
        /// Special handling for <see cref="VariableSetBodyName.GlossaryPage"/>.
        /// </summary>
        /// <param name="box"></param>
        /// <returns></returns>
        protected override int ProcessGlossaryProxy(IBox box)
        {
            // Capture the change node, if present from tracked-changes instrumentation.
            XmlNode changeNode = RetrieveChangeNode(box.SourceElement);

            //New paragraph no matter what to keep formatting sane
            mCurrentChapter.BoxDirection = box.CachedStyle.Direction == CssDirection.Rtl || box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
            CloseParagraph();

            //Store and cache section values
            mGlossaryChapter = mCurrentChapter;
            mGlossaryStylesheet = box.Layout.Stylesheet;
            // This empty paragraph is the template and insertion point that ProcessFinalGlossary
            // later fills. Until then, mGlossaryChapter being non-null is the signal that a
            // glossary page exists.
            mGlossaryParagraph = mCurrentChapter.AppendParagraph(null);

            // Store class names for the various glossary paragraph types
            mGlossaryTermClass = CatapultConsts.kGlossaryPageTermClass;
            mGlossaryDefinitionClass = CatapultConsts.kGlossaryPageDefinitionClass;
            mGlossaryHeadingClass = CatapultConsts.kGlossaryPageHeadingClass;

            // Create paragraph styles for the glossary paragraph types
            CreateGlossaryParagraphStyle(box, mGlossaryTermClass);
            CreateGlossaryParagraphStyle(box, mGlossaryDefinitionClass);
            CreateGlossaryParagraphStyle(box, mGlossaryHeadingClass);

            // Cache the computed attribute "mc-glossary-headings" 
            mGenerateGlossaryHeadings = box.GetStyle().LookupBool(CatapultConsts.kCpaGlossaryHeadings, true);

            // Cache the heading format to use
            CssInheritedStyle iStyle = GetInheritedStyle(box, HtmlTag.kHtmlDiv, mGlossaryHeadingClass, CssSkipLocalStyle.No);
            // When no heading format is set, headings are the plain upper-case letter.
            mGlossaryHeadingFormat = iStyle.Style.LookupString(CatapultConsts.kCpaHeadingFormat, "{A}");

            // The change ids are stored on the template paragraph so that ProcessFinalGlossary can
            // find the change node again after the topic has been processed.
            if (this.Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null)
            {
                // Insert the id and target, since tracked changes are now on the page, but were not likely
                // present before the compiler was invoked.
                string id = XmlNodeWrapper.GetAttributeString(changeNode, "TorbeTra:id", "");
                XmlNodeWrapper.SetAttributeString(mGlossaryParagraph, "TorbeTra:changeId", id, true);
                XmlNodeWrapper.SetAttributeString(mGlossaryParagraph, "TorbeTra:changeTopicId", CurrentTopicID.ToString(), true);
            }

            // Continue on
            return (int)ProxyReturnType.EnableAll;
        }

        /// <summary>
        /// Reserves the paragraph that receives the INDEX field once all keywords are known.
        /// </summary>
        protected override int ProcessIndexProxy(IBox box)
        {
            CloseParagraph();
            AssureChapter(box);

            mIndexChapter = mCurrentChapter;
            mIndexParagraph = mIndexChapter.AppendParagraph(null);
            mIndexRefSeparator = ", ";

            return (int)ProxyReturnType.EnableAll;
        }

        /// <summary>
        /// Writes an XE field for each term of the index keywords of the box (the keyword itself, or
        /// the keywords held in a variable).
        /// </summary>
        protected void ProcessKeyword(IBox box)
        {
            XmlNode source = box.SourceElement;
            IEnumerable<XmlNode> keywords = source.Name == "TorbeTra:keyword"
                ? new[] { source } : source.SelectNodes(".//*[name()='TorbeTra:keyword']").Cast<XmlNode>();

            foreach (XmlNode keyword in keywords)
            {
                string terms = XmlNodeWrapper.GetAttributeString(keyword, "term", null);
                if (string.IsNullOrEmpty(terms)) continue;

                AssureChapter(box);
                AssureParagraph(box, null);
                foreach (string term in new StringList(terms, 'K', false))
                    mCurrentChapter.AddSimpleField(mCurrentParagraph, string.Format(" XE \"{0}\" ", term.Replace("\"", "")), null);
            }
        }

        /// <summary>
        /// Writes the INDEX field into the paragraph of the index proxy.
        /// </summary>
        protected void ProcessFinalIndex()
        {
            if (mIndexParagraph == null) return;

            mIndexChapter.AddBeginFieldChar(mIndexParagraph);
            mIndexChapter.AddInstrText(mIndexParagraph, string.Format(" INDEX \\e \"{0}\" \\h \"A\" ", mIndexRefSeparator));
            mIndexChapter.AddEndFieldChar(mIndexParagraph);
        }

        /// <summary>
        /// Create the TOC entry for an HTML or FrameLink node by adding a row to the table.
        /// </summary>
        /// <param name="tocNode"></param>
        /// <param name="depth"></param>
        protected void AddTocEntry(XmlNode tocNode, int depth)
        {
            string hrefStr = XmlNodeWrapper.GetAttributeString(tocNode, FrameLink.kAttrLink, null, true);
            if (string.IsNullOrEmpty(hrefStr))
            {
                // Skip if it isn't a link
                return;
            }

            // find title
            string tocTitleStr = XmlNodeWrapper.GetAttributeString(tocNode, FrameLink.mAttrTitle, null, true);

            if (string.IsNullOrEmpty(tocTitleStr))
            {
                // TOC entries must have a title or they are skipped for <toc> compilation
                return;
            }

            // The href is resolved against the project base so that it matches the absolute keys
            // in mWordDocLinkMap.
            Url hrefRef = new Url(Project.BaseUrl.ToString(), hrefStr);


            // Add a new paragraph.
            if (mTocRootNode == null)
            {
                // The first TOC paragraph is the TOC field.
                mCurrentParagraph = mTocParagraph;

                // Add a blank style element to the paragraph
                mTocChapter.AddElement(mCurrentParagraph, WordConsts.kPStyle);

                // Add a blank pPr element
                mTocChapter.AddElement(mCurrentParagraph, WordConsts.kPProperties);

                mTocChapter.AddBeginFieldChar(mCurrentParagraph);
                mTocChapter.AddTocFieldCode(mCurrentParagraph, false);

                // Add the TOC content
                mTocChapter.AddSeparateFieldChar(mCurrentParagraph);
                mTocRootNode = mTocParagraph;
            }
            else
            {
                // Additional TOC entries must follow the trailing field.
                mCurrentParagraph = mTocChapter.AddParagraphAfter(mCurrentParagraph);

                // Add a blank style element to the paragraph
                mTocChapter.AddElement(mCurrentParagraph, WordConsts.kPStyle);

                // Add a blank pPr element
                mTocChapter.AddElement(mCurrentParagraph, WordConsts.kPProperties);
            }

            IUrl target = null;
            // Entries whose topic was never placed get an empty paragraph and no text, because the
            // paragraph has already been added.
            if (mWordDocLinkMap.TryGetValue(hrefRef, out target) == false)
            {
                return;
            }

            // Add the title and page number to the paragraph
            if (mChapters.Count != 1)
            {
                // Multi-document TOC
                XmlNode hyperlink = mTocChapter.AddHyperlink(mCurrentParagraph, target.GetFileNameAndExtension(), target.Fragment.Substring(1), tocTitleStr);
                mTocChapter.AddRun(hyperlink, tocTitleStr);
                mTocChapter.AddTabChar(mCurrentParagraph);
            }
            else
            {
                // Single-document TOC
                mTocChapter.AddRun(mCurrentParagraph, tocTitleStr);
                mTocChapter.AddTabChar(mCurrentParagraph);

                mTocChapter.AddBeginFieldChar(mCurrentParagraph);
                mTocChapter.AddPageRefFieldCode(mCurrentParagraph, target.Fragment.Substring(1)); // anchor name at target topic
                mTocChapter.AddSeparateFieldChar(mCurrentParagraph);
                mTocChapter.AddRun(mCurrentParagraph, "1");
                mTocChapter.AddEndFieldChar(mCurrentParagraph);
            }

            // The deepest level seen is tracked. The style for a level beyond the prepared list
            // falls back to "toc N".
            if (mMaxDepth < depth)
            {
                mMaxDepth = depth;
            }

            // Cache Styles
            string tocStyle = mTocLevels.TryGetAt(depth - 1, string.Format("toc {0}", depth));
            // set style
            XmlNode pStyle = XmlNodeWrapper.LookupChild(mCurrentParagraph, WordConsts.kPStyle);
            mTocChapter.SetAttribute(pStyle, WordConsts.kWOrdVal, tocStyle);

            // For stability allow the TOC Builder to handle the outline levels of the TOC by adding the optional outline level override
            XmlNode pPr = XmlNodeWrapper.LookupChild(mCurrentParagraph, WordConsts.kPProperties);
            // The outline level is zero-based, so depth 1 maps to level 0.
            mTocChapter.AddOutlineLevel(pPr, depth - 1);
        }

        protected void ProcessTocEntry(XmlNode node, int depth)
        {
            string hrefStr = XmlNodeWrapper.GetAttributeString(node, FrameLink.kAttrLink, null, true);
            if (!string.IsNullOrEmpty(hrefStr))
            {
                IUrl topicUrl = Project.ResolveLocalLink(hrefStr);
                // Only topic files become entries, but the children of a non-topic node are still
                // walked at the next depth.
                if (topicUrl.HasExtensionIn(CatapultTopicFile.ExtensionList) == false)
                {
                    // Skip if it isn't a topic URL
                    ProcessTocEntryChildren(node, depth + 1);
                    return;
                }
                if (IncludeInBuild(topicUrl) == false)
                {
                    // Skip excluded topic targets
                    string excludedOutput = string.Format(StringResources.Get(3, "Excluded from output:{0}."), IsCloudBuild ? hrefStr : topicUrl.ToString());
                    LogLine(excludedOutput);
                    return;
                }

                string title = XmlNodeWrapper.GetAttributeString(node, FrameLink.mAttrTitle, null, true);

                if (string.IsNullOrEmpty(title))
                {
                    // TOC entries must have a title or they are skipped for <toc> compilation
                    return;
                }

                AddTocEntry(node, depth);
            }
            ProcessTocEntryChildren(node, depth + 1);
        }

        protected void ProcessTocEntryChildren(XmlNode book, int depth)
        {
            foreach (XmlNode node in book.ChildNodes)
            {
                if (node is XmlElement)
                {
                    // Process title
                    ProcessTocEntry(node, depth);
                    ThrowOnAborted();
                }
            }
        }

        /// <summary>
        /// Special handling for <see cref="VariableSetBodyName.TOCPage"/>.
        /// </summary>
        /// <param name="box"></param>
        /// <returns></returns>
        protected override int ProcessTocProxy(IBox box)
        {
            // Capture the change node, if present from tracked-changes instrumentation.
            XmlNode changeNode = RetrieveChangeNode(box.SourceElement);

            //New paragraph no matter what to keep formatting sane
            CloseParagraph();

            // We may not have a chapter if the TOC is at the start of our built content
            AssureChapter(box);

            // If the document contains chapter breaks, warn if we have multiple chapters
            if (mMultiDocOutput && HaveValidChapterBreaks(!mDisableMasterPages))
            {
                // Notify the user in case we fail to build a valid TOC field
                LogEntry logEntry = new LogEntry();
                logEntry.ErrorID = 110018;
                logEntry.Subsystem = StringResources.Get(10, "Word Output: TOC Generation");
                logEntry.Message = StringResources.Get(11, "The TOC can not be generated in Word correctly due to chapter breaks in the Flare TOC. TOC entries are only added to the Word output TOC when the content is generated into a single document.");

                LogWarning(logEntry);
            }

            mCurrentChapter.BoxDirection = box.CachedStyle.Direction == CssDirection.Rtl ? CssDirection.Rtl : CssDirection.Ltr;
            mTocChapter = mCurrentChapter;
            mTocChapter.LocalMachineCulture = LocalMachineCulture;
            mTocChapter.isRTL = IsRTL;
            // This reserved paragraph becomes the TOC field paragraph when the first entry is
            // added.
            mTocParagraph = mTocChapter.AppendParagraph(null);


            // Add the TOC styles to the current chapter so that they are
            // available in the Word UI. Otherwise, they will be added on
            // demand while the document is compiled
            SetupTocStyles(box, mTocChapter);

            if (this.Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null)
            {
                // Insert the id and target, since tracked changes are now on the page, but were not likely
                // present before the compiler was invoked.
                string id = XmlNodeWrapper.GetAttributeString(changeNode, "TorbeTra:id", "");
                XmlNodeWrapper.SetAttributeString(mTocParagraph, "TorbeTra:changeId", id, true);
                XmlNodeWrapper.SetAttributeString(mTocParagraph, "TorbeTra:changeTopicId", CurrentTopicID.ToString(), true);
            }

            // Continue on
            return (int)ProxyReturnType.EnableAll;
        }

        /// <summary>
        /// Prepare the TOC styles specified in the source CSS or Catalog, according to the naming convention
        /// required to appear in the Word UI.
        /// </summary>
        /// <param name="box"></param>
        /// <param name="chapter"></param>
        protected void SetupTocStyles(IBox box, MsWordDocument chapter)
        {
            // Word's built-in TOC levels are "toc 1" through "toc 9". Each takes its formatting
            // from the source class TOC1 through TOC9.
            for (int level = 1; level <= 9; level++)
            {
                CssInheritedStyle iStyle = GetInheritedStyle(box, HtmlTag.kHtmlP, string.Format("TOC{0}", level), CssSkipLocalStyle.No);
                string style = string.Format("toc {0}", level);
                XmlNode styleNode = chapter.AddParagraphStyle(iStyle, style);
                // Hidden from styles list in Word
                chapter.AddElement(styleNode, "w:semiHidden");
                mTocLevels.Add(style);
            }
        }

        /// <summary>
        /// Special handling that increments or resets the numbering state during the compile pass.
        /// </summary>
        /// <param name="box"></param>
        protected void ProcessList(IBox box)
        {
            // Capture the change node, if present from tracked-changes instrumentation.
            XmlNode changeNode = RetrieveChangeNode(box.SourceElement);

            int nestLevel = 0;
            IBox parent = box.ParentBox;
            // Count only the nearest enclosing list, and stop there. The result is 0 for a
            // top-level list and 1 for any nested list, however deep it is. A table cell boundary
            // also stops the walk, so a list inside a cell counts as top level.
            while (parent != null)
            {
                if (parent is TableCellBlockBox)
                {
                    break;
                }
                if (parent.IsConsideredList)
                {
                    // Ignore the immediate parent list (this), only counting the others.
                    nestLevel++;
                    break;
                }
                parent = parent.ParentBox;
            }

            AssureChapter(box);

            XmlNode paragraphBeforeList = null;
            // Remember which paragraph was last in the section before the list's children run, so
            // the first paragraph the list adds can get the top margin afterwards. This is skipped
            // inside headers and footers and when the top margin is zero or negative.
            if (box.CachedStyle.Margin.Top > 0 && !mProcessingHeaderFooter)
            {
                XmlNode sect = mCurrentChapter.AcquireSection();
                paragraphBeforeList = mCurrentChapter.LookupLastChildWithTagName(sect, WordConsts.kParaNode);
            }

            int listCount = mListDefinitionStack.Count;
            CssListStyleType listStyle = mListStyle;

            ProcessTopicLayoutChildren(box, changeNode);

            // Pop every list definition the children pushed so that a nested list cannot leak its
            // numbering definition to content after this list. Definitions that were already on
            // the stack when the list began stay.
            while (mListDefinitionStack.Count > listCount)
            {
                mListDefinitionStack.Pop();
            }
            mListStyle = listStyle;
            // Drop the counter for this nesting level so that the next list at the same depth
            // starts counting afresh.
            mListValues.Remove(nestLevel);

            // The list's first paragraph is the sibling after the paragraph that was last in the
            // section before the children ran. If the list added no paragraph, there is no next
            // sibling and no spacing is set.
            if (paragraphBeforeList != null && paragraphBeforeList.NextSibling != null)
            {
                XmlNode pProp = mCurrentChapter.AcquireChild(paragraphBeforeList.NextSibling, WordConsts.kPProperties);
                XmlNode spacing = mCurrentChapter.AcquireChild(pProp, WordConsts.kSpacingNode);
                // Source margins are in points and Word spacing is in twentieths of a point, so
                // multiplying by 20 converts them; for example a 6pt top margin becomes 120. The
                // cast truncates, so 0.04pt becomes 0.
                mCurrentChapter.SetAttribute(spacing, WordConsts.kSpacingBefore, (int)(box.CachedStyle.Margin.Top * 20));
            }

            // The bottom margin goes on the last paragraph written, which is normally the list's
            // final item, converted from points to twentieths of a point in the same way.
            if (box.CachedStyle.Margin.Bottom > 0 && mLastParagraph != null)
            {
                XmlNode pProp = mCurrentChapter.AcquireChild(mLastParagraph, WordConsts.kPProperties);
                XmlNode spacing = mCurrentChapter.AcquireChild(pProp, WordConsts.kSpacingNode);
                mCurrentChapter.SetAttribute(spacing, WordConsts.kSpacingAfter, (int)(box.CachedStyle.Margin.Bottom * 20));
            }
        }
    }
}
