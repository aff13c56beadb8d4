/*
 * Builds whole Word projects through JobProject and checks the WordML written: chapters split into
 * separate files, page layouts, template pages and target options. Each fact lays out TOC entries
 * over two fixed topics, adds files such as page layouts or a template page, builds once, and then
 * queries the output with the Word prefixes registered by JobProject. Measures are compared in
 * twips, 1440 to the inch, so 8.5in becomes 12240 and 11in becomes 15840. Log lines are matched by
 * numeric id and counted.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace TELTATRO.Tests
{
    /// <summary>Chapters, page layouts, template pages and the target's options.</summary>
    public class LayoutJobTests
    {
        /// <summary>
        /// The header's mc-feader-type marks it for the first page. The bodyProxy's style gives
        /// upper-roman numbering and printer margins of 2in top and 0.75in left.
        /// </summary>
        const string kTemplate = "<html xmlns:TorbeTra=\"http://www.teltatro.com/TorbeTra\"><head/><body>" +
            "<TorbeTra:header style=\"mc-feader-type: first\"><p>Front head</p></TorbeTra:header>" +
            "<TorbeTra:footer><p>Foot</p></TorbeTra:footer>" +
            "<TorbeTra:bodyProxy style=\"mc-page-number-format: upper-roman; mc-printer-page-margin-top: 2in; mc-printer-page-margin-left: 0.75in\"/></body></html>";

        /// <summary>
        /// One letter-size page whose body frame leaves 1in on every side: 8.5 − 1 − 6.5 = 1 across
        /// and 11 − 1 − 9 = 1 down.
        /// </summary>
        static readonly string kLayout = "<PageLayout>" + Page("normal", "8.5in", "11in", Frame("body", "1in", "1in", "6.5in", "9in")) + "</PageLayout>";

        static string Page(string type, string width, string height, string frames)
        {
            return "<Page Name=\"" + type + "\" PageType=\"" + type + "\" Width=\"" + width + "\" Height=\"" + height + "\">" + frames + "</Page>";
        }

        static string Frame(string flow, string left, string top, string width, string height, string content = "")
        {
            return "<Frame Flow=\"" + flow + "\" Left=\"" + left + "\" Top=\"" + top + "\" Width=\"" + width + "\" Height=\"" + height + "\">" + content + "</Frame>";
        }

        /// <summary>
        /// The target attributes and TOC entries replace the defaults, and topics A and B each get
        /// a heading and text. The remaining arguments are path and content pairs written over the
        /// default files, so their count must be even.
        /// </summary>
        static JobProject Build(string targetAttributes, string tocEntries, params string[] files)
        {
            var p = new JobProject("<h1>Alpha</h1><p>Alpha text.</p>");
            p.Files["Content/B.htm"] = JobProject.Topic("<h1>Bravo</h1><p>Bravo text.</p>");
            p.Files["Targets/Word.xml"] = JobProject.Target(targetAttributes);
            p.Files["Toc/Main.xml"] = "<CatapultToc>" + tocEntries + "</CatapultToc>";
            for (int i = 0; i < files.Length; i += 2)
                p.Files[files[i]] = files[i + 1];
            return p.Build();
        }

        static XmlNode Attr(JobProject p, XmlNode node, string xpath)
        {
            // Evaluated with the project's namespace manager, so the XPath may use the w prefix.
            return node.SelectSingleNode(xpath, p.Ns);
        }

        [Fact]
        public void ChaptersGiveFilesAMasterDocumentAndPageNumbering()
        {
            // MultiDocOutput puts each chapter into its own file. The first and third entries
            // share the chapter name "One", while the second has none and falls back to its title.
            var p = Build("MultiDocOutput=\"true\"",
                "<TocEntry Title=\"A\" Link=\"Content/A.htm\" BreakType=\"chapter\" ChapterName=\"One\" PageNumberReset=\"reset\" PageNumber=\"5\" PageNumberFormat=\"lower-roman\"/>" +
                "<TocEntry Title=\"Second\" Link=\"Content/B.htm\" BreakType=\"chapter\" PageNumberReset=\"reset\" PageNumber=\"v\" PageNumberFormat=\"text\"/>" +
                "<TocEntry Title=\"C\" Link=\"Content/A.htm\" BreakType=\"chapter\" ChapterName=\"One\"/>",
                "Content/Styles.css", "@namespace TorbeTra url(http://www.teltatro.com/TorbeTra);\nTorbeTra|footnote { mc-footnote-position: endnote; }",
                "Content/A.htm", JobProject.Topic("<p>Alpha text.<TorbeTra:footnote>Book note.</TorbeTra:footnote></p>"),
                "Content/B.htm", JobProject.Topic("<p>Bravo text.</p><TorbeTra:endnotesProxy/>"));
            string folder = Path.GetDirectoryName(p.OutputPath);

            // The main document links to each chapter file by name; the repeated "One" becomes
            // "One1", and each link's destination is a file in the output's folder.
            var links = p.Nodes("//w:body//w:p/w:hlink");
            Assert.Equal(new[] { "One", "Second", "One1" }, links.Select(l => l.InnerText));
            Assert.Equal(new[] { "One.xml", "Second.xml", "One1.xml" }.Select(f => Path.Combine(folder, f)), links.Select(l => Attr(p, l, "@w:dest").Value));

            var one = p.Load(Path.Combine(folder, "One.xml"));
            Assert.Contains("Alpha text.", one.DocumentElement.InnerText);
            Assert.DoesNotContain("Bravo", one.DocumentElement.InnerText);
            // The first chapter restarts at 5 in lower-roman, which is written as Word's "roman".
            var pgNum = one.SelectSingleNode("//w:sectPr/w:pgNumType", p.Ns);
            Assert.Equal("5", Attr(p, pgNum, "@w:start").Value);
            Assert.Equal("roman", Attr(p, pgNum, "@w:fmt").Value);

            var second = p.Load(Path.Combine(folder, "Second.xml"));
            Assert.Contains("Bravo text.", second.DocumentElement.InnerText);
            // The footnote in A is styled as an endnote, and its text is expected in the chapter
            // that holds the endnotes proxy.
            Assert.Contains("Book note.", second.DocumentElement.InnerText);
            pgNum = second.SelectSingleNode("//w:sectPr/w:pgNumType", p.Ns);
            // The page number "v" is not taken as a start value, and the "text" format comes out
            // as "Arabic".
            Assert.Null(Attr(p, pgNum, "@w:start"));
            Assert.Equal("Arabic", Attr(p, pgNum, "@w:fmt").Value);
            // Exactly one log line is expected for each of these two ids.
            Assert.Single(p.Logged(40012));
            Assert.Single(p.Logged(40022));
        }

        [Fact]
        public void PageLayoutsSetPageSizeMarginsAndHeaders()
        {
            string letter = "<PageLayout>" +
                Page("first", "8.5in", "11in", Frame("body", "1in", "1in", "6.5in", "9in") + Frame("header", "1in", "0.5in", "6.5in", "0.4in", "<p>First head</p>")) +
                Page("normal", "8.5in", "11in", Frame("body", "1in", "1in", "6.5in", "9in") + Frame("header", "1in", "0.25in", "6.5in", "0.4in", "<p>Normal head</p>")) +
                "</PageLayout>";
            string landscape = "<PageLayout>" +
                Page("normal", "11in", "8.5in", Frame("body", "1in", "1in", "4in", "6.5in") + Frame("body", "5.5in", "1in", "4.5in", "6.5in")) + "</PageLayout>";
            var p = Build("",
                "<TocEntry Title=\"A\" Link=\"Content/A.htm\" BreakType=\"chapter\" PageLayout=\"PageLayouts/Letter.xml\"/>" +
                "<TocEntry Title=\"B\" Link=\"Content/B.htm\" BreakType=\"pageLayout\" PageLayout=\"PageLayouts/Landscape.xml\"/>" +
                "<TocEntry Title=\"C\" Link=\"Content/B.htm\" BreakType=\"pageLayout\" PageLayout=\"PageLayouts/Missing.xml\"/>",
                "PageLayouts/Letter.xml", letter, "PageLayouts/Landscape.xml", landscape);

            // Each TOC entry starts a section, including the entry whose layout file is missing.
            var sections = p.Nodes("//w:body//w:sectPr");
            Assert.Equal(3, sections.Count);
            var first = sections[0];
            // Letter's body frame gives 1in margins (1440) on every side. The header distance of
            // 360 is the normal page's header top of 0.25in, and the first page's own header sets
            // w:titlePg.
            Assert.Equal(new[] { "12240", "15840" }, new[] { "@w:w", "@w:h" }.Select(a => Attr(p, first, "w:pgSz/" + a).Value));
            Assert.All(new[] { "top", "bottom", "left", "right" }, side => Assert.Equal("1440", Attr(p, first, "w:pgMar/@w:" + side).Value));
            Assert.Equal("360", Attr(p, first, "w:pgMar/@w:header").Value);
            // The even and odd headers come from the normal page and the first-page header from
            // the first page; sorting makes the order irrelevant.
            Assert.Equal(new[] { "even:Normal head", "first:First head", "odd:Normal head" },
                first.SelectNodes("w:hdr", p.Ns).Cast<XmlNode>().Select(h => Attr(p, h, "@w:type").Value + ":" + h.InnerText).OrderBy(s => s));
            Assert.NotNull(Attr(p, first, "w:titlePg"));

            var second = sections[1];
            // An 11in by 8.5in page gives width 15840, height 12240 and landscape orientation.
            Assert.Equal(new[] { "15840", "12240", "landscape" }, new[] { "@w:w", "@w:h", "@w:orient" }.Select(a => Attr(p, second, "w:pgSz/" + a).Value));
            // No header or footer may be written without a paragraph in it.
            Assert.Empty(p.Nodes("//w:hdr[not(w:p)] | //w:ftr[not(w:p)]"));
            Assert.Single(p.Logged(40013));
            Assert.Single(p.Logged(40014));
        }

        [Fact]
        public void TemplatePagesGiveHeadersFootersNumberingAndMargins()
        {
            // The target's master page applies to entries that name none. The second entry names a
            // missing page, and the third uses a page layout.
            var p = Build("MultiDocOutput=\"true\" MasterPage=\"TemplatePages/T.htm\"",
                "<TocEntry Title=\"A\" Link=\"Content/A.htm\" BreakType=\"pageLayout\"/>" +
                "<TocEntry Title=\"B\" Link=\"Content/B.htm\" BreakType=\"chapter\" ChapterName=\"Two\" MasterPage=\"TemplatePages/Missing.htm\"/>" +
                "<TocEntry Title=\"C\" Link=\"Content/A.htm\" BreakType=\"chapter\" ChapterName=\"Three\" PageLayout=\"PageLayouts/L.xml\"/>",
                "TemplatePages/T.htm", kTemplate, "PageLayouts/L.xml", kLayout);
            string folder = Path.GetDirectoryName(p.OutputPath);

            // The content before the first chapter break is expected in Chapter1.xml. It takes its
            // header, footer, numbering and margins from the template: 2in is 2880 twips and
            // 0.75in is 1080.
            var sectPr = p.Load(Path.Combine(folder, "Chapter1.xml")).SelectSingleNode("//w:body//w:sectPr", p.Ns);
            Assert.Equal("Front head", Attr(p, sectPr, "w:hdr[@w:type='first']").InnerText);
            Assert.NotNull(Attr(p, sectPr, "w:titlePg"));
            Assert.Equal("Foot", Attr(p, sectPr, "w:ftr[@w:type='odd']").InnerText);
            Assert.Equal("ROMAN", Attr(p, sectPr, "w:pgNumType/@w:fmt").Value);
            Assert.Equal("2880", Attr(p, sectPr, "w:pgMar/@w:top").Value);
            Assert.Equal("1080", Attr(p, sectPr, "w:pgMar/@w:left").Value);
            Assert.Single(p.Logged(40015));

            // For Three the page layout replaces the template, so the header text is absent and
            // the top margin is the layout's 1in.
            sectPr = p.Load(Path.Combine(folder, "Three.xml")).SelectSingleNode("//w:body//w:sectPr", p.Ns);
            Assert.Single(p.Logged(110004));
            Assert.DoesNotContain("Front head", sectPr.InnerText);
            Assert.Equal("1440", Attr(p, sectPr, "w:pgMar/@w:top").Value);
        }

        [Fact]
        public void TargetOptionsMirrorEmbedAndDisableTemplatePages()
        {
            // Mirror margins go into the document properties, DisableMasterPages removes the
            // template's header and roman numbering, and FinalOutputFolder places the reported
            // output under Final.
            var p = Build("MirrorMargins=\"true\" EmbedImages=\"true\" FinalOutputFolder=\"Final\" DisableMasterPages=\"true\" MasterPage=\"TemplatePages/T.htm\"",
                "<TocEntry Title=\"A\" Link=\"Content/A.htm\" BreakType=\"chapter\"/>" +
                "<TocEntry Title=\"B\" Link=\"Content/B.htm\" BreakType=\"pageLayout\" PageLayout=\"PageLayouts/L.xml\"/>",
                "TemplatePages/T.htm", kTemplate, "PageLayouts/L.xml", kLayout);

            Assert.Single(p.Nodes("/w:wordDocument/w:docPr/w:mirrorMargins"));
            Assert.Empty(p.Nodes("//w:hdr[contains(., 'Front head')]"));
            Assert.Empty(p.Nodes("//w:pgNumType[@w:fmt='ROMAN']"));
            Assert.Equal(Path.Combine(p.Folder, "Final", "Out.xml"), p.OutputPath);
            // The copy under Final must have the same text as the file built under Output/Word.
            Assert.Equal(File.ReadAllText(Path.Combine(p.Folder, "Output", "Word", "Out.xml")), File.ReadAllText(p.OutputPath));
        }
    }
}
