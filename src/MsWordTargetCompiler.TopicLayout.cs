/*
 * Converts a laid-out box tree into WordprocessingML. ProcessTopicLayout sends each box to a
 * handler chosen by its box class and used display type, and it recurses through
 * ProcessTopicLayoutChildren. After block content, that method writes any pending auto-number run
 * and closes the paragraph. Text leaves go to ProcessTopicLayoutString, which normalizes
 * whitespace, splits preformatted text into line runs, and adds comment or deletion markup when
 * tracked changes are preserved. Instance state such as mCurrentChapter, mCurrentParagraph,
 * mBlockStack, mDivTable and mWordCharacterStyleStack carries the open paragraph and nesting
 * between calls, so boxes must be visited in document order.
 */
using System;
using System.Collections.Generic;
using System.Xml;


using TELTATRO;
using TELTATRO.CatapultCompilerKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.MsWordKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.XmlTextKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlPageKit;

namespace TELTATRO.CatapultCompilerMsWordKit {
    public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler {
        //
        // Methods
        //

        protected void ProcessTopicLayout(IBox box, XmlNode parentChangeNode = null) {
            XmlNode changeNode;
            // A parent change id is prepended to this element's TorbeTra:changes list so that
            // RetrieveChangeNode can see it. For example, parent "c1" and existing "c2" give
            // "c1,c2", and an empty list gives "c1,", whose trailing empty entry is dropped by the
            // split. Prepending is skipped only when the whole existing list equals the parent id.
            if (parentChangeNode != null) {
                String parentChangeId = parentChangeNode.GetAttributeString("TorbeTra:id", "");
                String currentChangeIds = box.SourceElement.GetAttributeString("TorbeTra:changes", "");
                if (parentChangeId != currentChangeIds) {
                    box.SourceElement.SetAttributeString("TorbeTra:changes", parentChangeId + "," + currentChangeIds);
                }
            }

            // Resolved after the list above may have been extended. It is null unless tracked
            // changes are preserved.
            changeNode = RetrieveChangeNode(box.SourceElement);

            // Direction and language are set from the nearest block before any handler below
            // writes content into the chapter.
            if (mCurrentChapter != null) {
                mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                mCurrentChapter.Language = GetComputedLanguage();
            }

            // Popup bodies get their own handler. An anchor for an absolutely positioned box is
            // replaced by that box, which is processed without a parent change node. Other
            // invisible boxes fall through to the visibility check.
            if (box is InvisibleBox) {
                if (box.UsedDisplayType == CssDisplayType.TorbeTraPopupBody) {
                    ProcessPopupBody(box, changeNode);
                    return;
                } else {
                    AbsolutePositionAnchorBox anchorBox = box as AbsolutePositionAnchorBox;
                    if (anchorBox != null && anchorBox.APBox != null) {
                        ProcessTopicLayout(anchorBox.APBox, null);
                        return;
                    }
                }
            }

            // Invisible boxes not handled above produce no output.
            if (!box.IsVisible) {
                return;
            }
            if (box is BlockBox) {
                // Floating or absolutely positioned inline images are written as images before any
                // block handling applies.
                if (box.IsFloatingBox || box.IsAbsolutePositionBox) {
                    if (box.UsedDisplayType == CssDisplayType.InlineImage) {
                        ProcessImage(box, changeNode);
                        return;
                    }
                }

                // Slideshows have no Word output. A warning is logged and the box and its children
                // are skipped.
                if (box.UsedDisplayType == CssDisplayType.TorbeTraSlideshow) {
                    LogHelpControlWarning(box, StringResources.Get(73, "Slideshow"));
                    return;
                }

                // For the first visible child of a list item, unless its source is a div, the
                // children are processed directly. This skips the paragraph closing and div-table
                // handling below.
                if (box.ParentBox != null && box.ParentBox.UsedDisplayType == CssDisplayType.ListItem && box.ParentBox.FirstVisibleChildBox == box && box.SourceNode.Name != "div") {
                    ProcessTopicLayoutChildren(box);
                    return;
                }

                // A list closes the open paragraph unless the top of the block stack is a table
                // cell, and then returns. List items and proxy blocks run their handler and
                // continue into the checks below.
                if (box.IsConsideredList) {
                    if (mBlockStack.Count > 0 && mBlockStack.Peek().Name != "w:tc") {
                        CloseParagraph();
                    }
                    ProcessList(box);
                    return;
                } else if (box.UsedDisplayType == CssDisplayType.ListItem) {
                    ProcessListItem(box);
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraProxyBlock) {
                    ProcessProxyBlocks(box);
                }

                // mDivTable counts how deeply div-as-table content is nested. Other code reads it
                // to decide whether paragraphs may be closed, so the increment and decrement must
                // stay paired around the call.
                if (IsDivLikeBox(box)) {
                    // we need to close the current paragraph if we have one and move over to the next element
                    // because the current paragraph is not involved in table cell, we want to have table before.
                    if (mBlockStack.Count > 0 && mBlockStack.Peek().Name != "w:tc") {
                        CloseParagraph();
                    }
                    mDivTable++;
                    ProcessDivAsTable(box, changeNode);
                    mDivTable--;
                } else if (box.UsedDisplayType == CssDisplayType.Header) {
                    // Headers and footers produce nothing when met in the topic flow.
                    return;
                } else if (box.UsedDisplayType == CssDisplayType.Footer) {
                    return;
                } else if (box.UsedDisplayType == CssDisplayType.TableCaption) {
                    // don't need to call process xref change node here
                    // this box is used for table.
                    // parent node id which is table is used for node ID
                    ProcessTableCaption(box);
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraHorizontalLine) {
                    // if the paragraph do not exist, we have to create a new paragraph
                    AssureParagraph(box, null);
                } else {
                    // Default block path. The paragraph is closed before the children, except in
                    // three cases: when the parent is a TorbeTraProxy that is the first visible
                    // child of the nearest list item, when inside a div table outside
                    // header/footer processing, and when the open paragraph is a table cell.
                    if (mCurrentParagraph != null && box.UsedDisplayType != CssDisplayType.ListItem) {
                        // don't need to call process xref change node here
                        // if prxy box has parent, we do not need to close current paragraph
                        // if it does not have parent, this proxy box is copy of source box to set table header
                        // in the printer, we copy box from original paragraph to table header paragraph
                        // it means when compiling original paragraph, this code is working as intended
                        // however when compiling table header, the parent box is null and we don't want to
                        // close table header paragraph.
                        if (!(box.ParentBox == null && ProxyBoxOfPrimaryProcessingDocument != null)) {
                            if (!(box.ParentBox.UsedDisplayType == CssDisplayType.TorbeTraProxy && box.NearestListItemIncludingSelf != null && box.NearestListItemIncludingSelf.FirstVisibleChildBox == box.ParentBox)) {
                                if (mDivTable == 0 || (mProcessingHeaderFooter && mCurrentParagraph != null && mCurrentParagraph.Name != "w:tc")) {
                                    CloseParagraph();
                                }
                            }
                        }
                    }
                    ProcessTopicLayoutChildren(box);
                }
            } else if (box is TableOuterBox) {
                // WordprocessingML tables cannot sit inside a w:p, so an open paragraph is closed
                // first. An open w:tc is left as it is.
                if (mCurrentParagraph != null && mCurrentParagraph.Name == "w:p") {
                    CloseParagraph();
                }
                mDivTable++;
                ProcessTable(box as TableOuterBox, changeNode);
                mDivTable--;
            } else if (box is SpanBox) {
                // don't need to call process xref change node here
                // this is core function of inline content
                // adding anchor for inline has been done at once when
                // compiling source IBox, which is working as intended

                if (box.UsedDisplayType == CssDisplayType.InlineEquation) {
                    // This does not return. The equation box then matches none of the display
                    // types below, so it reaches the final branch, where its children are
                    // processed too.
                    ProcessEquation(box);
                }

                if (box.UsedDisplayType == CssDisplayType.InlineImage) {
                    ProcessImage(box, changeNode);
                    // An image directly inside a td ends its paragraph, so following cell content
                    // starts a new one.
                    if (box.ParentBox.SourceName == "td") {
                        CloseParagraph();
                    }
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraConceptLinkPopup) {
                    ProcessKeyword(box);
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraConceptTerm) {
                    ProcessConcept(box);
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraConceptLink) {
                    // Concept links, keyword links and related-topic popups are not output. A
                    // warning is logged and their children are skipped.
                    LogHelpControlWarning(box, StringResources.Get(38, "Concept Link"));
                    return;
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraKeywordLink) {
                    LogHelpControlWarning(box, StringResources.Get(39, "Keyword Link"));
                    return;
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraRelatedTopicPopup) {
                    LogHelpControlWarning(box, StringResources.Get(40, "Related Topic"));
                    return;
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraShortcut) {
                    LogHelpControlWarning(box, "Shortcut");
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraExpandingBodyInline) {
                    ProcessExpandingBody(box);
                } else if (box.UsedDisplayType == CssDisplayType.TorbeTraFootnoteBody) {
                    ProcessFootnote(box, changeNode);
                } else if (box.UsedDisplayType == CssDisplayType.Image) {
                    ProcessAnchor(box as SpanBox);
                } else {
                    // The block's RTL flag is taken from IsRTL before the variable is written.
                    // Keywords are then processed for the same box. The variable box still
                    // continues to the branch below.
                    if (box.UsedDisplayType == CssDisplayType.TorbeTraVariable) {
                        box.NearestBlockBox.HasRTL = IsRTL;
                        ProcessVariable(box as SpanBox, changeNode);
                        // fix #744459 MSWord Output: Keywords don't appear in variables
                        // currently we process only index in the snippet. MSWord keyword is set in mostOuterSpan which represent TorbeTra:variable tag
                        ProcessKeyword(box);
                    }
                    // br tag creates internal box which is used for line break
                    if (box.SourceElement.Name == "br" && box.NextBox != null) {
                        AssureChapter(box);
                        AssureParagraph(box, null);
                        mCurrentChapter.AddLineBreak(mCurrentParagraph);
                    } else {
                        AssureChapter(box);
                        // The $tempSpan$ class does not appear in the Word document, but it is necessary for processing.
                        if (box.SourceElement.GetAttributeString("class", null, true) == "$tempSpan$") {
                            ProcessTopicLayoutChildren(box);
                        } else {
                            String id = box.SourceElement.GetAttributeString("id", "");
                            String spanNodeID = box.SourceElement.GetAttributeString("class", "");
                            // Don't add w:span for non tracked change span element
                            if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes &&
                                String.IsNullOrEmpty(spanNodeID) && String.IsNullOrEmpty(id))
                                ProcessTopicLayoutChildren(box);
                            else {
                                String characterStyle = mCurrentChapter.AcquireCharacterStyle(((SpanBox)box).CachedStyle);
                                mWordCharacterStyleStack.Push(characterStyle);
                                ProcessTopicLayoutChildren(box);
                                mWordCharacterStyleStack.Pop();
                            }
                        }
                    }
                }
            } else if (box is StringSimpleBox) {
                // don't need to call XrefChangeNode here
                // StringSimpleBox do not have node and node ID here. 
                // node ID is retrieved in the parent node (span or block)
                ProcessTopicLayoutString(box as StringSimpleBox);
            } else {
                // A custom box runs its own Process. Any other box class is ignored.
                CustomProcessingBox customBox = box as CustomProcessingBox;
                if (customBox != null) {
                    // don't need to call XrefChangeNode here
                    // CustomProcessingBox is printer's internal class
                    // this is responsible for Landmark creation in main body
                    customBox.Process();
                }
            }
        }

