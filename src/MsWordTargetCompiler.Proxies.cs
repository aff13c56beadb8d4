/*
 * Turns proxy placeholders and page layouts into Word XML (w:, wx: and aml: elements) for the
 * chapter documents of a printed build. Mini-TOC and list-of proxies work the same way. They scan
 * the chapter for headings or for elements with a given style, put a bookmark on each match, and
 * insert entry paragraphs after a holder paragraph. Each entry holds the text, a tab and a PAGEREF
 * field to that bookmark. When tracked changes are kept and change data exists for the holder, the
 * entries are wrapped in annotations. Expanding text becomes footnotes through mBlockStack, and
 * end-of-book notes are copied into the current chapter. Page layout methods turn frame rectangles
 * into margins in twips, render header and footer flows into mSectionProperties and set the
 * section break type, passing state through the member fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml;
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

namespace TELTATRO.CatapultCompilerMsWordKit
{
  public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
  {
    /// <summary>
    /// Builds the mini-TOC for mMiniTocHolder in mMiniTocProxyChapter from the blocks that follow
    /// it, then removes the holder. The scan stops at the next chapter paragraph, at another
    /// mini-TOC holder, or at a heading whose level is at or above mMiniTocStartDepth.
    /// </summary>
    protected void GenerateMiniTocMarkup()
    {
      // lastFieldProxyNode and visitedPreviously are only out targets for the change lookups
      // below. tracked is set through ref by InsertDeleteCheck and is never cleared, so once set
      // it holds for all later entries.
      XmlNode lastFieldProxyNode = null;
      var visitedPreviously = new Dictionary<String, XmlNode>();
      var tracked = false;
      var changeId = XmlNodeWrapper.GetAttributeString(mMiniTocHolder, "TorbeTra:changeId", String.Empty);
      var changeTopicId = XmlNodeWrapper.GetAttributeString(mMiniTocHolder, "TorbeTra:changeTopicId", String.Empty);

      // Climbs to the top-level block, the ancestor whose parent is w:body or wx:sect, so that
      // NextSibling walks body-level paragraphs and not the holder's siblings inside some
      // container.
      var blockNode = mMiniTocHolder;
      var parentNode = mMiniTocHolder.ParentNode;
      while (parentNode.Name != "w:body" && parentNode.Name != "wx:sect")
      {
        blockNode = parentNode;
        parentNode = blockNode.ParentNode;
      }

      // last is the insertion anchor; it starts at the holder, so the first entry lands directly
      // after it.
      var enumNode = blockNode.NextSibling;
      var last = mMiniTocHolder;
      var addedASibling = false;
      while (enumNode != null)
      {
        // Ending here keeps one mini-TOC from listing headings that belong to the next chapter or
        // to the next mini-TOC.
        if (mChapterParagraphs.Contains(enumNode) || XmlNodeWrapper.GetAttributeString(enumNode, "miniTocProxyHolder", null) != null)
          break;

        // The style may be found anywhere inside the block; blocks with no w:pStyle are skipped.
        var pStyle = XmlNodeWrapper.LookupDecendant(enumNode, "w:pStyle");
        if (pStyle != null)
        {
          var styleId = mMiniTocProxyChapter.GetAttribute(pStyle, "val", null);
          var tocLevel = 0;
          // Only styles listed in TocHeadings count as headings; any other style leaves the scan
          // running.
          if (mMiniTocProxyChapter.TocHeadings.TryGetValue(styleId, out tocLevel))
          {
            // With start depth 1 and end depth 3, a level-1 heading ends the scan, levels 2 and 3
            // become entries, and level 4 is skipped without ending the scan.
            if (tocLevel <= mMiniTocStartDepth)
              break;
            else if (tocLevel > mMiniTocStartDepth && tocLevel <= mMiniTocEndDepth)
            {
              var title = this.GetAllTextFromNode(enumNode);
              // The level is made relative to the start depth: level 3 with start depth 1 gives
              // "minitoc 2", one of the styles created by SetupMiniTocStyles.
              var style = String.Format("minitoc {0}", tocLevel - mMiniTocStartDepth);
              var para = mMiniTocProxyChapter.AddParagraphAfter(last, style);
              var entryContent = para;

              // Annotation wrapping needs the option on and an entry in ProjectChangeData for the
              // holder's topic id and then for its change id; both ids default to empty strings.
              if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
                && ProjectChangeData != null
                && ProjectChangeData.TryGetValue(changeTopicId, out visitedPreviously)
                && visitedPreviously != null
                && visitedPreviously.TryGetValue(changeId, out lastFieldProxyNode))
              {
                // InsertDeleteCheck decides through ref whether this is a tracked change, and the
                // entry text then goes inside the annotation's aml:content.
                entryContent = mMiniTocProxyChapter.AppendAnnotationTag(lastFieldProxyNode, entryContent, InsertDeleteCheck(lastFieldProxyNode, ref tracked));
                entryContent = mMiniTocProxyChapter.AddElement(entryContent, "aml:content");
              }

              // A tracked entry writes the title as deleted text; otherwise it is a normal run.
              if (lastFieldProxyNode != null && tracked)
                mMiniTocProxyChapter.AddDelText(entryContent, title);
              else
              {
                mMiniTocProxyChapter.AddRun(entryContent, title, null, null);
              }
              // The tab separates the title from the page number.
              mMiniTocProxyChapter.AddTabChar(entryContent);

              // The number format is taken from the PAGE field of the heading's own section, so
              // the entry shows numbers the way that section does.
              var numFormat = this.FindPageNumFormat(enumNode);
              // The counter is a member field, so bookmark names (miniToc0, miniToc1, …) stay
              // unique across calls.
              var bookmarkName = String.Format("miniToc{0}", mNextMiniTocBookmark++);
              mMiniTocProxyChapter.AddBookmark(enumNode, bookmarkName);
              // For bookmark miniToc4 and format Arabic this gives " PAGEREF miniToc4 \h \* Arabic
              // ". \h makes the number a link and \* sets its format.
              var instrText = String.Format(" PAGEREF {0} \\h \\* {1} ", bookmarkName, numFormat);

              // A tracked entry writes the field as begin and end field characters around the
              // removed instruction; otherwise it is a simple field.
              if (tracked)
              {
                mMiniTocProxyChapter.AddBeginFieldChar(entryContent);
                mMiniTocProxyChapter.RemoveSimpleField(entryContent, instrText);
                mMiniTocProxyChapter.AddEndFieldChar(entryContent);
              }
              else
                mMiniTocProxyChapter.AddSimpleField(entryContent, instrText, null);

              // The anchor moves to the outer paragraph, not to entryContent, which may be nested
              // in annotation content. This keeps the next entry a sibling and keeps the entries in
              // heading order.
              last = para;

              // This records that at least one entry was written.
              if (!addedASibling)
                addedASibling = true;
            }
          }
        }

        enumNode = enumNode.NextSibling;
      }

      // With no entries, last is still the holder, so an empty paragraph is put in its place
      // before the holder is removed.
      if (!addedASibling)
        mMiniTocProxyChapter.AddParagraphAfter(last);

      // The holder is removed last because it served as the anchor and as the source of the change
      // ids.
      mMiniTocHolder.ParentNode.RemoveChild(mMiniTocHolder);
    }

    /// <summary>
    /// Creates the paragraph styles "minitoc 1" to "minitoc 9", each from the CSS style of
    /// p.MiniTOC1 to p.MiniTOC9 inherited at the box, and marks each one w:semiHidden. A relative
    /// level above 9 in GenerateMiniTocMarkup names a style that is not created here.
    /// </summary>
    protected void SetupMiniTocStyles(IBox box, MsWordDocument chapter)
    {
      CssSkipLocalStyle noLocalStyle = CssSkipLocalStyle.EqualPriorityPlusBaseStyle;
      for (int i = 1; i <= 9; ++i)
      {
        var style = this.GetInheritedStyle(box, "p", String.Format("MiniTOC{0}", i), noLocalStyle);

        var styleName = String.Format("minitoc {0}", i);
        var paraStyle = chapter.AddParagraphStyle(style, styleName);
        chapter.AddElement(paraStyle, "w:semiHidden");
      }
    }

    /// <summary>
    /// Joins the inner text of every w:t descendant in document order, with no separators. Field
    /// instructions in w:instrText are not included, and the result is an empty string when there
    /// is no w:t.
    /// </summary>
    protected String GetAllTextFromNode(XmlNode root)
    {
      StringBuilder builder = new StringBuilder();

      foreach (XmlNode node in XmlNodeWrapper.LookupDescendantsWithAttribute(root, "w:t", null, null))
        builder.Append(node.InnerText);

      return builder.ToString();
    }

    /// <summary>
    /// For each topic with list-of proxies that was compiled into a chapter, reloads its processed
    /// copy, lays it out, and fills the matching holder paragraph in the chapter for each list-of
    /// proxy box. It sets mCurrentListProxyChapter, mListProxyWordStyle, mCurrentListProxyStyle and
    /// mListOfParaHolder, which ProcessListOfStyle and ProcessListOfStyleNodes read.
    /// </summary>
    protected void ProcessListOfProxies()
    {
      if (TopicsWithListOfProxies.Count == 0)
        return;

      foreach (var url in TopicsWithListOfProxies.Values)
      {
        // Topics with no chapter are skipped; ProcessedTopicCopies is indexed without a check for
        // those that have one.
        if (this.mTopic2ChapterMap.ContainsKey(url.ToPathOnly()))
        {
          var targetUrl = ProcessedTopicCopies[url.ToPathOnly()];
          var doc = new XmlDocument();
          doc.Load(targetUrl.ToFileSystemPath());

          using (var compiler = CreateBoxDocumentCompiler(doc))
          {
            this.mCurrentListProxyChapter = this.mTopic2ChapterMap[url.ToPathOnly()];
            var body = this.mCurrentListProxyChapter.AcquireBody();

            foreach (var box in compiler.BoxLayout.ProxyBoxes)
            {
              // Direction is set for every box before the filters: right to left if the nearest
              // block has RTL text or the box's direction is rtl.
              this.mCurrentListProxyChapter.BoxDirection = box.NearestBlockBox.HasRTL || box.CachedStyle.Direction == CssDirection.Rtl ? CssDirection.Rtl : CssDirection.Ltr;

              var style = box.GetStyle();
              if (style.LookupString("mc-proxy", null) != "list-of")
                continue;

              var tag = style.LookupString("mc-list-of-tag");
              var className = style.LookupString("mc-list-of-class");

              // With no mc-list-of-tag the proxy is dropped with warning 40008 and its holder is
              // left unfilled.
              if (tag == null)
              {
                var entry = new LogEntry();
                entry.ErrorID = 40008;
                entry.Subsystem = this.mSubsystemUIString;
                entry.Message = StringResources.Get(34, "List Of proxy has no tag specified. It will be removed from the output.");
                entry.File = url.ToFileSystemPath();
                this.LogWarning(entry);
                continue;
              }

              // Tag h2 with class Figure gives the map key "h2.Figure" and the Word style key
              // "h2_Figure"; without a class both keys are "h2".
              this.mListProxyWordStyle = tag;
              var lookupStyle = tag;

              if (!String.IsNullOrEmpty(className))
              {
                lookupStyle = String.Format("{0}.{1}", tag, className);
                this.mListProxyWordStyle = String.Format("{0}_{1}", tag, className);
              }

              if (!this.ListOfStyleMap.ContainsKey(lookupStyle))
                continue;

              // The paragraph style is reset so the previous box's class does not carry over. Null
              // makes ProcessListOfStyleNodes write its own tab settings.
              this.mCurrentListProxyStyle = null;
              var paragraphClass = style.LookupString("mc-list-of-paragraph-class");

              if (paragraphClass != null)
                this.mCurrentListProxyStyle = this.GetInheritedStyle(box, "p", paragraphClass, CssSkipLocalStyle.EqualPriorityPlusBaseStyle);

              // The listOfProxyHolder value links the proxy's source element to the placeholder
              // paragraph in the chapter body that carries the same value.
              var holderId = XmlNodeWrapper.GetAttributeString(box.SourceElement, "listOfProxyHolder", null);
              if (holderId == null)
                continue;
              this.mListOfParaHolder = XmlNodeWrapper.LookupDescendantWithAttribute(body, "w:p", "listOfProxyHolder", holderId);
              this.ProcessListOfStyle();
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets the Word style ids cached for mListProxyWordStyle and lists the paragraphs using them.
    /// Only when there are none does it fall back to runs using them, so a style used on both lists
    /// only the paragraphs. It does nothing if the key is not in StyleCache.
    /// </summary>
    protected void ProcessListOfStyle()
    {
      var body = this.mCurrentListProxyChapter.AcquireBody();
      StringList pStyles;

      if (!this.mCurrentListProxyChapter.StyleCache.TryGetValue(this.mListProxyWordStyle, out pStyles))
        return;

      var pList = XmlNodeWrapper.LookupDescendantsWithAttributeValues(body, "w:pStyle", "w:val", pStyles);
      if (pList.Count > 0)
      {
        ProcessListOfStyleNodes(pList);
        return;
      }

      var rList = XmlNodeWrapper.LookupDescendantsWithAttributeValues(body, "w:rStyle", "w:val", pStyles);
      ProcessListOfStyleNodes(rList);
    }

    /// <summary>
    /// Writes one entry per style element, each after the last one written. Each styled element
    /// gets a bookmark _ListOfN, and its entry holds the text, a tab and a PAGEREF field. Because
    /// every new paragraph becomes the next anchor, the entries stay in document order.
    /// </summary>
    protected void ProcessListOfStyleNodes(XmlNodeList list)
    {
      XmlNode lastFieldProxyNode = null;
      var visitedPreviously = new Dictionary<String, XmlNode>();
      var tracked = false;
      // The change ids are read once here, because the holder is removed during the first pass of
      // the loop.
      var changeId = XmlNodeWrapper.GetAttributeString(mListOfParaHolder, "TorbeTra:changeId", String.Empty);
      var changeTopicId = XmlNodeWrapper.GetAttributeString(mListOfParaHolder, "TorbeTra:changeTopicId", String.Empty);
      foreach (XmlNode styleElement in list)
      {
        var bookmark = String.Format("_ListOf{0}", mListOfId++);
        // The grandparent is the styled paragraph (w:pStyle in w:pPr in w:p) or the styled run
        // (w:rStyle in w:rPr in w:r).
        XmlNode styledNode = styleElement.ParentNode.ParentNode;
        mCurrentListProxyChapter.AddBookmark(styledNode, bookmark);
        var text = this.GetAllTextFromNode(styledNode);
        // mCurrentParagraph keeps the outer paragraph, because para may be replaced by the nested
        // aml:content below.
        var para = mCurrentListProxyChapter.AddParagraphAfter(mListOfParaHolder, mCurrentListProxyStyle);
        mCurrentParagraph = para;

        // This is the same tracked-change test as for the mini-TOC; once InsertDeleteCheck sets
        // tracked, later entries stay tracked.
        if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
                && ProjectChangeData != null
                && ProjectChangeData.TryGetValue(changeTopicId, out visitedPreviously)
                && visitedPreviously != null
                && visitedPreviously.TryGetValue(changeId, out lastFieldProxyNode))
        {
          var annotation = this.mCurrentListProxyChapter.AppendAnnotationTag(lastFieldProxyNode, para, this.InsertDeleteCheck(lastFieldProxyNode, ref tracked));
          para = this.mCurrentListProxyChapter.AddElement(annotation, "aml:content");
        }

        // With no paragraph class, the entry gets a right tab with a dot leader at 9000 twips
        // (6.25 inches), plus w:bidi when the computed language reads right to left.
        if (mCurrentListProxyStyle == null)
        {
          var pPr = mCurrentListProxyChapter.AddElement(para, "w:pPr");

          if (XmlLanguageManager.Shared[GetComputedLanguage()].IsRightToLeft)
            mCurrentListProxyChapter.AddElement(pPr, "w:bidi");

          var tabs = mCurrentListProxyChapter.AddElement(pPr, "w:tabs");
          var tab = mCurrentListProxyChapter.AddElement(tabs, "w:tab");
          mCurrentListProxyChapter.SetAttribute(tab, "w:val", "right");
          mCurrentListProxyChapter.SetAttribute(tab, "w:leader", "dot");
          mCurrentListProxyChapter.SetAttribute(tab, "w:pos", "9000");
        }

        var numFormat = this.FindPageNumFormat(styleElement);
        var instrText = String.Format(" PAGEREF {0} \\h \\* {1} ", bookmark, numFormat);

        if (tracked)
        {
          mCurrentListProxyChapter.AddDelText(para, text);
          mCurrentListProxyChapter.AddTabChar(para);
          mCurrentListProxyChapter.AddBeginFieldChar(para);
          mCurrentListProxyChapter.RemoveSimpleField(para, instrText);
          mCurrentListProxyChapter.AddEndFieldChar(para);
        }
        else
        {
          mCurrentListProxyChapter.AddRun(para, text, null, null);
          mCurrentListProxyChapter.AddTabChar(para);
          mCurrentListProxyChapter.AddSimpleField(para, instrText, null);
        }

        // Only the original holder has this attribute, so only it is removed, on the first pass.
        // Later anchors are generated entries and stay. If the list is empty the holder remains.
        if (XmlNodeWrapper.GetAttributeString(mListOfParaHolder, "listOfProxyHolder", null) != null)
          mListOfParaHolder.ParentNode.RemoveChild(mListOfParaHolder);

        mListOfParaHolder = mCurrentParagraph;
      }
    }

    /// <summary>
    /// Climbs to the enclosing w:body or wx:sect and returns the format of the first w:instrText
    /// starting with " PAGE \*". Substring(9) skips " PAGE \* ", so " PAGE \* roman " gives
    /// "roman". It returns "Arabic" if there is no such ancestor or field.
    /// </summary>
    protected String FindPageNumFormat(XmlNode node)
    {
      while (node != null && node.Name != "w:body" && node.Name != "wx:sect")
        node = node.ParentNode;

      if (node != null)
      {
        foreach (XmlNode instrText in XmlNodeWrapper.LookupDescendantsWithAttribute(node, "w:instrText", null, null))
        {
          if (instrText.InnerText.StartsWith(" PAGE \\*"))
            return instrText.InnerText.Substring(9).Trim();
        }
      }

      return "Arabic";
    }

    /// <summary>
    /// Handles an expanding-text body according to ExpandingTextConversion. "remove-body" drops it.
    /// "footnote" puts it in a new footnote, except inside a header or footer or an existing
    /// footnote, where a warning is logged and the text is written inline. Any other value writes
    /// it inline.
    /// </summary>
    protected void ProcessExpandingBody(IBox box)
    {
      if (ExpandingTextConversion == "remove-body")
        return;

      // A current paragraph must exist to hold the footnote reference run.
      AssureParagraph(box, null);
      XmlNode footnotePara = null;
      mCurrentChapter.SetupFootnotes(box.CachedStyle);

      if (ExpandingTextConversion == "footnote")
      {
        if (!mProcessingHeaderFooter)
        {
          if (!IsWithinFootnote())
          {
            // The footnote's paragraph becomes current and is pushed, so the children below are
            // written into the footnote.
            footnotePara = mCurrentChapter.AddFootnoteRun(mCurrentParagraph);

            // For RTL, a DefaultBidi paragraph style with w:bidi and w:rtl is built. It is added
            // to the styles only if none with that id exists, and the footnote paragraph refers to
            // it.
            if (box.NearestBlockBox.HasRTL)
            {
              var pPr = mCurrentChapter.LookupChild(footnotePara, "w:pPr");
              var pStyle = mCurrentChapter.AddElement(pPr, "w:pStyle");
              var styles = mCurrentChapter.AcquireStyles();
              var bidiStyle = mCurrentChapter.CreateElement("w:style");
              var stylePPr = mCurrentChapter.AddElement(bidiStyle, "w:pPr");
              mCurrentChapter.AddElement(stylePPr, "w:bidi");
              var styleRPr = mCurrentChapter.AddElement(bidiStyle, "w:rPr");
              mCurrentChapter.AddElement(styleRPr, "w:rtl");
              mCurrentChapter.SetAttribute(bidiStyle, "w:type", "paragraph");
              mCurrentChapter.SetAttribute(bidiStyle, "w:styleId", "DefaultBidi");
              var styleName = mCurrentChapter.AddElement(bidiStyle, "w:name");
              mCurrentChapter.SetAttribute(styleName, "w:val", "DefaultBidi");
              if (XmlNodeWrapper.LookupChildWithAttribute(styles, "w:style", "w:styleId", "DefaultBidi") == null)
                styles.AppendChild(bidiStyle);
              mCurrentChapter.SetAttribute(pStyle, "w:val", "DefaultBidi");
            }

            mBlockStack.Push(footnotePara);
            mCurrentParagraph = footnotePara;
          }
          else
          {
            var entry = new LogEntry();
            entry.ErrorID = 110011;
            entry.Subsystem = mSubsystemUIString;
            entry.File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath();
            entry.Message = StringResources.Get(22, "Cannot convert expanding text to footnotes, within another footnote. The text will be auto-expanded instead.");
            LogWarning(entry);
          }
        }
        else
        {
          var entry = new LogEntry();
          entry.ErrorID = 40025;
          entry.Subsystem = StringResources.Get(27, "Header/Footer Compiler");
          entry.Message = StringResources.Get(4, "Footnotes are not allowed in Headers or Footers. Expanding effect will be auto-expanded in the output.");
          LogWarning(entry);
        }
      }

      ProcessTopicLayoutChildren(box, null);

      // The stack is popped only if its top is still the footnote paragraph pushed here; then the
      // previous paragraph becomes current again if one remains.
      if (ExpandingTextConversion == "footnote" && !mProcessingHeaderFooter && footnotePara == mBlockStack.Peek())
      {
        mBlockStack.Pop();

        if (mBlockStack.Count > 0)
          mCurrentParagraph = mBlockStack.Peek();
      }
    }

    protected void ProcessPopupBody(IBox box, XmlNode changeNode)
    {
      // Printed output has no popups, so the body is written inline.
      ProcessTopicLayoutChildren(box, changeNode);
    }

    /// <summary>
    /// Walks up from the current paragraph. It returns true on reaching w:footnote before w:body or
    /// wx:sect, and false with no current paragraph or at the root.
    /// </summary>
    private bool IsWithinFootnote()
    {
      if (mCurrentParagraph == null)
        return false;

      for (var node = mCurrentParagraph; node != null; node = node.ParentNode)
      {
        if (node.Name == "wx:sect" || node.Name == "w:body")
          return false;

        if (node.Name == "w:footnote")
          return true;
      }

      return false;
    }

    /// <summary>
    /// Copies each collected end-of-book note after the current paragraph in collection order. It
    /// then closes the paragraph, empties the list and restarts numbering at 1, so the next
    /// endnotes proxy starts fresh.
    /// </summary>
    protected void ProcessEndnotesProxy(IBox box)
    {
      AssureParagraph(box, null);
      SetupEndnoteStyles(box);
      // insertAfter moves forward with each note, so the notes keep their order.
      var insertAfter = mCurrentParagraph;

      foreach (XmlNode bookNote in mEndOfBookNotes)
      {
        // Book notes of an earlier chapter belong to that chapter's document.
        var note = insertAfter.OwnerDocument.ImportNode(bookNote, true);
        if (box.CachedStyle.Direction == CssDirection.Rtl)
        {
          // For rtl boxes, alignment from the box's text-align is added only to notes that have no
          // w:jc yet.
          var pPr = mCurrentChapter.AcquireElement(note, "w:pPr");
          if (mCurrentChapter.LookupChild(pPr, "w:jc") == null)
            mCurrentChapter.SetRunTextAlign(pPr, box.CachedStyle.TextAlign, "w:jc");
        }

        insertAfter.ParentNode.InsertAfter(note, insertAfter);
        insertAfter = note;
      }

      CloseParagraph();
      mEndOfBookNotes = new List<XmlNode>();
      mNextEndOfBookNote = 1;
    }

    /// <summary>
    /// Resolves the CSS classes named by the inherited properties mc-footnote-comment-style and
    /// mc-footnote-style. The first is computed on a standalone span from the stylesheet, the
    /// second through GetInheritedStyle. Both go to SetupEndnotes along with the direction and
    /// language.
    /// </summary>
    private void SetupEndnoteStyles(IBox box)
    {
      var className = box.CachedStyle.Style.LookupFullyInheritedString("mc-footnote-comment-style");
      var creator = new XmlNodeCreator("span");
      creator.SetAttribute("class", className);
      var commentStyle = new CssInheritedStyle(new CssComputedStyle(box.Layout.Stylesheet.GetUncachedStyle(creator.Node, creator.Node, CssSkipLocalStyle.EqualPriorityPlusBaseStyle), true));

      className = box.CachedStyle.Style.LookupFullyInheritedString("mc-footnote-style");
      var footnoteStyle = GetInheritedStyle(box, "span", className, CssSkipLocalStyle.EqualPriorityPlusBaseStyle);

      mCurrentChapter.BoxDirection = box.NearestBlockBox.HasRTL ? CssDirection.Rtl : CssDirection.Ltr;
      mCurrentChapter.Language = GetComputedLanguage();
      mCurrentChapter.SetupEndnotes(box.CachedStyle, commentStyle, footnoteStyle);
    }

    /// <summary>
    /// Stores the body frame's offsets as pending margins and the page size, in twips. For an
    /// 816×1056 px page with a frame from x 96 to 720, both left and right margins are 96 px. A
    /// square page counts as portrait.
    /// </summary>
    protected void ProcessBodyFlow(IUrl sourceUrl, PageXmlPageObject page, FrameXmlPageObject frame)
    {
      Rectangle frameRect = frame.GetViewRectangle();
      Rectangle pageRect = page.GetViewRectangle();
      // CheckFramePositions only logs a warning; the rectangles are not changed.
      CheckFramePositions(sourceUrl, page, ref pageRect, ref frameRect);

      mPendingLeftMargin = ConvertLengthToTwips(String.Format("{0} px", frameRect.Left));
      mPendingRightMargin = ConvertLengthToTwips(String.Format("{0} px", pageRect.Width - frameRect.Right));
      mPendingTopMargin = ConvertLengthToTwips(String.Format("{0} px", frameRect.Top));
      mPendingBottomMargin = ConvertLengthToTwips(String.Format("{0} px", pageRect.Height - frameRect.Bottom));
      mPendingPageHeight = ConvertLengthToTwips(String.Format("{0} px", pageRect.Height));
      mPendingPageWidth = ConvertLengthToTwips(String.Format("{0} px", pageRect.Width));

      mPendingPageOrientation = "portrait";
      if (pageRect.Height < pageRect.Width)
        mPendingPageOrientation = "landscape";
    }

    /// <summary>
    /// The footer margin is the distance from the footer frame's bottom to the bottom of the page's
    /// display rectangle, and it is written to w:pgMar w:footer. The footer flow is then laid out
    /// and written into the footer chosen for the page type, or into both the even and odd footers
    /// for "both".
    /// </summary>
    protected void ProcessFooterFlow(IUrl sourceUrl, PageXmlPageObject page, XmlPageFlow footerFlow)
    {
      Rectangle pageRect = page.GetViewRectangle();
      Rectangle frameRect = footerFlow.Frames[0].GetViewRectangle();
      var footerMargin = String.Format("{0} px", page.GetDisplayRect().Height - frameRect.Bottom);
      mPendingFooterMargin = ConvertLengthToTwips(footerMargin);
      CheckFramePositions(sourceUrl, page, ref pageRect, ref frameRect);

      var pgMar = mCurrentChapter.AcquireChild(mSectionProperties, "w:pgMar");
      mCurrentChapter.SetAttribute(pgMar, "w:footer", mPendingFooterMargin);

      using (var renderer = new PageFlowRenderer(footerFlow, this, mMasterStylesheet, mBrandingStylesheet, null, StylesheetsCache, null, default(BoxDocument.Mode), null))
      {
        renderer.LayoutSettings.Medium = Medium;
        renderer.Layout();

        if (renderer.BoxLayout.RootBox.BodyBox != null)
        {
          var replaced = 0;
          replaced += ProcessEquationBoxes(renderer);

          foreach (IBox qrBox in renderer.BoxLayout.QrCodeBoxes)
            replaced += ReplaceQrCodeBox(qrBox);

          // Replacing equation or QR code boxes changes the boxes, so a full second layout runs
          // before writing.
          if (replaced > 0)
          {
            renderer.BoxLayout.FullLayout = true;
            renderer.Layout();
          }

          SetPropertiesForHeaderFooterBox(page);
          var footerType = ConvertPageTypeToFeaderType(page.PageType);

          if (footerType == "both")
          {
            // mCurrentSection points ProcessFooterProxy at the footer being written; it is cleared
            // once the footers are written.
            mCurrentSection = mCurrentChapter.AddFooter(mSectionProperties, "even");
            ProcessFooterProxy(renderer.BoxLayout.RootBox.BodyBox);
            mCurrentSection = mCurrentChapter.AddFooter(mSectionProperties, "odd");
            ProcessFooterProxy(renderer.BoxLayout.RootBox.BodyBox);
          }
          else
          {
            mCurrentSection = mCurrentChapter.AddFooter(mSectionProperties, footerType);
            ProcessFooterProxy(renderer.BoxLayout.RootBox.BodyBox);
          }

          mCurrentSection = null;
        }
      }
    }

    /// <summary>
    /// This mirrors ProcessFooterFlow, except that the header margin is the header frame's top
    /// offset and goes to w:pgMar w:header.
    /// </summary>
    protected void ProcessHeaderFlow(IUrl sourceUrl, PageXmlPageObject page, XmlPageFlow headerFlow)
    {
      Rectangle pageRect = page.GetViewRectangle();
      Rectangle frameRect = headerFlow.Frames[0].GetViewRectangle();
      var headerMargin = String.Format("{0} px", frameRect.Top);
      CheckFramePositions(sourceUrl, page, ref pageRect, ref frameRect);
      mPendingHeaderMargin = ConvertLengthToTwips(headerMargin);

      var pgMar = mCurrentChapter.AcquireChild(mSectionProperties, "w:pgMar");
      mCurrentChapter.SetAttribute(pgMar, "w:header", mPendingHeaderMargin);

      using (var renderer = new PageFlowRenderer(headerFlow, this, mMasterStylesheet, mBrandingStylesheet, null, StylesheetsCache, null, default(BoxDocument.Mode), null))
      {
        renderer.LayoutSettings.Medium = Medium;
        renderer.Layout();

        if (renderer.BoxLayout.RootBox.BodyBox != null)
        {
          var replaced = 0;
          replaced += ProcessEquationBoxes(renderer);

          foreach (IBox qrBox in renderer.BoxLayout.QrCodeBoxes)
            replaced += ReplaceQrCodeBox(qrBox);

          if (replaced > 0)
          {
            renderer.BoxLayout.FullLayout = true;
            renderer.Layout();
          }

          SetPropertiesForHeaderFooterBox(page);
          var headerType = ConvertPageTypeToFeaderType(page.PageType);

          if (headerType == "both")
          {
            mCurrentSection = mCurrentChapter.AddHeader(mSectionProperties, "even");
            ProcessHeaderProxy(renderer.BoxLayout.RootBox.BodyBox);
            mCurrentSection = mCurrentChapter.AddHeader(mSectionProperties, "odd");
            ProcessHeaderProxy(renderer.BoxLayout.RootBox.BodyBox);
          }
          else
          {
            mCurrentSection = mCurrentChapter.AddHeader(mSectionProperties, headerType);
            ProcessHeaderProxy(renderer.BoxLayout.RootBox.BodyBox);
          }

          mCurrentSection = null;
        }
      }
    }

    /// <summary>
    /// Returns how many equation boxes ReplaceEquationBox replaced; zero when there are none.
    /// </summary>
    private int ProcessEquationBoxes(PageFlowRenderer renderer)
    {
      var replaced = 0;

      foreach (IBox equationBox in renderer.BoxLayout.EquationBoxes)
        replaced += this.ReplaceEquationBox(equationBox);

      return replaced;
    }

    /// <summary>
    /// Logs warning 110020 when a frame reaches past the page on any side, at most once per page
    /// name, using mPageLayouts to remember names already reported.
    /// </summary>
    private void CheckFramePositions(IUrl sourceUrl, PageXmlPageObject page, ref Rectangle pageRect, ref Rectangle frameRect)
    {
      if (frameRect.Left < pageRect.Left || frameRect.Top < pageRect.Top || frameRect.Right > pageRect.Right || frameRect.Bottom > pageRect.Bottom)
      {
        if (!mPageLayouts.Contains(page.Name))
        {
          mPageLayouts.Add(page.Name);

          var entry = new LogEntry();
          entry.ErrorID = 110020;
          entry.Subsystem = mSubsystemUIString;
          entry.Message = StringResources.Get(84, "A header, body, and/or footer frame is outside the page layout boundaries supported by Microsoft Word.");
          entry.File = sourceUrl.Name;
          LogWarning(entry);
        }
      }
    }

    /// <summary>
    /// Applies a page layout to the current chapter's section properties. A null or empty layout
    /// resets them and clears the pending layout. A missing or excluded file is only logged. With
    /// no chapter yet, the layout and type are stored as pending.
    /// </summary>
    protected void ProcessPageLayout(IUrl pageLayout, String pageTypePassedIn)
    {
      if (pageLayout == null)
      {
        ResetSectionProperties();
        mPendingPageLayout = null;
        mPendingPageType = null;
        return;
      }

      if (!pageLayout.DoesFileExist())
      {
        var entry = new LogEntry();
        entry.ErrorID = 40014;
        entry.Subsystem = mSubsystemUIString;
        entry.Message = StringResources.Get(43, "Page layout file does not exist.");
        entry.File = pageLayout.ToFileSystemPath();
        LogWarning(entry);
        return;
      }

      if (!IncludeInBuild(pageLayout))
      {
        var message = String.Format(StringResources.Get(3, "Excluded from output:{0}."), IsCloudBuild ? pageLayout.ToRelative(Project.BaseUrl).ToString() : pageLayout.ToString());
        LogLine(message);
        return;
      }

      if (mCurrentChapter == null)
      {
        mPendingPageLayout = pageLayout;
        mPendingPageType = pageTypePassedIn;
        return;
      }

      using (var doc = new XmlPageDocument())
      {
        // Preview mode reads the source layout; otherwise the output copy is read.
        var layoutUrl = InPreviewMode ? pageLayout : GetOutputUrl(pageLayout);
        doc.Load(layoutUrl);

        if (doc.Pages.Count == 0)
        {
          ResetSectionProperties();
          mPendingPageLayout = null;
          mPendingPageType = null;
          return;
        }

        var hasNormal = doc.FindPageType(CatapultPageLayoutFile.NORMAL) != null;
        var hasLeft = doc.FindPageType(CatapultPageLayoutFile.LEFT) != null;
        var hasRight = doc.FindPageType(CatapultPageLayoutFile.RIGHT) != null;
        var hasTitle = doc.FindPageType(CatapultPageLayoutFile.TITLE) != null;
        var pageType = pageTypePassedIn;

        // With no page type given, the order of preference is right, left, normal, then title.
        // When another type wins, the title page is removed from the loaded document before the
        // frames are processed.
        if (pageTypePassedIn == null)
        {
          if (hasRight)
          {
            pageType = CatapultPageLayoutFile.RIGHT;
            doc.Pages.Remove(doc.FindPage(doc.FindPageType(CatapultPageLayoutFile.TITLE)));
          }
          else if (hasLeft)
          {
            pageType = CatapultPageLayoutFile.LEFT;
            doc.Pages.Remove(doc.FindPage(doc.FindPageType(CatapultPageLayoutFile.TITLE)));
          }
          else if (hasNormal)
          {
            pageType = CatapultPageLayoutFile.NORMAL;
            doc.Pages.Remove(doc.FindPage(doc.FindPageType(CatapultPageLayoutFile.TITLE)));
          }
          else if (hasTitle)
            pageType = CatapultPageLayoutFile.TITLE;
          else
            pageType = CatapultPageLayoutFile.NORMAL;
        }

        ProcessBodyFrame(doc, pageType);
        ProcessPageMargins();
        ProcessPageSize();
        ProcessHeaderFooterFrames(doc, pageType, hasNormal, hasLeft, hasRight);

        // TOC numbering is applied when either value is set; mPageNumberFormat changes only when a
        // format is given.
        if (mTocPageNumberFormat != null || mTocStartNumber != null)
        {
          ProcessPageNumbering(mTocPageNumberFormat, mTocStartNumber);

          if (mTocPageNumberFormat != null)
            mPageNumberFormat = mTocPageNumberFormat;
        }

        var sectionType = mCurrentChapter.AcquireChild(mSectionProperties, "w:type");

        // && binds before ||. A left page type, or a layout with only left among left, right and
        // normal, gets an even-page break; the same holds for right and odd-page; anything else
        // gets next-page.
        if (pageType == "left" || pageTypePassedIn == null && hasLeft && !hasRight && !hasNormal)
          mCurrentChapter.SetAttribute(sectionType, "w:val", "even-page");
        else if (pageType == "right" || pageTypePassedIn == null && hasRight && !hasLeft && !hasNormal)
          mCurrentChapter.SetAttribute(sectionType, "w:val", "odd-page");
        else
          mCurrentChapter.SetAttribute(sectionType, "w:val", "next-page");
      }

      mPendingPageLayout = pageLayout;
    }

    /// <summary>
    /// Picks the body page in the order right, left, normal, title, then falls back to the first
    /// page, or null when the layout has no pages.
    /// </summary>
    protected PageXmlPageObject FindBodyPage(XmlPageDocument doc)
    {
      var pageName = doc.FindPageType(CatapultPageLayoutFile.RIGHT);
      if (pageName != null)
        return doc.FindPage(pageName);

      pageName = doc.FindPageType(CatapultPageLayoutFile.LEFT);
      if (pageName != null)
        return doc.FindPage(pageName);

      pageName = doc.FindPageType(CatapultPageLayoutFile.NORMAL);
      if (pageName != null)
        return doc.FindPage(pageName);

      pageName = doc.FindPageType(CatapultPageLayoutFile.TITLE);
      if (pageName != null)
        return doc.FindPage(pageName);

      if (doc.Pages.Count > 0)
        return doc.Pages[0];

      return null;
    }
  }
}
