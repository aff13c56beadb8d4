/*
 * Writes the inline content of a WordprocessingML document: paragraphs, runs, field codes,
 * bookmarks, hyperlinks, tracked-change and comment annotations, footnote or endnote references,
 * embedded images, and MathML equations rendered as formatted runs. Bookmarks and annotations draw
 * their ids from the shared mNextAnnotationId counter, and mCommentId carries a comment's id from
 * its start annotation to the next annotation written. SetupEndnotes switches the later
 * AddFootnoteRun calls to endnotes and supplies their default styles. Field helpers write only the
 * code, separator and result, so callers wrap them between AddBeginFieldChar and AddEndFieldChar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;

namespace TELTATRO.MsWordKit
{
    public partial class MsWordDocument
    {
        /// <summary>
        /// Holds the id of the last comment annotation written, or -1 after any other type, so that
        /// a Word.Comment.End following a Word.Comment.Start reuses the start's id.
        /// </summary>
        private int mCommentId = -1;
        /// <summary>
        /// Set by SetupEndnotes. AddFootnoteRun then writes w:endnote rather than w:footnote.
        /// </summary>
        private bool mUseEndnotes;

        public XmlNode AddParagraph(XmlNode parent, string text = null, IInheritedStyle style = null, bool isHeaderFooter = false)
        {
            // The paragraph is placed first; FillParagraph then applies the style and adds text.
            return FillParagraph(InsertInSection(parent, CreateElement("w:p")), text, style);
        }

        public XmlNode AppendParagraph(string text = null, IInheritedStyle style = null)
        {
            // Appends to the section that AcquireSection returns.
            return AddParagraph(AcquireSection(), text, style, false);
        }

        public void AppendParagraphToEnd(XmlNode paragraph)
        {
            InsertInSection(AcquireSection(), paragraph);
        }

        public XmlNode AddParagraphAfter(XmlNode after, IInheritedStyle style = null)
        {
            // Inserts the paragraph as the next sibling of after, under the same parent.
            return FillParagraph(after.ParentNode.InsertAfter(CreateElement("w:p"), after), null, style);
        }

        public XmlNode AddParagraphAfter(XmlNode after, string styleName)
        {
            XmlNode p = AddParagraphAfter(after);
            // The name is mapped to a style id before it is stored in w:pStyle.
            SetVal(AcquireChild(p, "w:pPr"), "w:pStyle", StyleIdOf(styleName));
            return p;
        }

        private XmlNode FillParagraph(XmlNode p, string text, IInheritedStyle style)
        {
            if (style != null)
                SetParagraphStyle(style, p, false);
            // Null or empty text leaves the paragraph without runs.
            if (!string.IsNullOrEmpty(text))
                AddRun(p, text);
            return p;
        }

        /// <summary>Adds a run of text; a change node of an insertion or deletion wraps it in a revision annotation.</summary>
        public XmlNode AddRun(XmlNode parent, string text, IInheritedStyle style = null, XmlNode changeNode = null)
        {
            XmlNode target = parent;
            bool deleted = false;
            // Only AddChange and RemoveChange nodes wrap the run. Any other change node leaves the
            // run directly in the parent.
            if (changeNode != null && (changeNode.LocalName == "AddChange" || changeNode.LocalName == "RemoveChange"))
            {
                deleted = changeNode.LocalName == "RemoveChange";
                // The run goes inside the annotation's content element, not straight into the
                // parent.
                target = AddElement(AppendAnnotationTag(changeNode, parent, null), WordConsts.kAMLTag_Content);
            }
            XmlNode run = AddElement(target, "w:r");
            SetRunStyleName(run, AcquireCharacterStyle(style));
            if (text != null)
                AddText(run, deleted ? "w:delText" : "w:t", text);
            return run;
        }

        public XmlNode AddRun(XmlNode parent, string text, IInheritedStyle style, bool isAutoNumber)
        {
            return AddRun(parent, text, style);
        }

        private XmlNode AddText(XmlNode run, string name, string text)
        {
            XmlNode t = AddElement(run, name);
            t.InnerText = text;
            return t;
        }

        public void SetRunStyleName(XmlNode run, string styleName)
        {
            if (string.IsNullOrEmpty(styleName))
                return;
            // w:rPr must come first in the run and w:rStyle first in w:rPr, so both are prepended
            // when created. An existing w:rStyle is overwritten.
            XmlNode rPr = LookupChild(run, "w:rPr") ?? run.PrependChild(CreateElement("w:rPr"));
            XmlNode rStyle = LookupChild(rPr, "w:rStyle") ?? rPr.PrependChild(CreateElement("w:rStyle"));
            SetAttribute(rStyle, "w:val", styleName);
        }

        public XmlNode AddDelText(XmlNode parent, string text)
        {
            XmlNode run = AddElement(parent, "w:r");
            // Null text is written as an empty w:delText.
            AddText(run, "w:delText", text ?? string.Empty);
            return run;
        }

        public XmlNode AddTabChar(XmlNode parent)
        {
            XmlNode run = AddElement(parent, "w:r");
            AddElement(run, "w:tab");
            return run;
        }

        public XmlNode AddLineBreak(XmlNode paragraph)
        {
            XmlNode run = AddElement(paragraph, "w:r");
            AddElement(run, "w:br");
            return run;
        }

        public XmlNode AddSimpleField(XmlNode parent, string instr, XmlNode run)
        {
            // The instruction is stored as an attribute. The given run is moved inside the field
            // as its displayed result.
            XmlNode field = AddElement(parent, "w:fldSimple", "w:instr", instr);
            if (run != null)
                field.AppendChild(run);
            return field;
        }

        public void RemoveSimpleField(XmlNode parent, string instr)
        {
            // Writes the instruction as deleted instruction text in a new run rather than removing
            // any existing field.
            AddText(AddElement(parent, "w:r"), "w:delInstrText", instr);
        }

        private XmlNode AddFieldChar(XmlNode parent, string type, string charStyleName)
        {
            XmlNode run = AddElement(parent, "w:r");
            SetRunStyleName(run, charStyleName);
            AddElement(run, "w:fldChar", "w:fldCharType", type);
            return run;
        }

        public void AddBeginFieldChar(XmlNode parent, string charStyleName = null)
        {
            AddFieldChar(parent, "begin", charStyleName);
        }

        public void AddSeparateFieldChar(XmlNode parent)
        {
            AddFieldChar(parent, "separate", null);
        }

        public void AddEndFieldChar(XmlNode parent, string charStyleName = null)
        {
            AddFieldChar(parent, "end", charStyleName);
        }

        public void AddInstrText(XmlNode parent, string instr)
        {
            AddText(AddElement(parent, "w:r"), "w:instrText", instr);
        }

        /// <summary>Writes a field's code, separator and result between the begin and end characters that the caller adds.</summary>
        private XmlNode AddFieldCode(XmlNode parent, string instr, string result, bool isTracked, string charStyleName)
        {
            // Order: the code run, the separate character, then the result run. Tracked fields use
            // the deleted forms of both texts.
            XmlNode code = AddElement(parent, "w:r");
            SetRunStyleName(code, charStyleName);
            AddText(code, isTracked ? "w:delInstrText" : "w:instrText", instr);
            AddFieldChar(parent, "separate", charStyleName);
            XmlNode run = AddElement(parent, "w:r");
            SetRunStyleName(run, charStyleName);
            AddText(run, isTracked ? "w:delText" : "w:t", result);
            return run;
        }

        public XmlNode AddPageNumberFieldCode(XmlNode parent, string format, string charStyleName, bool isTracked)
        {
            // A format of Arabic gives " PAGE \* Arabic ". The result shows "1" until the field is
            // updated.
            return AddFieldCode(parent, string.Format(" PAGE \\* {0} ", format), "1", isTracked, charStyleName);
        }

        public XmlNode AddPageCountFieldCode(XmlNode parent, string format, bool isTracked, IInheritedStyle style)
        {
            return AddFieldCode(parent, string.Format(" NUMPAGES \\* {0} ", format), "1", isTracked, AcquireCharacterStyle(style));
        }

        public XmlNode AddDateFieldCode(XmlNode parent, string format, bool isTracked, IInheritedStyle style)
        {
            // The shown result is the current time, formatted with the same string the field code
            // carries.
            return AddFieldCode(parent, string.Format(" DATE \\@ \"{0}\" ", format), DateTime.Now.ToString(format), isTracked, AcquireCharacterStyle(style));
        }

        public XmlNode AddTimeFieldCode(XmlNode parent, string format, bool isTracked, IInheritedStyle style)
        {
            // The field code keeps "am/pm", while the placeholder result uses .NET's "tt"
            // designator for the same thing.
            return AddFieldCode(parent, string.Format(" TIME \\@ \"{0}\" ", format), DateTime.Now.ToString(format.Replace("am/pm", "tt")), isTracked, AcquireCharacterStyle(style));
        }

        public void AddPageRefFieldCode(XmlNode parent, string bookmarkName)
        {
            // Writes only the instruction text. \h makes the page reference a link to the
            // bookmark.
            AddInstrText(parent, string.Format(" PAGEREF {0} \\* MERGEFORMAT \\h ", bookmarkName));
        }

        public void AddTocFieldCode(XmlNode parent, bool isDelete)
        {
            // Covers heading levels 1 to 9, with hyperlinked entries.
            string instr = " TOC \\o \"1-9\" \\h \\z \\u ";
            if (isDelete)
                RemoveSimpleField(parent, instr);
            else
                AddInstrText(parent, instr);
        }

        /// <summary>Puts a bookmark start and end at the start of the paragraph; returns the start.</summary>
        public XmlNode AddBookmark(XmlNode paragraph, string name)
        {
            // Start and end share one id, taken from the counter that annotations also use.
            int id = mNextAnnotationId++;
            XmlNode start = CreateElement("aml:annotation");
            SetAttribute(start, "aml:id", id);
            SetAttribute(start, "w:type", "Word.Bookmark.Start");
            SetAttribute(start, "w:name", name);
            XmlNode end = CreateElement("aml:annotation");
            SetAttribute(end, "aml:id", id);
            SetAttribute(end, "w:type", "Word.Bookmark.End");
            // Given a run, the bookmark is inserted just before that run, with its end right after
            // its start.
            if (paragraph.Name == "w:r")
            {
                paragraph.ParentNode.InsertBefore(start, paragraph);
                paragraph.ParentNode.InsertAfter(end, start);
                return start;
            }
            // Placed after w:pPr. If there is none, InsertAfter with null makes the start the
            // first child.
            paragraph.InsertAfter(start, LookupChild(paragraph, "w:pPr"));
            paragraph.InsertAfter(end, start);
            return start;
        }

        /// <summary>A w:hlink to a URL or a bookmark; the caller puts the runs inside it.</summary>
        public XmlNode AddHyperlink(XmlNode parent, string destUrl, string bookmark, string title)
        {
            // Without a URL or a bookmark, nothing is created.
            if (string.IsNullOrEmpty(destUrl) && string.IsNullOrEmpty(bookmark))
                return null;
            XmlNode link = CreateElement("w:hlink");
            SetAttribute(link, "w:dest", string.IsNullOrEmpty(destUrl) ? null : destUrl);
            SetAttribute(link, "w:bookmark", string.IsNullOrEmpty(bookmark) ? null : bookmark);
            SetAttribute(link, "w:screenTip", string.IsNullOrEmpty(title) ? null : title);
            // The link is placed through InsertInSection, like paragraphs and tables.
            return InsertInSection(parent, link);
        }

        /// <summary>
        /// Appends an aml:annotation of the given type (by default an insertion, or a deletion for a remove change)
        /// for a change node; null when there is no change node.
        /// </summary>
        public XmlNode AppendAnnotationTag(XmlNode changeNode, XmlNode parent, string annotationType = null)
        {
            if (changeNode == null)
                return null;
            if (annotationType == null)
                annotationType = changeNode.LocalName == "RemoveChange" ? "Word.Deletion" : "Word.Insertion";
            int id;
            // A comment start always takes a new id. Other types reuse the stored comment id when
            // one is held, else take a new one.
            if (annotationType == "Word.Comment.Start" || mCommentId < 0)
                id = mNextAnnotationId++;
            else
                id = mCommentId;
            bool comment = annotationType == "Word.Comment.Start" || annotationType == "Word.Comment.End";
            mCommentId = comment ? id : -1;
            XmlNode annotation = AddElement(parent, "aml:annotation");
            SetAttribute(annotation, "aml:id", id);
            SetAttribute(annotation, "w:type", annotationType);
            if (comment)
                return annotation;
            // The author comes from the user attribute, else the OS user name. The date comes from
            // timestamp, then date.
            string author = GetAttribute(changeNode, "user") ?? Environment.UserName;
            string date = GetAttribute(changeNode, "timestamp") ?? GetAttribute(changeNode, "date");
            DateTime time;
            // A missing or unparsable date falls back to the current time.
            if (date == null || !DateTime.TryParse(date, out time))
                time = DateTime.Now;
            SetAttribute(annotation, "aml:author", author);
            // Minutes are the finest unit kept; seconds are written as 00.
            SetAttribute(annotation, "aml:createdate", time.ToString("yyyy-MM-ddTHH:mm:00Z"));
            return annotation;
        }

        /// <summary>Marks a run's formatting as changed (a Word.Formatting annotation in its w:rPr).</summary>
        public void AddRunPropertiesMarkup(XmlNode changeNode, XmlNode run)
        {
            // Only runs get formatting marks, and removals are skipped.
            if (changeNode == null || run == null || run.Name != "w:r" || changeNode.LocalName == "RemoveChange")
                return;
            XmlNode annotation = AppendAnnotationTag(changeNode, AcquireChild(run, "w:rPr"), "Word.Formatting");
            // The annotation carries an empty w:rPr in its content element, standing for the run's
            // earlier formatting.
            AddElement(AddElement(annotation, WordConsts.kAMLTag_Content), "w:rPr");
        }

        public void SetupFootnotes(IInheritedStyle style)
        {
            XmlNode footnotePr = AcquireChild(AcquireDocPr(), "w:footnotePr");
            // Footnotes are numbered in decimal.
            SetVal(footnotePr, "w:numFmt", "decimal");
        }

        /// <summary>From now on, notes are written as endnotes, at the end of the document.</summary>
        public void SetupEndnotes(IInheritedStyle boxStyle, IInheritedStyle commentStyle, IInheritedStyle footnoteStyle)
        {
            XmlNode endnotePr = AcquireChild(AcquireDocPr(), "w:endnotePr");
            SetVal(endnotePr, "w:pos", "doc-end");
            SetVal(endnotePr, "w:numFmt", "decimal");
            // Stored for AddFootnoteRun when it is called without explicit styles.
            mEndnoteReferenceStyle = AcquireCharacterStyle(footnoteStyle);
            mEndnoteTextStyle = AcquireCharacterStyle(commentStyle);
            mUseEndnotes = true;
        }

        private string mEndnoteReferenceStyle;
        private string mEndnoteTextStyle;

        /// <summary>Adds a footnote (or endnote) reference run to the paragraph; returns the note's paragraph.</summary>
        public XmlNode AddFootnoteRun(XmlNode paragraph, string footnoteStyle = null, string commentStyle = null)
        {
            string kind = mUseEndnotes ? "endnote" : "footnote";
            // An explicit style wins. With endnotes, the style set up by SetupEndnotes comes next,
            // then the built-in reference style name.
            footnoteStyle = footnoteStyle ?? (mUseEndnotes ? mEndnoteReferenceStyle : null) ?? (mUseEndnotes ? "EndnoteReference" : "FootnoteReference");
            commentStyle = commentStyle ?? (mUseEndnotes ? mEndnoteTextStyle : null);
            XmlNode run = AddElement(paragraph, "w:r");
            SetRunStyleName(run, footnoteStyle);
            // The note element sits inside the reference run. Its paragraph repeats the reference
            // mark, followed by a space.
            XmlNode note = AddElement(run, "w:" + kind);
            XmlNode p = AddElement(note, "w:p");
            SetVal(AddElement(p, "w:pPr"), "w:pStyle", mUseEndnotes ? "EndnoteText" : "FootnoteText");
            XmlNode reference = AddElement(p, "w:r");
            SetRunStyleName(reference, footnoteStyle);
            AddElement(reference, "w:" + kind + "Ref");
            // The space run takes the text style. The caller appends the note text to the returned
            // paragraph.
            XmlNode space = AddText(AddElement(p, "w:r"), "w:t", " ");
            SetRunStyleName(space.ParentNode, commentStyle);
            return p;
        }

        /// <summary>Embeds an image file (w:pict with w:binData and a v:shape at the image's or the given size).</summary>
        public XmlNode AddImage(XmlNode paragraph, IUrl imageUrl, string alt, int imageId, IInheritedStyle style, Value userWidth = null, Value userHeight = null)
        {
            string path = imageUrl.ToFileSystemPath();
            // The file is read once for the embedded bytes and opened again for its pixel size and
            // resolution.
            byte[] bytes = File.ReadAllBytes(path);
            float width, height;
            using (Image image = Image.FromFile(path))
            {
                // Pixels become points at the image's resolution, or 96 dpi when none is recorded:
                // 960px at 96 dpi gives 720pt.
                width = image.Width * 72f / (image.HorizontalResolution > 0 ? image.HorizontalResolution : 96f);
                height = image.Height * 72f / (image.VerticalResolution > 0 ? image.VerticalResolution : 96f);
            }
            // Percent sizes are ignored, so the image keeps its natural size in that dimension.
            bool hasWidth = userWidth != null && userWidth.Unit != Unit.Percent;
            bool hasHeight = userHeight != null && userHeight.Unit != Unit.Percent;
            // Example: a 200x100 image has a ratio of 0.5. A user width of 300pt with no height
            // gives a height of 150pt.
            float ratio = width > 0 ? height / width : 1f;
            if (hasWidth)
            {
                width = userWidth.GetPointValue();
                if (!hasHeight)
                    height = width * ratio;
            }
            if (hasHeight)
            {
                height = userHeight.GetPointValue();
                // A zero ratio would divide by zero, so the natural width is then kept.
                if (!hasWidth && ratio > 0)
                    width = height / ratio;
            }
            string name = string.Format("wordml://{0:D8}{1}", imageId + 1, Path.GetExtension(path).ToLowerInvariant());
            XmlNode run = AddElement(paragraph, "w:r");
            XmlNode pict = AddElement(run, "w:pict");
            XmlNode bin = AddElement(pict, "w:binData", "w:name", name);
            // The whole file is embedded as base64, and v:imagedata refers to it by the same name.
            bin.InnerText = Convert.ToBase64String(bytes);
            XmlNode shape = AddElement(pict, "v:shape");
            // The shape id is offset by imageId, so each image id gives a distinct shape id.
            SetAttribute(shape, "id", string.Format("_x0000_i{0}", 1025 + imageId));
            SetAttribute(shape, "type", "#_x0000_t75");
            SetAttribute(shape, "alt", string.IsNullOrEmpty(alt) ? null : alt);
            // Invariant culture keeps a dot as the decimal mark, with at most two decimals.
            SetAttribute(shape, "style", string.Format(System.Globalization.CultureInfo.InvariantCulture, "width:{0:0.##}pt;height:{1:0.##}pt", width, height));
            XmlNode data = AddElement(shape, "v:imagedata");
            SetAttribute(data, "src", name);
            SetAttribute(data, "o:title", alt ?? string.Empty);
            return run;
        }

        /// <summary>Writes a MathML equation as runs: identifiers in italics, the scripts of msup/msub raised or lowered.</summary>
        public XmlNode AddEquation(XmlNode paragraph, XmlNode sourceElement, int id)
        {
            XmlNode first = null;
            // first receives the first run written. It stays null when the equation has no text.
            AddMathRuns(paragraph, sourceElement, null, ref first);
            return first;
        }

        private void AddMathRuns(XmlNode paragraph, XmlNode node, string vertAlign, ref XmlNode first)
        {
            // Text is trimmed, and whitespace-only nodes write nothing.
            if (node.NodeType == XmlNodeType.Text && node.Value.Trim().Length > 0)
            {
                XmlNode run = AddRun(paragraph, node.Value.Trim());
                first = first ?? run;
                // Only text directly under mi is italicized.
                if (node.ParentNode.LocalName == "mi")
                    AddElement(AcquireChildBefore(run, "w:rPr", "w:t"), "w:i");
                if (vertAlign != null)
                    SetAttribute(AddElement(AcquireChildBefore(run, "w:rPr", "w:t"), "w:vertAlign"), "w:val", vertAlign);
            }
            int index = 0;
            foreach (XmlNode child in node.ChildNodes)
            {
                // The element check runs before index++, so only element children are counted. In
                // msup or msub, the first is the base and each later one is a script.
                bool script = child.NodeType == XmlNodeType.Element && index++ > 0 && (node.LocalName == "msup" || node.LocalName == "msub");
                // A script's descendants inherit its alignment. Children of other elements pass
                // the current alignment on unchanged.
                AddMathRuns(paragraph, child, script ? (node.LocalName == "msup" ? "superscript" : "subscript") : vertAlign, ref first);
            }
        }
    }
}