        /// <summary>
        /// Children are processed in order, and each receives the same parent change node. A child
        /// is skipped when its fully inherited display is none. A box with null ChildBoxes returns
        /// before the block finalization below.
        /// </summary>
        protected void ProcessTopicLayoutChildren(IBox box, XmlNode parentChangeNode = null) {
            if (box.ChildBoxes == null) {
                return;
            }
            foreach (IBox childBox in box.ChildBoxes) {
                if (!(childBox.CachedStyle.Style.LookupFullyInheritedString("display") == "none")) {
                    ProcessTopicLayout(childBox, parentChangeNode);
                }
            }

            // After a block's children, any auto-number still pending is written as a run into the
            // current block. Then its state and the TorbeTra:autonum attribute are cleared so it
            // is written only once.
            if (!(box is StringSimpleBox) && !(box is SpanBox) && box.UsedDisplayType != CssDisplayType.TorbeTraProxy) {
                // Only Start and End positions are written here. Any other pending position leaves
                // all pending fields untouched. The run goes into the top of mBlockStack, which
                // must be non-empty because Stack.Peek throws on an empty stack.
                if (mPendingAutoNumFormat != null) {
                    if (this.mPendingAutoNumType == TELTATRO.CssKit.CssAutoNumberPosition.Start || this.mPendingAutoNumType == TELTATRO.CssKit.CssAutoNumberPosition.End) {
                        // A stored auto-number style is used once and cleared. Without one, the
                        // run takes the style of the box whose children just finished.
                        if (mPendingAutoNumStyle != null) {
                            mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                            mCurrentChapter.Language = GetComputedLanguage();
                            mCurrentChapter.AddRun(mBlockStack.Peek(), mPendingAutoNumFormat, mPendingAutoNumStyle, true);
                            mPendingAutoNumStyle = null;
                        } else {
                            mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                            mCurrentChapter.Language = GetComputedLanguage();
                            mCurrentChapter.AddRun(mBlockStack.Peek(), mPendingAutoNumFormat, box.CachedStyle, changeNode: null);
                        }
                        mPendingAutoNumFormat = null;
                        this.mPendingAutoNumType = TELTATRO.CssKit.CssAutoNumberPosition.None;
                        // The null-conditionals allow a pending node with no attributes, or no
                        // pending node at all.
                        mPendingAutoNumNode?.Attributes?.RemoveNamedItem("TorbeTra:autonum");
                        mPendingAutoNumNode = null;
                    }
                }


                // we need to close the current paragraph if we have one and move over to the next element
                // because the current paragraph is not involved in table cell, we want to have table before.
                if (!(mCurrentParagraph != null && mCurrentParagraph.Name == "w:tc" && !IsDivLikeBox(box))) {
                    if (mDivTable == 0 || mDivTable > 0 && (box.SourceNode.Name != "hr") && (box.SourceNode.Name != "ul") && (box.SourceNode.Name != "ol")) {
                        CloseParagraph();
                    }
                }
            }
        }

