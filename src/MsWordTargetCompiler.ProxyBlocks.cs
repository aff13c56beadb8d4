/*
 * Handles proxy boxes met while a topic is laid out for Word output, prepares each topic before
 * its layout is processed, and provides helpers that write Word XML markup into the current
 * chapter. ProcessProxyBlocks reads the box's mc-proxy style value and does one of three things:
 * it hands the box to a dedicated processor, inserts a holder paragraph tagged with an ID it also
 * puts on the source element, or logs a warning and adds nothing. UpdateSourceFile formats
 * auto-numbers, sets page-reference templates, updates cross-references, resets per-topic state
 * and picks a master stylesheet once. It then walks the topic layout. The markup helpers build
 * runs, fields, deletions and comments through mCurrentChapter, so they need a current chapter,
 * and AddPageRefMarkup also needs mCurrentParagraph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using TELTATRO.CatapultCompilerKit;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CommonInterfacesKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.MimicFlareIntegrationKit;
using TELTATRO.MsWordKit;

using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlTextKit;


namespace TELTATRO.CatapultCompilerMsWordKit
{
  public partial class MsWordTargetCompiler : PrinterBasedTargetCompiler
  {
    #region Methods (10) 

    /// <summary>
    /// A missing or unrecognized mc-proxy value does nothing. The four holder proxies
    /// (relationships, list-of, concepts, mini-toc) each use their own counter, post-incremented,
    /// to build the ID. For example, the first list-of proxy gets "$$_listOfProxy0_$$" and the next
    /// gets "$$_listOfProxy1_$$". The same ID goes on the source element and on the holder
    /// paragraph so the two can be matched later.
    /// </summary>
    protected void ProcessProxyBlocks(IBox box)
    {
      // The change node is fetched once, before the dispatch, so any holder branch can copy its
      // tracked-change id onto the holder paragraph.
      var changeNode = RetrieveChangeNode(box.SourceElement);

      var proxy = box.CachedStyle.Style.LookupString("mc-proxy");
      if (proxy == "toc")
      {
        ProcessTocProxy(box);
      }
      else if (proxy == "index")
      {
        ProcessIndexProxy(box);
      }
      else if (proxy == "glossary")
      {
        ProcessGlossaryProxy(box);
      }
      else if (proxy == "header")
      {
        ProcessHeaderProxy(box);
      }
      else if (proxy == "footer")
      {
        ProcessFooterProxy(box);
      }
      else if (proxy == "endnotes")
      {
        ProcessEndnotesProxy(box);
      }
      else if (proxy == "faq")
      {
        ProcessFaqProxy(box);
      }
      else if (proxy == "relationships")
      {
        // InsertProxyHolderNode needs a current chapter, so with none the proxy is skipped after a
        // warning, as the other holder proxies are.
        if (mCurrentChapter == null)
        {
          var log = new LogEntry();
          log.ErrorID = 40016;
          log.Subsystem = StringResources.Get(63, "Relationships Proxy Compiler");
          log.Message = StringResources.Get(99, "Relationships proxy will not be converted properly when it is the first item of a chapter. This proxy will be skipped. Try inserting text in the topic before the proxy.");
          log.File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath();
          LogWarning(log);
          return;
        }

        var uniqueID = string.Format("$$_relationshipsProxy{0}_$$", mRelationshipsProxyCounter++);

        box.SourceElement.SetAttributeString("relationshipsProxyHolder", uniqueID);

        var holder = InsertProxyHolderNode();

        holder.SetAttributeString("relationshipsProxyHolder", uniqueID);

        // Only when tracked changes are preserved and the box lies inside a change does the holder
        // get the change's id and the current topic id. This ties the change back to the topic it
        // came from.
        if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
          && changeNode != null)
        {
          var id = changeNode.GetAttributeString("TorbeTra:id", "", true, preserveProxyString: true);
          holder.SetAttributeString("TorbeTra:changeId", id);
          holder.SetAttributeString("TorbeTra:changeTopicId", CurrentTopicID.ToString());
        }
      }
      else if (proxy == "list-of")
      {
        // Same guard as the relationships branch, but with its own error ID and message; skipping
        // here also leaves the counter unchanged.
        if (mCurrentChapter == null)
        {
          var log = new LogEntry();
          log.ErrorID = 40007;
          log.Subsystem = mSubsystemUIString;
          log.Message = StringResources.Get(59, "List Of proxy will not be converted properly when it is the first item of a chapter. This proxy will be skipped. Try inserting text in the topic before the proxy.");
          log.File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath();
          LogWarning(log);
          return;
        }

        var uniqueID = string.Format("$$_listOfProxy{0}_$$", mListOfProxyCounter++);

        box.SourceElement.SetAttributeString("listOfProxyHolder", uniqueID);

        var holder = InsertProxyHolderNode();

        holder.SetAttributeString("listOfProxyHolder", uniqueID);

        if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
          && changeNode != null)
        {
          var id = changeNode.GetAttributeString("TorbeTra:id", "", true, preserveProxyString: true);
          holder.SetAttributeString("TorbeTra:changeId", id);
          holder.SetAttributeString("TorbeTra:changeTopicId", CurrentTopicID.ToString());
        }
      }
      else if (proxy == "concepts")
      {
        if (mCurrentChapter == null)
        {
          var log = new LogEntry();
          log.ErrorID = 40006;
          log.Subsystem = mSubsystemUIString;
          log.Message = StringResources.Get(60, "Concept proxy will not be converted properly when it is the first item of a chapter. This proxy will be skipped. Try inserting text in the topic before the proxy.");
          log.File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath();
          LogWarning(log);
          return;
        }

        var uniqueID = string.Format("$$_conceptProxy{0}_$$", mConceptProxyCounter++);

        box.SourceElement.SetAttributeString("conceptProxyHolder", uniqueID);

        var holder = InsertProxyHolderNode();

        holder.SetAttributeString("conceptProxyHolder", uniqueID);

        if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
          && changeNode != null)
        {
          var id = changeNode.GetAttributeString("TorbeTra:id", "", true, preserveProxyString: true);
          holder.SetAttributeString("TorbeTra:changeId", id);
          holder.SetAttributeString("TorbeTra:changeTopicId", CurrentTopicID.ToString());
        }
      }
      else if (proxy == "mini-toc")
      {
        if (mCurrentChapter == null)
        {
          var log = new LogEntry();
          log.ErrorID = 40005;
          log.Subsystem = mSubsystemUIString;
          log.Message = StringResources.Get(61, "Mini-TOC proxy will not be converted properly when it is the first item of a chapter. This proxy will be skipped. Try inserting text in the topic before the proxy.");
          log.File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath();
          LogWarning(log);
          return;
        }

        var uniqueID = string.Format("$$_miniTocProxy{0}_$$", mMiniTocProxyCounter++);

        box.SourceElement.SetAttributeString("miniTocProxyHolder", uniqueID);

        // Unlike the other holders, the mini-TOC holder is kept in a field, so each mini-TOC proxy
        // replaces the reference to the previous one.
        mMiniTocHolder = InsertProxyHolderNode();

        mMiniTocHolder.SetAttributeString("miniTocProxyHolder", uniqueID);

        if (Target.PreserveTrackedChanges == PreserveTrackedChangesType.Yes
          && changeNode != null)
        {
          var id = changeNode.GetAttributeString("TorbeTra:id", "", true, preserveProxyString: true);
          mMiniTocHolder.SetAttributeString("TorbeTra:changeId", id);
          mMiniTocHolder.SetAttributeString("TorbeTra:changeTopicId", CurrentTopicID.ToString());
        }
      }
      else if (proxy == "topic-toolbar")
      {
        // The proxies from here to the end of the method (topic toolbar, search bar, menu, search
        // results, account, knowledge and promotion) only log a warning naming the
        // project-relative file. Nothing is added to the chapter, so the proxy is dropped from the
        // output.
        IUrl fileUrl = box.Layout.BoxDocument.SourceUrl;

        LogEntry le = new LogEntry();
        le.ErrorID = 40003;
        le.Subsystem = mSubsystemUIString;
        le.File = fileUrl.ToFileSystemPath();
        le.Message = string.Format(StringResources.Get(68, "Topic Toolbar proxy found in file: \"{0}\". It will be removed from the output."), fileUrl.ToRelative(Project.BaseUrl).PlainPath);
        LogWarning(le);
      }
      else if (proxy == "searchbar")
      {
        IUrl fileUrl = box.Layout.BoxDocument.SourceUrl;

        LogEntry le = new LogEntry();
        le.ErrorID = 40043;
        le.Subsystem = mSubsystemUIString;
        le.File = fileUrl.ToFileSystemPath();
        le.Message = string.Format(StringResources.Get(79, "Search bar proxy found in file: \"{0}\". It will be removed from the output."), fileUrl.ToRelative(Project.BaseUrl).PlainPath);
        LogWarning(le);
      }
      else if (proxy == "menu")
      {
        IUrl fileUrl = box.Layout.BoxDocument.SourceUrl;

        LogEntry le = new LogEntry();
        le.ErrorID = 40045;
        le.Subsystem = mSubsystemUIString;
        le.File = fileUrl.ToFileSystemPath();
        le.Message = string.Format(StringResources.Get(80, "Menu proxy found in file: \"{0}\". It will be removed from the output."), fileUrl.ToRelative(Project.BaseUrl).PlainPath);
        LogWarning(le);
      }
      else if (proxy == "searchresults")
      {
        IUrl fileUrl = box.Layout.BoxDocument.SourceUrl;

        LogEntry le = new LogEntry();
        le.ErrorID = 40044;
        le.Subsystem = mSubsystemUIString;
        le.File = fileUrl.ToFileSystemPath();
        le.Message = string.Format(StringResources.Get(81, "Search results proxy found in file: \"{0}\". It will be removed from the output."), fileUrl.ToRelative(Project.BaseUrl).PlainPath);
        LogWarning(le);
      }
      else if (proxy == "centralaccount")
      {
        IUrl fileUrl = box.Layout.BoxDocument.SourceUrl;

        LogEntry le = new LogEntry
        {
          ErrorID = 40046,
          Subsystem = mSubsystemUIString,
          File = fileUrl.ToFileSystemPath(),
          Message = string.Format(StringResources.Get(87, "Flare Online account proxy found in file: \"{0}\". It will be removed from the output."), fileUrl.ToRelative(Project.BaseUrl).PlainPath)
        };
        LogWarning(le);
      }
      else if (proxy == "knowledge")
      {
        IUrl fileUrl = box.Layout.BoxDocument.SourceUrl;

        LogEntry le = new LogEntry();
        le.ErrorID = 10186;
        le.Subsystem = mSubsystemUIString;
        le.File = fileUrl.ToFileSystemPath();
        le.Message = string.Format(StringResources.Get(97, "Knowledge proxy found in file: \"{0}\". It will be removed from the output."), fileUrl.ToRelative(Project.BaseUrl).PlainPath);
        LogWarning(le);
      }
      else if (proxy == "promotion")
      {
        IUrl fileUrl = box.Layout.BoxDocument.SourceUrl;

        LogEntry le = new LogEntry();
        le.ErrorID = 10189;
        le.Subsystem = mSubsystemUIString;
        le.File = fileUrl.ToFileSystemPath();
        le.Message = string.Format(StringResources.Get(98, "Promotion proxy found in file: \"{0}\". It will be removed from the output."), fileUrl.ToRelative(Project.BaseUrl).PlainPath);
        LogWarning(le);
      }
    }

    /// <summary>
    /// Callers must ensure mCurrentChapter is not null; the holder branches check this first. With
    /// blocks open on mBlockStack, the paragraph is added relative to the innermost one (the top of
    /// the stack); otherwise it is appended at the end of the chapter.
    /// </summary>
    protected XmlNode InsertProxyHolderNode()
    {
      if (mBlockStack.Count > 0)
      {
        return mCurrentChapter.AddParagraph(mBlockStack.Peek());
      }
      else
      {
        return mCurrentChapter.AppendParagraph();
      }
    }

    protected override int UpdateSourceFile(BoxDocumentCompiler comp)
    {
      // The count comes from the base implementation and is returned unchanged. Everything after
      // this is per-topic setup for the Word output.
      int count = base.UpdateSourceFile(comp);

      // Auto-number formatting runs only when the layout has auto-numbered boxes.
      if (comp.BoxLayout.AutoNumberedBoxes.Count > 0)
      {
        DocumentFormatter.SetAttributes = true;
        DocumentFormatter.FormatAutoNumbers(comp.BoxLayout.BoxDocument.XmlDocument, null, comp.BoxLayout.Stylesheet);
      }

      // These page-number templates are set before UpdateCrossReferences is called. They produce
      // spans with the $tempSpan$ class around $xref...$ tokens instead of real numbers.
      DocumentFormatter.Formatter.PresetPageNumXml = "<span class=\"$tempSpan$\">$xrefpage$</span>";
      DocumentFormatter.Formatter.PageCount = "<span class=\"$tempSpan$\">$xrefpagecount$</span>";
      DocumentFormatter.Formatter.PresetPageRefXml = "<span class=\"$tempSpan$\">$xrefpageref$</span>";
      DocumentFormatter.Formatter.InjectParaNumPointers = true;

      UpdateCrossReferences(comp);

      // Maps each auto-numbered box's paragraph pointer hash to its autonum attribute, which may
      // be null. A later box with the same hash overwrites the earlier entry.
      foreach (IBox box in comp.BoxLayout.AutoNumberedBoxes)
      {
        string numFormat = box.SourceElement.GetAttributeString("TorbeTra:autonum", null, true);
        string code = Formatter.GenerateParagraphPointerHashCode(box.SourceElement);
        ParagraphMap[code] = numFormat;
      }

      // A fresh map for each topic, registered under the topic's source URL. Compiling the same
      // URL again replaces the earlier map.
      mTopicHtml2WordMap = new Dictionary<string, XmlNode>();
      mHtml2WordMap[comp.BoxDocument.SourceUrl] = mTopicHtml2WordMap;

      mProcessedFirstParagraph = false;

      mCurrentRootBox = comp.BoxLayout.RootBox;

      // The master stylesheet is chosen only once per compiler. It is the project's master
      // stylesheet for the target; failing that, it is the first stylesheet of the first topic
      // that has any. Later topics keep this choice.
      if (mMasterStylesheet == null)
      {
        mMasterStylesheet = Project.GetMasterStylesheetUrl(Target);

        if (mMasterStylesheet == null && mCurrentRootBox.Layout.Stylesheet.Stylesheets.Count > 0)
        {
          var firstStylesheet = mCurrentRootBox.Layout.Stylesheet.Stylesheets[0];
          if (firstStylesheet != null)
          {
            mMasterStylesheet = firstStylesheet.SourceUrl;
          }
        }
      }

      // Notes collected for the end of the topic while the layout is processed are written after
      // it, so this order matters.
      ProcessTopicLayout(comp.BoxLayout.RootBox);
      GenerateEndOfNotesBlock(mEndOfTopicNotes, ref mNextEndOfTopicNote);

      return count;
    }

    /// <summary>
    /// Builds a simple field with the given instruction text and a result run showing "1". When
    /// asked, the field is preceded by the localized "on page" text, whose default ends in a
    /// no-break space. The result run gets the innermost Word character style on the stack, if
    /// there is one.
    /// </summary>
    private XmlNode AddPageRefMarkup(string text, bool addCrossReferenceOnPage)
    {
      var run = mCurrentChapter.CreateElement("w:r");

      if (addCrossReferenceOnPage)
      {
        mCurrentChapter.AddRun(mCurrentParagraph, DocumentFormatter.Formatter.Format(GetLanguageSkinProperty(GetComputedLanguage(), "Formats/CrossReferenceOnPage", StringResources.Get(86, "on page\u00A0"))));
      }

      if (mWordCharacterStyleStack.Count > 0)
      {
        mCurrentChapter.SetRunStyleName(run, mWordCharacterStyleStack.Peek());
      }

      // "1" is only placeholder result text inside the field.
      mCurrentChapter.AcquireChild(run, "w:t").InnerText = "1";

      return mCurrentChapter.AddSimpleField(mCurrentParagraph, text, run);
    }
    /// <summary>
    /// Returns the run of the deleted text; null, and no deleted text, when no annotation could be created for the change.
    /// </summary>
    private XmlNode AddDeleteChangeMarkup(XmlNode changeNode, XmlNode paragraph, string text)
    {
      var annotationDelete = mCurrentChapter.AppendAnnotationTag(changeNode, paragraph);
      XmlNode run = null;

      if (annotationDelete != null)
      {
        // The deleted text sits in a w:delText inside the annotation's aml:content, not in a
        // normal w:t.
        var content = mCurrentChapter.AddElement(annotationDelete, "aml:content");

        run = mCurrentChapter.AddElement(content, "w:r");

        mCurrentChapter.AddElement(run, "w:delText").InnerText = text;
      }

      return run;
    }
    /// <summary>
    /// Returns the commented run. The comment end tag and the reference are added even when the start tag was not created.
    /// </summary>
    private XmlNode AddCommentMarkup(XmlNode changeNode, XmlNode paragraph, string innerText, XmlNode image = null)
    {
      // The run starts as the image. If the start tag is not created, the image is returned
      // without being appended, and null is returned when there is no image.
      XmlNode run = image;
      if (mCurrentChapter.AppendAnnotationTag(changeNode, paragraph, "Word.Comment.Start") != null)
      {
        if (image != null)
        {
          paragraph.AppendChild(image);
        }
        else
        {
          run = mCurrentChapter.AddElement(paragraph, "w:r");
          mCurrentChapter.AddElement(run, "w:t").InnerText = innerText;
        }
      }

      mCurrentChapter.AppendAnnotationTag(changeNode, paragraph, "Word.Comment.End");

      AddCommentReference(changeNode, paragraph);

      return run;
    }
    /// <summary>
    /// Adds a CommentReference-styled run holding a Word.Comment annotation. Its content paragraph
    /// uses the CommentText style and starts with an annotationRef run followed by the comment
    /// text. The text always comes from the TorbeTra:comment attribute of the node passed in, even
    /// when another change node is used for the annotation.
    /// </summary>
    private void AddCommentReference(XmlNode changeNode, XmlNode paragraph)
    {
      var originalChangeNode = changeNode;
      // If a change node is found from the given node, its TorbeTra:id is cleared before the
      // annotation is made from it. Otherwise the given node is used as it is.
      changeNode = RetrieveChangeNode(changeNode);
      if (changeNode == null)
      {
        changeNode = originalChangeNode;
      }
      else
      {
        XmlNodeWrapper.SetAttributeString(changeNode, "TorbeTra:id", string.Empty);
      }

      var run = mCurrentChapter.AddElement(paragraph, "w:r");

      var rPr = mCurrentChapter.AddElement(run, "w:rPr");

      var rStyle = mCurrentChapter.AddElement(rPr, "w:rStyle");

      mCurrentChapter.SetAttribute(rStyle, "w:val", "CommentReference");

      var anno = mCurrentChapter.AppendAnnotationTag(changeNode, run, "Word.Comment");

      var content = mCurrentChapter.AddElement(anno, "aml:content");

      var commentPara = mCurrentChapter.AddElement(content, "w:p");

      var pPr = mCurrentChapter.AddElement(commentPara, "w:pPr");

      var pStyle = mCurrentChapter.AddElement(pPr, "w:pStyle");

      mCurrentChapter.SetAttribute(pStyle, "w:val", "CommentText");

      var annotationRefRun = mCurrentChapter.AddElement(commentPara, "w:r");

      var annotationRefRPr = mCurrentChapter.AddElement(annotationRefRun, "w:rPr");

      var annotationRefRStyle = mCurrentChapter.AddElement(annotationRefRPr, "w:rStyle");

      mCurrentChapter.SetAttribute(annotationRefRStyle, "w:val", "CommentReference");

      mCurrentChapter.AddElement(annotationRefRun, "w:annotationRef");

      var comment = originalChangeNode.GetAttributeString("TorbeTra:comment", "", true, preserveProxyString: true);

      // The verbatim string splits on the literal four characters backslash, r, backslash, n, not
      // on a real line break, and empty pieces are dropped.
      var commentParts = comment.Split(new[] { @"\r\n" }, StringSplitOptions.RemoveEmptyEntries);

      // A single part writes the whole comment unchanged. For example, a comment that begins with
      // the separator and has text after it yields one part, so the separator stays in the text.
      // An empty comment yields zero parts, and the loop then writes no text at all.
      if (commentParts.Length == 1)
      {
        var textRun = mCurrentChapter.AddElement(commentPara, "w:r");

        mCurrentChapter.AddElement(textRun, "w:t").InnerText = comment;
      }
      else
      {
        for (var i = 0; i < commentParts.Length; i++)
        {
          var textRun = mCurrentChapter.AddElement(commentPara, "w:r");

          mCurrentChapter.AddElement(textRun, "w:t").InnerText = commentParts[i];
          if (i < commentParts.Length - 1)
          {
            // Each part except the last is followed by a new paragraph, so N parts give N comment
            // paragraphs. For example, "a", separator, "b" gives two paragraphs.
            commentPara = mCurrentChapter.AddParagraphAfter(commentPara);
          }
        }
      }
    }
    /// <summary>
    /// Collects the paths of all existing chapters, then appends 1, 2 and so on to the original
    /// name from GetFileName until the path is unused. For example, if "ch" is taken the result is
    /// "ch1", and if "ch1" is also taken it is "ch2"; the counter is never stacked, so "ch12" is
    /// not produced.
    /// </summary>
    private IUrl ToUniqueChapterFilename(IUrl url)
    {
      Url uniqueUrl = url.ToUrl();
      string fileName = uniqueUrl.GetFileName();
      int cnt = 0;
      StringList usedUrl = new StringList();
      foreach (MsWordDocument chapter in mChapters)
      {
        usedUrl.AddUnique(chapter.SourceUrl.ToFileSystemPath());
      }

      while (usedUrl.Contains(uniqueUrl.ToFileSystemPath()))
      {
        uniqueUrl.SetFileName(fileName + (++cnt).ToString());
      }
      return uniqueUrl;
    }

    /// <summary>
    /// Looks for the autonum attribute on the box and then on its nearest block box. When one is
    /// found, the method stores its plain text, position, source node and style in the pending
    /// fields. With no attribute on either box, the pending format is left null and the other
    /// pending fields are untouched.
    /// </summary>
    protected void SetupAutoNumFormat(IBox box)
    {
      IBox autoNumBox = box;

      mPendingAutoNumFormat = autoNumBox.SourceElement.GetAttributeString("TorbeTra:autonum", null, true);
      if (mPendingAutoNumFormat == null)
      {
        autoNumBox = box.NearestBlockBox;
        mPendingAutoNumFormat = autoNumBox.SourceElement.GetAttributeString("TorbeTra:autonum", null, true);
      }

      if (mPendingAutoNumFormat != null)
      {
        // Parsing the format as inner XML of a throwaway element and reading InnerText removes any
        // markup and keeps only its text.
        var doc = new XmlNodeCreator("dummy");
        doc.Node.InnerXml = mPendingAutoNumFormat;
        mPendingAutoNumFormat = doc.Node.InnerText;
        mPendingAutoNumType = autoNumBox.CachedStyle.Style.AutoNumberPosition;

        // A position of None falls back to InsideBefore, so a pending format always has a usable
        // position.
        if (mPendingAutoNumType == CssAutoNumberPosition.None)
        {
          mPendingAutoNumType = CssAutoNumberPosition.InsideBefore;
        }

        mPendingAutoNumNode = autoNumBox.SourceElement;

        // The class style is resolved by creating a temporary span with that class and asking the
        // stylesheet for that element's inherited style.
        var autoNumClassName = autoNumBox.CachedStyle.Style.LookupString("mc-auto-number-class", null);
        if (autoNumClassName != null)
        {
          var node = XmlDocumentWrapper.CreateElement(autoNumBox.CachedStyle.Style.Element.OwnerDocument, "span");
          XmlNodeWrapper.SetAttribute(node, "class", autoNumClassName);
          mPendingAutoNumStyle = autoNumBox.CachedStyle.Style.Stylesheet.GetInheritedStyle(node);
        }
        else
        {
          // Without a class, formats that contain formatting commands such as {b} or {color...}
          // log a warning, and the pending format becomes the raw format, commands included. This
          // branch leaves mPendingAutoNumStyle as it was.
          var format = autoNumBox.CachedStyle.AutoNumberFormat;
          if (format.Contains("{b}") ||
              format.Contains("{i}") ||
              format.Contains("{u}") ||
              format.Contains("{bg") ||
              format.Contains("{color") ||
              format.Contains("{default}") ||
              format.Contains("{family") ||
              format.Contains("{size") ||
              format.Contains("{sub}") ||
              format.Contains("{sup}"))
          {
            var log = new LogEntry();
            log.ErrorID = 110003;
            log.Subsystem = mSubsystemUIString;
            log.Message = StringResources.Get(24, "Warning: Format auto-number commands can not be converted in MS Word output. See the help for more information.");
            log.File = CurrentTopicSourceFile.SourceUrl.ToFileSystemPath();
            LogWarning(log);

            mPendingAutoNumFormat = format;
          }
        }
      }
    }

    /// <summary>
    /// Only the first instruction whose trimmed text starts with "TC" is rewritten; the method
    /// returns right after it. The paragraph's w:t texts are joined and placed inside the
    /// instruction's quotes.
    /// </summary>
    protected void PostProcessTocText(XmlNode para)
    {
      // Do the TOC post processing now!

      foreach (XmlNode instrNode in para.LookupDescendantsWithAttribute("w:instrText"))
      {
        if (instrNode.InnerText.Trim().StartsWith("TC"))
        {
          // find the text node
          var sb = new StringBuilder();
          foreach (XmlNode textNode in para.LookupDescendantsWithAttribute("w:t"))
          {
            sb.Append(textNode.InnerText);
          }

          // With no paragraph text, the instruction is left as it is.
          if (sb.Length == 0)
          {
            return;
          }

          var paraText = sb.ToString();
          var start = instrNode.InnerText.IndexOf('"');
          // A quote at index 0 of the instruction, or no quote at all, leaves the instruction
          // unchanged.
          if (start > 0)
          {
            var quoteIndex = paraText.IndexOf('"');
            if (quoteIndex >= 0)
            {
              // Quotes in the text become \" so they don't end the field argument. When the text
              // starts with a quote, a space is put in front, so "A" b becomes a space, then \"A\"
              // b.
              if (quoteIndex == 0)
              {
                paraText = " " + paraText.Replace("\"", @"\""");
              }
              else
              {
                paraText = paraText.Replace("\"", @"\""");
              }
            }
            sb = new StringBuilder();
            // Keeps the instruction up to and including its first quote, inserts the text, then
            // keeps everything from the last quote on. The last quote is found in the unchanged
            // original, so TC "old" \l 1 with the text New becomes TC "New" \l 1.
            sb.Append(instrNode.InnerText.Substring(0, start + 1));
            sb.Append(paraText);
            start = instrNode.InnerText.LastIndexOf('"');
            sb.Append(instrNode.InnerText.Substring(start));
            instrNode.InnerText = sb.ToString();
          }
          return;
        }
      }
    }

    #endregion Methods 
  }
}
