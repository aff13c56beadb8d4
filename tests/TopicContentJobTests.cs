/*
 * Checks how topic content is written into the Word XML: paragraphs and styles, lists, tables,
 * images, links, cross-references, notes, auto-numbers, variables, equations and right-to-left
 * text. Build adds each test's CSS after kCss and sets a TOC with Content/A.htm first and a target
 * from JobProject.Target. It then applies extra file pairs, which can replace any of those. Para
 * finds the single innermost paragraph whose text contains a fragment, and Text reads text without
 * footnote content. Most assertions read a style id, list id or bookmark name at one place and
 * follow it to its definition elsewhere in the document.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultCompilerMsWordKit;
using Xunit;

namespace TELTATRO.Tests
{
    /// <summary>Topic content written into the Word document.</summary>
    public class TopicContentJobTests
    {
        /// <summary>
        /// Base stylesheet giving h1 and h2 their heading levels; each test's own CSS is appended
        /// to it.
        /// </summary>
        const string kCss = "@namespace TorbeTra url(http://www.teltatro.com/TorbeTra);\nh1 { mc-heading-level: 1; }\nh2 { mc-heading-level: 2; }\n";

        /// <summary>
        /// files pairs are applied last, so they can replace Project.xml, the TOC or the target
        /// written above; the array must have an even length.
        /// </summary>
        static JobProject Build(string body, string css = "", string toc = "", string target = "", params string[] files)
        {
            var p = new JobProject(body);
            p.Files["Content/Styles.css"] = kCss + css;
            p.Files["Toc/Main.xml"] = "<CatapultToc><TocEntry Title=\"A\" Link=\"Content/A.htm\"/>" + toc + "</CatapultToc>";
            p.Files["Targets/Word.xml"] = JobProject.Target(target);
            for (int i = 0; i < files.Length; i += 2)
                p.Files[files[i]] = files[i + 1];
            return p.Build();
        }

        static string Text(XmlNode n, JobProject p)
        {
            // Footnote text is skipped, so a paragraph with a note reads as its own text plus the
            // note mark.
            return string.Concat(n.SelectNodes(".//w:t[not(ancestor::w:footnote)]", p.Ns).Cast<XmlNode>().Select(t => t.InnerText));
        }

        static XmlNode Para(JobProject p, string contains)
        {
            // Ignores any paragraph that contains another paragraph, so only the innermost match
            // counts; Single fails if the fragment is in no paragraph or in two.
            return p.Nodes("//w:p").Single(n => Text(n, p).Contains(contains) && n.SelectSingleNode(".//w:p", p.Ns) == null);
        }

        static string Attr(XmlNode n, string xpath, JobProject p)
        {
            // Gives null when the path matches nothing, which lets callers map a missing attribute
            // to a placeholder.
            return n.SelectSingleNode(xpath, p.Ns)?.Value;
        }

        [Fact]
        public void TextGivesParagraphsHeadingStylesCharacterStylesAndPreLines()
        {
            var p = Build("<h1>Head</h1><p>Plain <span class=\"Em\">styled</span> <b>bold</b> <i>italic</i></p><pre>one\nN two</pre><p class=\"Caps\">make me big</p>",
                "span.Em { color: red; }\np.Caps { text-transform: capitalize; }");
            XmlNode plain = Para(p, "Plain");
            // A top-level paragraph sits directly in the section and is not wrapped in a table.
            Assert.Equal("wx:sect", plain.ParentNode.Name);
            Assert.Empty(p.Nodes("//w:tbl"));
            // The heading's style id is read from the paragraph, and that style must have outline
            // level 0, the zero-based level for h1.
            string h1 = Attr(Para(p, "Head"), "w:pPr/w:pStyle/@w:val", p);
            Assert.Equal("0", Attr(p.Doc.DocumentElement, "//w:style[@w:styleId='" + h1 + "']/w:pPr/w:outlineLvl/@w:val", p));
            // Style id of the run in the plain paragraph whose text is exactly the given word.
            string Style(string text) => Attr(plain, "w:r[w:t='" + text + "']/w:rPr/w:rStyle/@w:val", p);
            Assert.NotNull(p.Doc.SelectSingleNode("//w:style[@w:styleId='" + Style("styled") + "']/w:rPr/w:color[@w:val='FF0000']", p.Ns));
            Assert.NotNull(p.Doc.SelectSingleNode("//w:style[@w:styleId='" + Style("bold") + "']/w:rPr/w:b", p.Ns));
            Assert.NotNull(p.Doc.SelectSingleNode("//w:style[@w:styleId='" + Style("italic") + "']/w:rPr/w:i", p.Ns));
            XmlNode pre = Para(p, "one");
            // The pre block stays one paragraph: two text runs split by one line break.
            Assert.Equal(new[] { "one", "N two" }, pre.SelectNodes("w:r/w:t", p.Ns).Cast<XmlNode>().Select(t => t.InnerText.Trim()));
            Assert.Single(pre.SelectNodes("w:r/w:br", p.Ns).Cast<XmlNode>());
            // text-transform capitalize is applied to the written text, upper-casing each word's
            // first letter.
            Assert.Equal("Make Me Big", Text(Para(p, "Make"), p));
        }

        [Fact]
        public void NestedListsGetTwoLevelsAndTheNextListRestarts()
        {
            var p = Build("<ul><li>Ant</li><li>Bee<ol><li>Cat</li><li>Dog</li></ol></li><li>Fox</li></ul><ol><li>Eel</li><li>Gnu<ul><li>Hen</li></ul></li><li>Ibis</li></ol>");
            string Level(string t) => Attr(Para(p, t), "w:pPr/w:listPr/w:ilvl/@w:val", p);
            string List(string t) => Attr(Para(p, t), "w:pPr/w:listPr/w:ilfo/@w:val", p);
            // ul and ol nesting gives level 0 for outer items and level 1 for nested ones; Eel
            // starts a new list at level 0.
            Assert.Equal(new[] { "0", "0", "1", "1", "0" }, new[] { "Ant", "Bee", "Cat", "Dog", "Eel" }.Select(Level));
            Assert.Equal(List("Cat"), List("Dog"));
            // An item after a nested list stays in its own list.
            Assert.Equal(List("Ant"), List("Fox"));
            Assert.Equal(List("Eel"), List("Ibis"));
            // The outer ul, its nested ol and the second ol are three separate lists.
            Assert.Equal(3, new[] { "Ant", "Cat", "Eel" }.Select(List).Distinct().Count());
            // Follows a paragraph's ilfo to its w:list and on to the list definition id.
            string Def(string t) => Attr(p.Doc.DocumentElement, "//w:list[@w:ilfo='" + List(t) + "']/w:ilst/@w:val", p);
            // The nested ordered level shows the second level's number, %2.
            Assert.Equal("%2.", Attr(p.Doc.DocumentElement, "//w:listDef[@w:listDefId='" + Def("Cat") + "']/w:lvl[@w:ilvl='1']/w:lvlText/@w:val", p));
            // The second ol's definition restarts at 1 and shows %1. at level 0.
            XmlNode again = p.Doc.SelectSingleNode("//w:listDef[@w:listDefId='" + Def("Eel") + "']/w:lvl[@w:ilvl='0']", p.Ns);
            Assert.Equal("1", Attr(again, "w:start/@w:val", p));
            Assert.Equal("%1.", Attr(again, "w:lvlText/@w:val", p));
        }

        [Fact]
        public void TablesGetMergesCaptionPercentWidthAndDivTables()
        {
            var p = Build("<table style=\"width: 50%\"><caption>Cap</caption><tr><td colspan=\"2\">wide</td><td>c</td></tr>"
                + "<tr><td rowspan=\"2\">tall</td><td>d</td><td><p>inner</p></td></tr><tr><td>e</td><td>f</td></tr></table><div><p>boxed</p></div>"
                + "<table style=\"width: 50%\"><tr><td style=\"width: 25%\">a</td><td style=\"width: 75%\">b</td></tr></table><table><tr><td>x</td><td>y</td></tr></table>");
            XmlNode[] tables = p.Nodes("//w:tbl").ToArray();
            // Three tables come from table elements and one from the div, in document order.
            Assert.Equal(4, tables.Length);
            XmlNode t = tables[0];
            // The caption becomes the paragraph just before its table.
            Assert.Equal("Cap", Text(t.PreviousSibling, p));
            // 50% is written as 2500 of type pct, since pct widths count fiftieths of a percent.
            Assert.Equal(new[] { "2500", "pct" }, new[] { "@w:w", "@w:type" }.Select(a => Attr(t, "w:tblPr/w:tblW/" + a, p)));
            // The colspan makes the grid three columns wide.
            Assert.Equal(3, t.SelectNodes("w:tblGrid/w:gridCol", p.Ns).Count);
            string[] Merges(int row, string kind) => t.SelectNodes("w:tr[" + row + "]/w:tc", p.Ns).Cast<XmlNode>().Select(c => Attr(c, "w:tcPr/w:" + kind + "/@w:val", p) ?? "-").ToArray();
            // Row 1's colspan 2 gives restart then continue; row 2's rowspan 2 gives restart, and
            // row 3 gets an empty continue cell for it, so it has three cells though its source
            // row has two.
            Assert.Equal(new[] { "restart", "continue", "-" }, Merges(1, "hmerge"));
            Assert.Equal(new[] { "restart", "-", "-" }, Merges(2, "vmerge"));
            Assert.Equal(new[] { "continue", "-", "-" }, Merges(3, "vmerge"));
            Assert.Equal("", Text(t.SelectSingleNode("w:tr[3]/w:tc[1]", p.Ns), p));
            Assert.Equal("w:tc", Para(p, "inner").ParentNode.Name);
            // Row properties come first in each row.
            Assert.Equal("trPr", t.SelectSingleNode("w:tr[1]/*[1]", p.Ns).LocalName);
            XmlNode div = tables[1];
            Assert.Single(div.SelectNodes("w:tr/w:tc", p.Ns).Cast<XmlNode>());
            // The div's paragraph sits in its only cell: p, then tc, then tr, then tbl.
            Assert.Same(div, Para(p, "boxed").ParentNode.ParentNode.ParentNode);
            string[] Widths(XmlNode table, string xpath) => table.SelectNodes(xpath, p.Ns).Cast<XmlNode>().Select(n => n.Value).ToArray();
            // Percent columns and cells are shares of the 50% table on the default page's 8640 twip text width.
            Assert.Equal(new[] { "1080", "3240" }, Widths(tables[2], "w:tblGrid/w:gridCol/@w:w"));
            Assert.Equal(new[] { "1080", "3240" }, Widths(tables[2], "w:tr/w:tc/w:tcPr/w:tcW/@w:w"));
            // A table with no width takes the text width, and its cells keep to its grid.
            Assert.Equal(new[] { "8640", "dxa" }, new[] { "@w:w", "@w:type" }.Select(a => Attr(tables[3], "w:tblPr/w:tblW/" + a, p)));
            // Without a width the table takes all 8640 twips, and each cell width equals its grid
            // column.
            Assert.Equal(Widths(tables[3], "w:tblGrid/w:gridCol/@w:w"), Widths(tables[3], "w:tr/w:tc/w:tcPr/w:tcW/@w:w"));
        }

        [Fact]
        public void ImagesAreEmbeddedAtTheirSizeOrScaledAndUnsupportedOnesSkipped()
        {
            // The PNG is written to a temp folder and referred to by absolute path.
            string folder = Path.Combine(Path.GetTempPath(), "TopicContentJobTests");
            Directory.CreateDirectory(folder);
            string png = Path.Combine(folder, "logo.png");
            using (var bitmap = new Bitmap(48, 24))
                bitmap.Save(png, ImageFormat.Png);
            var p = Build("<p><img src=\"" + png + "\" alt=\"Logo\"/></p><p><img src=\"" + png + "\" style=\"width: 96px\"/></p><p><img src=\"x.xyz\"/>after</p>");
            var shapes = p.Nodes("//w:pict/*[local-name()='shape']");
            // 48 × 24 pixels give 36 × 18 pt, 0.75 pt per pixel; width 96px doubles both, giving
            // 72 × 36 pt.
            Assert.Equal(new[] { "width:36pt;height:18pt", "width:72pt;height:36pt" }, shapes.Select(s => s.Attributes["style"].Value));
            Assert.Equal("Logo", shapes[0].Attributes["alt"].Value);
            Assert.Equal(2, p.Nodes("//w:pict/w:binData").Count);
            // The scaled copy is saved in the output folder tree under its new pixel size, 96x48.
            Assert.Contains("logo_96x48.png", Directory.GetFiles(Path.GetDirectoryName(p.OutputPath), "*.png", SearchOption.AllDirectories).Select(Path.GetFileName));
            // x.xyz yields no picture and one 40019 message naming the file, while the text after
            // it stays.
            Assert.Empty(Para(p, "after").SelectNodes(".//w:pict", p.Ns).Cast<XmlNode>());
            Assert.Contains("x.xyz", Assert.Single(p.Logged(40019)));
        }

        [Fact]
        public void LinksBecomeHyperlinksToBookmarks()
        {
            var p = Build("<p>To <a href=\"B.htm\">B</a>, <a href=\"#here\">here</a>, <a href=\"http://example.com/\">web</a>, <a href=\"Gone.htm\">gone</a>.</p><p><a name=\"here\"></a>Here</p><p><a id=\"i\">Kept</a> text</p><div><p>In <a href=\"#\">top</a> box</p></div>",
                toc: "<TocEntry Title=\"B\" Link=\"Content/B.htm\"/>", files: new[] { "Content/B.htm", JobProject.Topic("<h1>Bee</h1><p>text</p>") });
            XmlNode links = Para(p, "To ");
            string Bookmark(string text) => Attr(links, "w:hlink[. = '" + text + "']/@w:bookmark", p);
            XmlNode StartOf(string name) => p.Doc.SelectSingleNode("//w:p[aml:annotation[@w:type='Word.Bookmark.Start'][@w:name='" + name + "']]", p.Ns);
            // The cross-topic link goes to a bookmark at the start of B's first paragraph, Bee.
            Assert.Equal("Bee", Text(StartOf(Bookmark("B")), p));
            Assert.Equal("Here", Text(StartOf(Bookmark("here")), p));
            // Bookmark names must begin with a letter or an underscore.
            Assert.All(new[] { "B", "here" }, t => Assert.Matches("^[A-Za-z_]", Bookmark(t)));
            // An external URL is kept as the hyperlink's destination.
            Assert.Equal("http://example.com/", Attr(links, "w:hlink[. = 'web']/@w:dest", p));
            // Gone.htm is not among the project files, so it logs 40017 once.
            Assert.Contains("Gone.htm", Assert.Single(p.Logged(40017)));
            // An anchor without href keeps its text; a link that makes no hyperlink in a div table keeps its paragraph.
            Assert.Equal("Kept text", Text(Para(p, "Kept"), p));
            Assert.Equal("w:tc", Para(p, "In top box").ParentNode.Name);
        }

        [Fact]
        public void CrossReferencesGivePageRefsAndParagraphNumbers()
        {
            var p = Build("<p>See <TorbeTra:xref href=\"B.htm#t\">x</TorbeTra:xref> and <TorbeTra:xref class=\"N\" href=\"B.htm#t\">y</TorbeTra:xref>.</p><p>Lost <TorbeTra:xref href=\"B.htm#nope\">z</TorbeTra:xref></p>",
                "h2 { mc-auto-number-format: '{n+}. '; }\nTorbeTra|xref { mc-format: '{paratext} {page}'; }\nTorbeTra|xref.N { mc-format: 'step {paranumonly}'; }",
                "<TocEntry Title=\"B\" Link=\"Content/B.htm\"/>", "", "Content/B.htm", JobProject.Topic("<h2>First</h2><h2 id=\"t\">Target</h2>"));
            XmlNode see = Para(p, "See");
            // The default format gives the target's text and page, while class N gives only the
            // number 2 from '{n+}. '; non-breaking spaces are turned into plain spaces for the
            // comparison.
            Assert.Equal("See Target on page 1 and step 2.", Text(see, p).Replace('\u00A0', ' '));
            // The second word of the page field is the bookmark name, which leads to the target
            // paragraph, read with its number.
            string[] instr = Attr(see, "w:fldSimple/@w:instr", p).Trim().Split(' ');
            Assert.Equal("PAGEREF", instr[0]);
            XmlNode target = p.Doc.SelectSingleNode("//w:p[.//aml:annotation[@w:type='Word.Bookmark.Start'][@w:name='" + instr[1] + "']]", p.Ns);
            Assert.Equal("2. Target", Text(target, p));
            // No run properties may be written directly under the paragraph.
            Assert.Empty(see.SelectNodes("w:rPr", p.Ns).Cast<XmlNode>());
            // A reference to a missing anchor still writes a PAGEREF, to a bookmark starting with
            // _Ref.
            Assert.StartsWith(" PAGEREF _Ref", Attr(Para(p, "Lost"), "w:fldSimple/@w:instr", p));

            // A page reference with no node path refers to the start of its topic.
            p = Build("<p>Whole <TorbeTra:xref href=\"B.htm\">$xrefpageref$</TorbeTra:xref> of <a href=\"B.htm\">B</a></p>", "",
                "<TocEntry Title=\"B\" Link=\"Content/B.htm\"/>", "", "Content/B.htm", JobProject.Topic("<h2>First</h2>"));
            XmlNode whole = Para(p, "Whole");
            // The page reference and the hyperlink share one bookmark, and the instruction has
            // this exact spacing and these switches.
            Assert.Equal(" PAGEREF " + Attr(whole, "w:hlink/@w:bookmark", p) + " \\h  \\* MERGEFORMAT ", Attr(whole, "w:fldSimple/@w:instr", p));
        }

        [Fact]
        public void NotesGoToFootnotesTopicEndEndnotesProxyAndNotHeaders()
        {
            var p = Build("<p>Page<TorbeTra:footnote>at foot</TorbeTra:footnote> topic<TorbeTra:footnote class=\"T\">at end</TorbeTra:footnote> book<TorbeTra:footnote class=\"B\">in proxy</TorbeTra:footnote></p><h2>Later</h2>",
                "TorbeTra|footnote.T { mc-footnote-position: topic; }\nTorbeTra|footnote.B { mc-footnote-position: endnote; }",
                "<TocEntry Title=\"N\" Link=\"Content/N.htm\"/>", "", "Content/N.htm", JobProject.Topic("<h1>Notes</h1><TorbeTra:endnotesProxy/><p>last</p>"));
            // Only the note with no position rule becomes a w:footnote.
            Assert.Equal("at foot", Assert.Single(p.Nodes("//w:footnote")).InnerText.Trim());
            string[] paras = p.Nodes("/w:wordDocument/w:body//w:p[not(ancestor::w:footnote)]").Select(n => Text(n, p)).Where(t => t.Length > 0).ToArray();
            // The topic note follows the topic's text after Later, and the endnote goes where the
            // endnotes proxy stands, before last; each kind numbers from 1.
            Assert.Equal(new[] { "Page topic1 book1", "Later", "1 at end", "Notes", "1 in proxy", "last" }, paras);

            // A chapter master page whose header holds a footnote: the note is not written, and
            // 110007 is logged.
            var h = Build("<p>Body</p>", target: "MasterPage=\"TemplatePages/T.htm\"", files: new[] {
                "Toc/Main.xml", "<CatapultToc><TocEntry Title=\"A\" Link=\"Content/A.htm\" BreakType=\"chapter\"/></CatapultToc>", "TemplatePages/T.htm",
                JobProject.Topic("<TorbeTra:header style=\"mc-feader-type: all\"><p>Head<TorbeTra:footnote>no</TorbeTra:footnote></p></TorbeTra:header><TorbeTra:bodyProxy/>") });
            Assert.NotEmpty(h.Logged(110007));
            Assert.Empty(h.Nodes("//w:footnote"));
        }

        [Fact]
        public void AutoNumbersCountHeadingsBeforeTheirTextWithATabForTheSpaceForm()
        {
            var p = Build("<h2>One</h2><p>x</p><h2>Two</h2><p class=\"F\">Fig</p>",
                "h2 { mc-auto-number-format: '{n+}. '; }\np.F { mc-auto-number-format: 'Figure {f+}:'; mc-auto-number-position: inside-before-space; }");
            // {n+} counts the h2 headings, and the number comes before the heading text.
            Assert.Equal(new[] { "1. One", "2. Two" }, new[] { "One", "Two" }.Select(t => Text(Para(p, t), p)));
            XmlNode fig = Para(p, "Fig");
            // inside-before-space puts the number in the first run followed by a tab, not a space.
            Assert.Equal(new[] { "t", "tab" }, fig.SelectSingleNode("w:r", p.Ns).ChildNodes.Cast<XmlNode>().Where(n => n.LocalName != "rPr").Select(n => n.LocalName));
            // The tab is not a w:t, so the text reads with no space after the colon.
            Assert.Equal("Figure 1:Fig", Text(fig, p));
        }

        [Fact]
        public void VariablesGiveTextAndFields()
        {
            var p = Build("<p>V <TorbeTra:variable name=\"General.Product\"/> P <TorbeTra:variable name=\"System.PageNumber\"/> H <TorbeTra:variable name=\"Heading.Level1\"/> A <TorbeTra:variable name=\"Heading.AnyLevel\"/>.</p><p>R <TorbeTra:variable name=\"General.Running H/F1\"/></p>",
                files: new[] { "Project.xml", "<CatapultProject MasterStylesheet=\"Content/Styles.css\"><Target File=\"Targets/Word.xml\"/><VariableSet File=\"Variables/General.xml\"/></CatapultProject>",
                    "Variables/General.xml", "<CatapultVariableSet><Variable Name=\"Product\" Value=\"Writer\"/><Variable Name=\"Running H/F1\" Value=\"&lt;$paratext[h2]$&gt;\"/></CatapultVariableSet>" });
            XmlNode v = Para(p, "V ");
            // General.Product is read from the variable set as plain text.
            Assert.StartsWith("V Writer P ", Text(v, p));
            // System.PageNumber becomes a PAGE field written in runs.
            Assert.Equal("PAGE \\* Arabic", v.SelectSingleNode("w:r/w:instrText", p.Ns).InnerText.Trim());
            // Heading.Level1 becomes a STYLEREF to h1, and the build logs 40010 at least once.
            Assert.Equal("STYLEREF h1 \\* MERGEFORMAT", Attr(v, "w:fldSimple/@w:instr", p).Trim());
            Assert.NotEmpty(p.Logged(40010));
            // A variable whose value is a paratext[h2] expression becomes a STYLEREF to h2.
            Assert.Equal("STYLEREF h2 \\* MERGEFORMAT", Attr(Para(p, "R "), "w:fldSimple/@w:instr", p).Trim());
        }

        [Fact]
        public void EquationsAreWrittenInTheirParagraph()
        {
            var p = Build("<p>Law: <math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mi>E</mi><mo>=</mo><mi>m</mi><msup><mi>c</mi><mn>2</mn></msup></math> end</p>");
            XmlNode law = Para(p, "Law");
            // The MathML tokens are written as runs in the paragraph, reading E=mc2.
            Assert.Equal("Law: E=mc2 end", Text(law, p));
            // The second child of msup is set as superscript, and mi is written in italics.
            Assert.Equal("superscript", Attr(law, "w:r[w:t='2']/w:rPr/w:vertAlign/@w:val", p));
            Assert.NotNull(law.SelectSingleNode("w:r[w:t='E']/w:rPr/w:i", p.Ns));
        }

        [Fact]
        public void RightToLeftParagraphsAreBidi()
        {
            var p = Build("<p dir=\"rtl\" lang=\"ar\">\u0647\u0630\u0647</p><p>left</p><p>\u05E9\u05DC\u05D5\u05DD</p>");
            // dir="rtl" marks both the paragraph (bidi) and its runs (rtl).
            Assert.NotNull(Para(p, "\u0647").SelectSingleNode("w:pPr/w:bidi", p.Ns));
            Assert.NotNull(Para(p, "\u0647").SelectSingleNode("w:r/w:rPr/w:rtl", p.Ns));
            Assert.Null(Para(p, "left").SelectSingleNode("w:pPr/w:bidi", p.Ns));
            // Hebrew text with no dir and no CSS direction is right-to-left too.
            Assert.NotNull(Para(p, "\u05E9").SelectSingleNode("w:pPr/w:bidi", p.Ns));
            Assert.NotNull(Para(p, "\u05E9").SelectSingleNode("w:r/w:rPr/w:rtl", p.Ns));
            // The check for an installed right-to-left language must not throw on this system.
            Exception e = Record.Exception(() => RtlHelper.IsRTLLanguageInstalled());
            Assert.Null(e);
        }
    }
}
