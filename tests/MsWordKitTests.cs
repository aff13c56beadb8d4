/*
 * Drives MsWordDocument directly against the Chapter.xml resource. xUnit makes a new instance for
 * each fact, so the constructor loads a fresh document every time. Style builds CSS styles on
 * throwaway elements, which are turned into Word paragraph and character styles and read back with
 * Val. Further facts cover table merging, field codes, bookmarks, tracked changes, comments and
 * saving. Measures are compared in Word units: twentieths of a point for spacing, half points for
 * font size and eighths of a point for borders.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.MsWordKit;
using Xunit;

namespace TELTATRO.Tests
{
    public class MsWordKitTests
    {
        /// <summary>
        /// Owner document for the elements Style creates; they are never inserted into it.
        /// </summary>
        private readonly XmlDocument mSource = new XmlDocument();
        private readonly MsWordDocument mDoc = new MsWordDocument(false);
        private readonly XmlNamespaceManager mNs;

        public MsWordKitTests()
        {
            mDoc.Load(new Url("resources:MsWordCompiler/Chapter.xml"));
            // The prefixes are bound in the loaded document's name table, so XPath over its nodes
            // can use w and aml.
            mNs = new XmlNamespaceManager(mDoc.AcquireBody().OwnerDocument.NameTable);
            mNs.AddNamespace("w", WordConsts.kWordNs);
            mNs.AddNamespace("aml", WordConsts.kAmlNs);
        }

        /// <summary>
        /// Properties come as name and value pairs. The element supplies only its tag and class,
        /// which decide the style name, and no stylesheet takes part.
        /// </summary>
        private IInheritedStyle Style(string tag, string cls, params string[] properties)
        {
            XmlElement e = mSource.CreateElement(tag);
            if (cls != null)
                e.SetAttribute("class", cls);
            var props = new Dictionary<string, string>();
            for (int i = 0; i < properties.Length; i += 2)
                props[properties[i]] = properties[i + 1];
            return new CssInheritedStyle(new CssComputedStyle(null, e, null, props));
        }

        /// <summary>
        /// The attribute's prefix picks the namespace, w for Word and anything else for AML; a
        /// missing node gives null.
        /// </summary>
        private string Val(XmlNode node, string path, string attribute = "w:val")
        {
            XmlElement e = (XmlElement)node.SelectSingleNode(path, mNs);
            string[] name = attribute.Split(':');
            return e == null ? null : e.GetAttribute(name[1], name[0] == "w" ? WordConsts.kWordNs : WordConsts.kAmlNs);
        }

        [Fact]
        public void CssStyleBecomesWordProperties()
        {
            IInheritedStyle css = Style("p", "Note", "margin-top", "6pt", "margin-left", "0.25in", "text-indent", "-9pt", "text-align", "center",
                "font-weight", "bold", "font-style", "italic", "font-size", "14pt", "color", "red", "font-family", "'Arial', sans-serif",
                "border-bottom-style", "solid", "border-bottom-width", "1pt", "background-color", "#eee", "mc-heading-level", "2");
            // The style name joins tag and class with "_", so p with class Note gives "p_Note".
            XmlNode p = mDoc.AppendParagraph("Hello", css);
            Assert.Equal("p_Note", Val(p, "w:pPr/w:pStyle"));
            XmlNode style = mDoc.AcquireParagraphStyle(css, false);
            // A second request with the same style returns the cached node, not a new one.
            Assert.Same(style, mDoc.AcquireParagraphStyle(css, false));
            // Worked values: 6pt × 20 = 120; 0.25in = 360; a −9pt text indent becomes a 180
            // hanging indent; a 1pt border × 8 = 8; 14pt × 2 = 28 half points. Level 2 becomes
            // outline level 1, counted from 0. Only the bottom border was set, so no top border is
            // written.
            Assert.Equal("120", Val(style, "w:pPr/w:spacing", "w:before"));
            Assert.Equal("360", Val(style, "w:pPr/w:ind", "w:left"));
            Assert.Equal("180", Val(style, "w:pPr/w:ind", "w:hanging"));
            Assert.Equal("center", Val(style, "w:pPr/w:jc"));
            Assert.Equal("8", Val(style, "w:pPr/w:pBdr/w:bottom", "w:sz"));
            Assert.Null(style.SelectSingleNode("w:pPr/w:pBdr/w:top", mNs));
            Assert.Equal("EEEEEE", Val(style, "w:pPr/w:shd", "w:fill"));
            Assert.Equal("1", Val(style, "w:pPr/w:outlineLvl"));
            Assert.NotNull(style.SelectSingleNode("w:rPr/w:b", mNs));
            Assert.NotNull(style.SelectSingleNode("w:rPr/w:i", mNs));
            Assert.Equal("28", Val(style, "w:rPr/w:sz"));
            Assert.Equal("FF0000", Val(style, "w:rPr/w:color"));
            // Only the first family in the list is used, without its quotes.
            Assert.Equal("Arial", Val(style, "w:rPr/w:rFonts", "w:ascii"));
            // Heading levels are recorded for the TOC, and the cache groups style ids under their
            // base name.
            Assert.Equal(2, mDoc.TocHeadings["p_Note"]);
            Assert.Contains("p_Note", mDoc.StyleCache["p_Note"]);

            // A right-to-left box direction gives a second style, "p_Note_rtl", under the same
            // cache key, which now holds two entries.
            mDoc.BoxDirection = CssDirection.Rtl;
            XmlNode rtl = mDoc.AcquireParagraphStyle(css, false);
            Assert.Equal("p_Note_rtl", mDoc.GetAttribute(rtl, "styleId"));
            Assert.Equal(2, mDoc.StyleCache["p_Note"].Count);

            // An explicit normal weight writes no bold element, and underline becomes "single".
            string charStyle = mDoc.AcquireCharacterStyle(Style("span", "Key", "font-weight", "normal", "text-decoration", "underline"));
            XmlNode run = mDoc.AddRun(p, "key");
            mDoc.SetRunStyleName(run, charStyle);
            Assert.Equal(charStyle, Val(run, "w:rPr/w:rStyle"));
            XmlNode charNode = mDoc.AcquireBody().OwnerDocument.SelectSingleNode("//w:style[@w:styleId='" + charStyle + "']", mNs);
            Assert.Null(charNode.SelectSingleNode("w:rPr/w:b", mNs));
            Assert.Equal("single", Val(charNode, "w:rPr/w:u"));

            // GetAttribute finds the value with or without the prefix; setting null removes it.
            mDoc.SetAttribute(run, "w:foo", "1");
            Assert.Equal("1", mDoc.GetAttribute(run, "foo"));
            mDoc.SetAttribute(run, "w:foo", null);
            Assert.Null(mDoc.GetAttribute(run, "w:foo"));
        }

        [Fact]
        public void MergedCells()
        {
            // The grid's first column of 100 is expected as 1500 twips, which is 100 px at 96 per
            // inch (75pt) times 20; "1in" gives 1440.
            XmlNode table = mDoc.AddTable(mDoc.AcquireSection(), null, false, false);
            XmlNode grid = mDoc.AddTableGrid(table);
            mDoc.AddGridCol(grid, 100f);
            mDoc.AddGridCol(grid, new Value("1in"));
            XmlNode row1 = mDoc.AddTableRow(table, null);
            // The cell width is read from the grid column at CurrentColumnIndex, so the index is
            // set before the cell is added.
            mDoc.CurrentColumnIndex = 0;
            XmlNode start = mDoc.AddTableCell(row1, null, false);
            mDoc.SetHmergeStart(start);
            mDoc.SetVmergeStart(start);
            // Covered cells are plain w:tc elements marked to continue the merge. The vertically
            // covered cell gets w:tcPr as its first child plus a paragraph, while the starting
            // cell gets no paragraph.
            XmlNode covered = mDoc.AddElement(row1, "w:tc");
            mDoc.AddHMergeCell(covered, true);
            XmlNode row2 = mDoc.AddTableRow(table, null);
            XmlNode below = mDoc.AddElement(row2, "w:tc");
            mDoc.AddVMergeCell(below, true);

            Assert.Equal("1500", Val(grid, "w:gridCol[1]", "w:w"));
            Assert.Equal("1440", Val(grid, "w:gridCol[2]", "w:w"));
            Assert.Equal("1500", Val(start, "w:tcPr/w:tcW", "w:w"));
            Assert.Equal("restart", Val(start, "w:tcPr/w:hmerge"));
            Assert.Equal("restart", Val(start, "w:tcPr/w:vmerge"));
            Assert.Equal("continue", Val(covered, "w:tcPr/w:hmerge"));
            Assert.Equal("continue", Val(below, "w:tcPr/w:vmerge"));
            Assert.Equal("w:tcPr", below.FirstChild.Name);
            Assert.NotNull(below.SelectSingleNode("w:p", mNs));
            Assert.Null(start.SelectSingleNode("w:p", mNs));
            // The table goes into the section ahead of its w:sectPr, which stays last.
            Assert.Same(table, mDoc.AcquireSection().SelectSingleNode("w:tbl", mNs));
            Assert.Equal("w:sectPr", mDoc.AcquireSection().LastChild.Name);
        }

        [Fact]
        public void FieldCodeAndResult()
        {
            XmlNode p = mDoc.AppendParagraph();
            // A field is five runs: begin, the instruction, separate, a placeholder result "1"
            // carrying the style, and end. The begin and end calls frame the field code call.
            mDoc.AddBeginFieldChar(p, "PageChar");
            mDoc.AddPageNumberFieldCode(p, "Arabic", "PageChar", false);
            mDoc.AddEndFieldChar(p, "PageChar");
            XmlNodeList runs = p.SelectNodes("w:r", mNs);
            Assert.Equal(5, runs.Count);
            Assert.Equal("begin", Val(runs[0], "w:fldChar", "w:fldCharType"));
            Assert.Equal(" PAGE \\* Arabic ", runs[1].SelectSingleNode("w:instrText", mNs).InnerText);
            Assert.Equal("separate", Val(runs[2], "w:fldChar", "w:fldCharType"));
            Assert.Equal("1", runs[3].SelectSingleNode("w:t", mNs).InnerText);
            Assert.Equal("end", Val(runs[4], "w:fldChar", "w:fldCharType"));
            Assert.Equal("PageChar", Val(runs[3], "w:rPr/w:rStyle"));

            XmlNode tracked = mDoc.AppendParagraph();
            // With tracking on, the date field's instruction and result are written as deleted
            // text, and the result is the current year in the given format.
            mDoc.AddDateFieldCode(tracked, "yyyy", true, null);
            Assert.Equal(" DATE \\@ \"yyyy\" ", tracked.SelectSingleNode("w:r/w:delInstrText", mNs).InnerText);
            Assert.Equal(System.DateTime.Now.Year.ToString(), tracked.SelectSingleNode("w:r/w:delText", mNs).InnerText);

            // The bookmark's start and end are annotations sharing one aml:id, the first typed
            // Word.Bookmark.Start.
            XmlNode bookmark = mDoc.AddBookmark(p, "target");
            mDoc.AddSimpleField(tracked, " PAGEREF target \\h \\* Arabic ", null);
            Assert.Equal("Word.Bookmark.Start", Val(p, "aml:annotation[1]", "w:type"));
            Assert.Equal("target", mDoc.GetAttribute(bookmark, "w:name"));
            Assert.Equal(Val(p, "aml:annotation[1]", "aml:id"), Val(p, "aml:annotation[2]", "aml:id"));
            Assert.Equal(" PAGEREF target \\h \\* Arabic ", Val(tracked, "w:fldSimple", "w:instr"));
        }

        [Fact]
        public void RevisionAroundRun()
        {
            XmlDocument changes = new XmlDocument();
            XmlElement add = changes.CreateElement("TorbeTra", "AddChange", "http://www.teltatro.com/TorbeTra");
            XmlElement remove = changes.CreateElement("TorbeTra", "RemoveChange", "http://www.teltatro.com/TorbeTra");
            XmlNode p = mDoc.AppendParagraph();
            // A run with an add change is wrapped in a Word.Insertion annotation that has an
            // author, with the run itself inside aml:content.
            XmlNode run = mDoc.AddRun(p, "new text", null, add);
            XmlNode insertion = p.SelectSingleNode("aml:annotation", mNs);
            Assert.Equal("Word.Insertion", Val(insertion, ".", "w:type"));
            Assert.NotNull(Val(insertion, ".", "aml:author"));
            Assert.Same(run, insertion.SelectSingleNode("aml:content/w:r", mNs));
            Assert.Equal("new text", run.InnerText);

            // With a remove change the text goes into w:delText inside a Word.Deletion annotation.
            // With no change, no annotation is added and null is returned.
            mDoc.AddRun(p, "old text", null, remove);
            XmlNode deletion = p.SelectSingleNode("aml:annotation[@w:type='Word.Deletion']", mNs);
            Assert.Equal("old text", deletion.SelectSingleNode("aml:content/w:r/w:delText", mNs).InnerText);
            Assert.Null(mDoc.AppendAnnotationTag(null, p, "Word.Insertion"));

            // The comment's start, end and body added for the same change share one id, which
            // differs from the insertion's id.
            XmlNode start = mDoc.AppendAnnotationTag(add, p, "Word.Comment.Start");
            XmlNode end = mDoc.AppendAnnotationTag(add, p, "Word.Comment.End");
            XmlNode comment = mDoc.AppendAnnotationTag(add, mDoc.AddElement(p, "w:r"), "Word.Comment");
            Assert.Equal(mDoc.GetAttribute(start, "aml:id"), mDoc.GetAttribute(end, "aml:id"));
            Assert.Equal(mDoc.GetAttribute(start, "aml:id"), mDoc.GetAttribute(comment, "aml:id"));
            Assert.NotEqual(Val(insertion, ".", "aml:id"), mDoc.GetAttribute(start, "aml:id"));

            string path = Path.Combine(Path.GetTempPath(), "MsWordKitTests.xml");
            // Saving writes the processing instruction that marks the file as a Word document.
            mDoc.Save(new Url(path));
            Assert.Contains("<?mso-application progid=\"Word.Document\"?>", File.ReadAllText(path));
        }
    }
}