        /// <summary>
        /// Writes one text leaf as one or more runs. Chapter and paragraph are ensured first, so
        /// mBlockStack.Peek has a target for every run added below.
        /// </summary>
        protected void ProcessTopicLayoutString(StringSimpleBox box) {
            XmlNode changeNode = RetrieveChangeNode(box.SourceElement);
            AssureChapter(box);
            AssureParagraph(box, changeNode);
            // Clearing the attribute here keeps a pending auto-number tied to this node from being
            // written again for it.
            if (box.SourceElement.Attributes != null)
                box.SourceElement.Attributes.RemoveNamedItem("TorbeTra:autonum");

            // CDATA nodes have no attributes, so the change node is looked up on the parent
            // element instead.
            if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && box.SourceElement.NodeType == XmlNodeType.CDATA) {
                changeNode = box.SourceElement.ParentNode;
                changeNode = RetrieveChangeNode(changeNode);
            }

            // When no change applies, the fallback is mTableRemoveChangeNode.
            if (changeNode == null)
                changeNode = mTableRemoveChangeNode;

            XmlNode newRun = null;
            Box block = box.NearestBlockBox;
            // These three exact texts are placeholders. They become page-number, page-count and
            // page-reference output instead of literal text.
            if (box.SourceNode.InnerText == "$xrefpage$") {
                newRun = ProcessPageNumberXrefFormat(box);

            }
            else if (box.SourceNode.InnerText == "$xrefpagecount$") {
                newRun = ProcessPageCountXrefFormat(box);

            }
            else if (box.SourceNode.InnerText == "$xrefpageref$") {
                newRun = ProcessPageRefXrefFormat(box);

            }
            else {
                // Outside pre, newlines and tabs become spaces and runs of spaces collapse to one.
                // The loop repeats because one Replace pass leaves a pair behind. For example,
                // "a\n\t b" becomes "a   b", then "a  b", then "a b".
                String boxText = ProcessVariableText(box.SourceNode.InnerText, this.Target, null, null);
                if (box.ParentBox.SourceName != "pre") {
                    boxText = boxText.Replace("\n", " ");
                    boxText = boxText.Replace("\t", " ");
                    while (boxText.Contains("  ")) {
                        boxText = boxText.Replace("  ", " ");
                    }
                }
                // In pre, every StringList entry becomes its own run. A paragraph is opened and
                // pushed if none is open. linesLeft counts down so that a line break follows every
                // entry except the last, so three entries get two breaks. These runs get no
                // comment or change markup and no map entry.
                if (box.ParentBox.SourceName == "pre") {
                    boxText = boxText.Replace("\n", "\n ");
                    List<String> stringList = new StringList(boxText, 'N', false);
                    int linesLeft = stringList.Count;
                    foreach (String line in stringList) {
                        if (mCurrentParagraph == null) {
                            mCurrentParagraph = mCurrentChapter.AppendParagraph(null, block.CachedStyle);
                            mBlockStack.Push(mCurrentParagraph);
                        }
                        String lineText = line;
                        // Capitalize is applied to the text itself, one line at a time.
                        if (box.CachedStyle.TextTransform == CssTextTransform.Capitalize) {
                            lineText = StringHelpers.CapitalizeAllWords(lineText);
                        }
                        mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                        mCurrentChapter.Language = GetComputedLanguage();
                        newRun = mCurrentChapter.AddRun(mBlockStack.Peek(), lineText, box.CachedStyle, changeNode: null);

                        linesLeft--;
                        if (linesLeft != 0) {
                            mCurrentChapter.AddLineBreak(mCurrentParagraph);
                        }
                    }
                }
                else {
                    if (box.CachedStyle.TextTransform == CssTextTransform.Capitalize) {
                        boxText = StringHelpers.CapitalizeAllWords(boxText);
                    }
                    mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                    mCurrentChapter.Language = GetComputedLanguage();
                    bool hasTorbeTraCommentText = false;
                    // When tracked changes are preserved, the change type decides whether a
                    // TorbeTra:comment is written onto the source element. hasTorbeTraCommentText
                    // then routes the text through comment markup below.
                    if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes && changeNode != null) {
                        string changeNodeAttribute = changeNode.GetAttributeString("TorbeTra:attribute",null);
                        // Binding conditional text, or changing the conditions attribute, gives
                        // the new value and then the old one. With the default resource texts, "A"
                        // and old "B" give "New condition value: A. Old condition value: B.". With
                        // no new value, only the old part is written.
                        if (((changeNode.Name == "TorbeTra:BindChange") &&
                           (box.SourceElement.Name == "TorbeTra:conditionalText"))
                           || ((changeNode.Name == "TorbeTra:AttributesChange") &&
                              (changeNodeAttribute == "TorbeTra:conditions")
                              )) {
                            string conditions = box.SourceElement.GetAttributeString("TorbeTra:conditions", "");
                            if (!String.IsNullOrEmpty(conditions)) {
                                conditions = String.Format(StringResources.Get(90, "New condition value: {0}. "), conditions);
                                box.SourceElement.SetAttributeString("TorbeTra:comment", conditions);
                            }
                            string oldConditionValue = changeNode.GetAttributeString("TorbeTra:value", null);
                            if (!String.IsNullOrEmpty(oldConditionValue)) {
                                box.SourceElement.SetAttributeString("TorbeTra:comment", conditions + String.Format(StringResources.Get(91, "Old condition value: {0}."), oldConditionValue));
                            }
                            hasTorbeTraCommentText = true;
                        } else if ((changeNode.Name == "TorbeTra:AttributesChange") &&
                            changeNodeAttribute == "TorbeTra:conditionTagExpression" ||
                            (changeNode.Name == "TorbeTra:AttributesChange") &&
                            changeNodeAttribute == "TorbeTra:snippetVariables") {

                            box.SourceElement.SetAttributeString("TorbeTra:comment",
                                String.Format(StringResources.Get(92, "{0} has been modified."), changeNodeAttribute));
                            hasTorbeTraCommentText = true;
                        }
                        else if (changeNode.Name == "TorbeTra:UnbindChange") {
                            XmlNode unboundNode = changeNode.FirstChild;
                            if (unboundNode != null) {
                                box.SourceElement.SetAttributeString("TorbeTra:comment",
                                   String.Format(StringResources.Get(93, "Unbound from <{0}>."), unboundNode.Name));
                                hasTorbeTraCommentText = true;
                            }
                        }
                    }


                    // Precedence groups this as (preserved and annotation) or
                    // hasTorbeTraCommentText. Annotations and any comment built above become
                    // comment markup. A RemoveChange becomes deletion markup. Everything else is a
                    // plain run carrying the change node.
                    if ( (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes) &&
                        (box.SourceElement.Name == "TorbeTra:annotation") ||
                        hasTorbeTraCommentText) {
                        newRun = this.AddCommentMarkup(box.SourceElement, mBlockStack.Peek(), boxText,null);
                    } else if ((Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes) &&
                         (changeNode != null) && (changeNode.Name.Equals("TorbeTra:RemoveChange"))) {
                        newRun = this.AddDeleteChangeMarkup(changeNode,mBlockStack.Peek(),boxText);
                    }
                    else {
                        newRun = mCurrentChapter.AddRun(mBlockStack.Peek(), boxText, box.CachedStyle, changeNode);
                    }
                    // Outside header/footer processing, the run is recorded under the path of its
                    // source node. A later run from the same path takes the entry.
                    if (!mProcessingHeaderFooter) {
                        XmlNodePath xmlNodePath = new XmlNodePath(box.SourceElement);
                        mTopicHtml2WordMap[xmlNodePath.ToString()] = newRun;
                    }
                }

                PostProcessTocText(mBlockStack.Peek());
            }
            // The block's element is cloned without children and renamed "dummy". A style is then
            // computed for it against the same stylesheet and written as local character
            // properties on this run's w:rPr. In the pre case, newRun is the last line's run.
            if (block.SourceElement is XmlElement) {
                XmlNode dummyElement = block.SourceElement.CloneNode(false);
                dummyElement = dummyElement.ReplaceName("dummy");
                CssInheritedStyle blockCachedStyle = new CssInheritedStyle(box.Layout.Stylesheet.GetUncachedStyle(dummyElement, dummyElement, CssSkipLocalStyle.No));
                mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
                mCurrentChapter.Language = GetComputedLanguage();
                XmlNode rPr = mCurrentChapter.AcquireChild(newRun, "w:rPr");
                mCurrentChapter.SetLocalCharacterStyle(rPr, blockCachedStyle);
            }
            // The innermost span's character style, pushed in ProcessTopicLayout, names this run's
            // style.
            if (mWordCharacterStyleStack.Count > 0) {
                mCurrentChapter.SetRunStyleName(newRun, mWordCharacterStyleStack.Peek());
            }
            // Add change markup to run properties
            // Don't actually do anything if changeNode is null
            if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes &&
                changeNode != null && changeNode.Name != "TorbeTra:AddChange") {
                this.mCurrentChapter.AddRunPropertiesMarkup(changeNode, newRun);
            }
        }

        /// <summary>
        /// Returns null unless tracked changes are preserved. The comma-separated TorbeTra:changes
        /// list is split with empty entries dropped, so "c1,,c2" gives c1 and c2. One id is chosen
        /// by GetChangeID and looked up in ChangeData, and null is returned when nothing matches.
        /// </summary>
        private XmlNode RetrieveChangeNode(XmlNode node) {
            if (Target.PreserveTrackedChanges != PreserveTrackedChangesType.Yes) {
                return null;
            }
            XmlNode changeNode = null;
            string changeList = node.GetAttributeString("TorbeTra:changes", "");
            String[] idList = changeList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            changeList = GetChangeID(idList);
            if (ChangeData != null && !String.IsNullOrEmpty(changeList))
                ChangeData.TryGetValue(changeList, out changeNode);

            return changeNode;
        }

        /// <summary>
        /// Ids missing from ChangeData are ignored. The first id whose node is a Remove, Add,
        /// Replace or Unbind change, compared case-insensitively, is returned at once. Otherwise
        /// the last id found wins. For example, ["a","b"] with a RemoveChange returns "a", and two
        /// attribute changes return "b". The result is "" when nothing is found.
        /// </summary>
        private string GetChangeID(string[] idList) {
            if (ChangeData == null || idList.Length == 0) {
                return "";
            }
            String changeID = "";
            foreach (String id in idList) {
                XmlNode changeNode;
                if (ChangeData.TryGetValue(id, out changeNode)) {
                    if (changeNode.Name.EqualsIgnoreCase("TorbeTra:RemoveChange") ||
                        changeNode.Name.EqualsIgnoreCase("TorbeTra:AddChange") ||
                        changeNode.Name.EqualsIgnoreCase("TorbeTra:ReplaceChange") ||
                        changeNode.Name.EqualsIgnoreCase("TorbeTra:UnbindChange")
                        ) {
                        return id;
                    }
                    changeID = id;
                }
            }
            return changeID;
        }
    }
}
