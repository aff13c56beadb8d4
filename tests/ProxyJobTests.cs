/*
 * Checks how proxy elements in a topic become generated content in the Word XML. This covers TOC
 * and index fields, the glossary, concepts, mini-TOC, relationship, list-of and FAQ lists, and
 * web-only proxies that are dropped. Build writes the stylesheet, a project file with optional
 * extra children and a TOC whose first entry is Content/A.htm, then adds further files and builds.
 * The tests read paragraphs by style name through Texts and check logged message ids.
 * AssertPageRefsResolve is shared by the list tests: each PAGEREF they generate must name a
 * bookmark start that occurs exactly once.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace TELTATRO.Tests
{
    /// <summary>The generated lists of the proxies and the content left out of print.</summary>
    public class ProxyJobTests
    {
        /// <summary>
        /// Default stylesheet that declares the TorbeTra namespace and heading levels 1 to 3; tests
        /// that need proxy settings append rules to it.
        /// </summary>
        const string kCss = "@namespace TorbeTra url(http://www.teltatro.com/TorbeTra);\nh1 { mc-heading-level: 1; }\nh2 { mc-heading-level: 2; }\nh3 { mc-heading-level: 3; }\n";

        /// <summary>
        /// files holds path/content pairs read two at a time, so it must have an even length; they
        /// are set after the defaults, so a pair may replace the stylesheet, project or TOC.
        /// </summary>
        static JobProject Build(string body, string css = kCss, string projectChildren = "", string toc = "", params string[] files)
        {
            var p = new JobProject(body);
            p.Files["Content/Styles.css"] = css;
            p.Files["Project.xml"] = "<CatapultProject MasterStylesheet=\"Content/Styles.css\"><Target File=\"Targets/Word.xml\"/>" + projectChildren + "</CatapultProject>";
            p.Files["Toc/Main.xml"] = "<CatapultToc><TocEntry Title=\"A\" Link=\"Content/A.htm\"/>" + toc + "</CatapultToc>";
            for (int i = 0; i < files.Length; i += 2)
                p.Files[files[i]] = files[i + 1];
            return p.Build();
        }

        static string[] Texts(JobProject p, string xpath)
        {
            // Joins the text of all w:t descendants of each match, so a paragraph split over
            // several runs reads as one string; a match with no text gives an empty string.
            return p.Nodes(xpath).Select(n => string.Concat(n.SelectNodes(".//w:t", p.Ns).Cast<XmlNode>().Select(t => t.InnerText))).ToArray();
        }

        /// <summary>Every PAGEREF of the paragraphs names a bookmark that exists in the document.</summary>
        static void AssertPageRefsResolve(JobProject p, string paragraphs, int count)
        {
            // Gathers both simple-field instructions (w:instr attributes) and complex-field
            // instructions (w:instrText), trims them, and keeps only those starting with PAGEREF.
            var refs = p.Nodes(paragraphs + "//@w:instr | " + paragraphs + "//w:instrText").Select(n => n.InnerText.Trim())
                .Where(t => t.StartsWith("PAGEREF")).ToList();
            Assert.Equal(count, refs.Count);
            // The bookmark name is the second space-separated word, for example PAGEREF name \h
            // gives name; Single fails on a missing or a duplicated bookmark.
            foreach (string r in refs)
                Assert.Single(p.Nodes("//aml:annotation[@w:type='Word.Bookmark.Start'][@w:name='" + r.Split(' ')[1] + "']"));
        }

        [Fact]
        public void TocProxyWritesTocFieldAndHiddenTocStyles()
        {
            var p = Build("<h1>Title</h1><TorbeTra:tocProxy/><h2>Part</h2>");
            // The TOC proxy must give one paragraph whose field instruction starts with TOC \o,
            // framed by a begin and an end field character.
            var field = p.Nodes("//w:p[w:r/w:instrText[starts-with(., ' TOC \\o')]]");
            Assert.Single(field);
            Assert.Equal(new[] { "begin", "end" }, field[0].SelectNodes("w:r/w:fldChar/@w:fldCharType", p.Ns).Cast<XmlNode>().Select(n => n.Value));
            // Styles toc 1 to toc 9 must all exist as semi-hidden styles, in that order.
            Assert.Equal(Enumerable.Range(1, 9).Select(i => "toc " + i), p.Nodes("//w:style[w:semiHidden]/w:name/@w:val").Select(n => n.Value).Where(n => n.StartsWith("toc ")));
            Assert.Empty(p.Logged(110005));

            // With an empty stylesheet the same body logs 110005, which the first build must not.
            Assert.NotEmpty(Build("<h1>Title</h1><TorbeTra:tocProxy/>", "").Logged(110005));
        }

        [Fact]
        public void IndexKeywordsGiveXeFieldsAndTheProxyAnIndexField()
        {
            // A semicolon inside term splits it into separate entries, so beta;gamma yields two XE
            // fields after alpha's, all in the paragraph that holds the keywords.
            var p = Build("<p>Alpha<TorbeTra:keyword term=\"alpha\"/> and beta<TorbeTra:keyword term=\"beta;gamma\"/> here.</p><h2>Index</h2><TorbeTra:indexProxy/>");
            var xe = p.Nodes("//w:p[contains(., 'Alpha')]/w:fldSimple/@w:instr").Select(n => n.Value.Trim()).ToArray();
            Assert.Equal(new[] { "XE \"alpha\"", "XE \"beta\"", "XE \"gamma\"" }, xe);
            // The INDEX field must be in the paragraph directly after the one reading Index, where
            // the proxy stood.
            Assert.Single(p.Nodes("//w:p[preceding-sibling::w:p[1][. = 'Index']]/w:r/w:instrText[starts-with(., ' INDEX ')]"));
        }

        [Fact]
        public void GlossaryTermsSortedUnderLetterHeadingsWithDefinitionsOrPageReferences()
        {
            // Four glossary entries: xml is defined by a link to a topic in the TOC, Topic and the
            // chapter have text definitions, and Lost links to a topic that is not in the TOC.
            var p = Build("<p>Terms:</p><TorbeTra:glossaryProxy/>",
                kCss + "TorbeTra|glossaryProxy { mc-glossary-headings: true; }\ndiv.GlossaryPageHeading { mc-heading-format: 'Letter {A}'; }",
                "<Glossary File=\"Glossary.xml\"/>", "<TocEntry Title=\"X\" Link=\"Content/X.htm\"/>",
                "Glossary.xml", "<CatapultGlossary><GlossaryEntry Term=\"xml\"><Definition Link=\"Content/X.htm\"/></GlossaryEntry>" +
                    "<GlossaryEntry Term=\"Topic\"><Definition>A page.</Definition></GlossaryEntry>" +
                    "<GlossaryEntry Term=\"the chapter\" SortAs=\"chapter\"><Definition>A file.</Definition></GlossaryEntry>" +
                    "<GlossaryEntry Term=\"Lost\"><Definition Link=\"Content/Lost.htm\"/></GlossaryEntry></CatapultGlossary>",
                "Content/X.htm", JobProject.Topic("<h1>Extensible</h1>"),
                "Content/Lost.htm", JobProject.Topic("<h1>Not in the TOC</h1>"));

            // Letter headings appear only for letters in use; the chapter sorts under C through
            // its SortAs value.
            Assert.Equal(new[] { "Letter C", "Letter L", "Letter T", "Letter X" }, Texts(p, "//w:p[w:pPr/w:pStyle/@w:val='GlossaryPageHeading']"));
            // Terms sort without regard to case: chapter, Lost, Topic, xml, whereas an ordinal
            // sort would put Lost and Topic first.
            Assert.Equal(new[] { "the chapter", "Lost", "Topic", "xml" }, Texts(p, "//w:p[w:pPr/w:pStyle/@w:val='GlossaryPageTerm']"));
            var definitions = p.Nodes("//w:p[w:pPr/w:pStyle/@w:val='GlossaryPageDefinition']");
            // definitions[0] belongs to the chapter and definitions[3] to xml, whose linked
            // definition becomes a page reference.
            Assert.Equal("A file.", definitions[0].InnerText);
            Assert.StartsWith("See definition on page ", definitions[3].InnerText);
            // Only one definition yields a PAGEREF, and the build logs 110006 exactly once.
            AssertPageRefsResolve(p, "//w:p[w:pPr/w:pStyle/@w:val='GlossaryPageDefinition']", 1);
            Assert.Single(p.Logged(110006));
        }

        [Fact]
        public void ConceptsProxyListsEachTermOnceWithItsContexts()
        {
            // The second concept carries two terms, Boxes and Layout.
            var p = Build("<p>A <TorbeTra:concept term=\"Layout\"/>first context.</p><p>Boxes <TorbeTra:concept term=\"Boxes;Layout\"/>second.</p><TorbeTra:conceptsProxy/>");
            // Each term is listed once, sorted.
            Assert.Equal(new[] { "Boxes", "Layout" }, Texts(p, "//w:p[w:pPr/w:pStyle/@w:val='p_Concept']"));
            // Each context paragraph is repeated under every term it carries: Boxes gets the
            // second paragraph, and Layout gets both in document order.
            Assert.Equal(new[] { "Boxes second.", "A first context.", "Boxes second." }, Texts(p, "//w:p[w:pPr/w:pStyle/@w:val='p_ConceptContext']"));
            AssertPageRefsResolve(p, "//w:p[w:pPr/w:pStyle/@w:val='p_ConceptContext']", 3);
        }

        [Fact]
        public void MiniTocListsTheFollowingHeadingsToItsDepth()
        {
            // The proxy follows Top's intro; with a depth of 2 it must list only One and Two,
            // leaving out the h3 Deep and the h2 Other under the next h1.
            const string kBody = "<h1>Top</h1><p>Intro.</p><TorbeTra:miniTocProxy/><h2>One</h2><h3>Deep</h3><h2>Two</h2><h1>Next</h1><h2>Other</h2>";
            var p = Build(kBody, kCss + "TorbeTra|miniTocProxy { mc-toc-depth: 2; }");
            Assert.Equal(new[] { "One", "Two" }, Texts(p, "//w:p[w:pPr/w:pStyle/@w:val='minitoc1']").Select(t => t.Trim()));
            AssertPageRefsResolve(p, "//w:p[w:pPr/w:pStyle/@w:val='minitoc1']", 2);

            // Without the depth rule the build logs 40004; a proxy placed before any heading logs
            // 40005.
            Assert.NotEmpty(Build(kBody).Logged(40004));
            Assert.NotEmpty(Build("<TorbeTra:miniTocProxy/><h1>Top</h1>", kCss + "TorbeTra|miniTocProxy { mc-toc-depth: 2; }").Logged(40005));
        }

        [Fact]
        public void RelationshipsProxyListsRelatedTopicsWithPageNumbers()
        {
            // One relationship row links A, B and C; only A and B are in the TOC.
            string[] files = { "Related.xml", "<CatapultRelationshipTable><Row><Topic Link=\"Content/A.htm\"/><Topic Link=\"Content/B.htm\"/><Topic Link=\"Content/C.htm\"/></Row></CatapultRelationshipTable>",
                "Content/B.htm", JobProject.Topic("<h1>Bravo</h1>").Replace("<title>T</title>", "<title>Bravo</title>"),
                "Content/C.htm", JobProject.Topic("<h1>Charlie</h1>") };
            var p = Build("<p>See also:</p><TorbeTra:relationshipsProxy/>", kCss, "<RelationshipTable File=\"Related.xml\"/>", "<TocEntry Title=\"B\" Link=\"Content/B.htm\"/>", files);
            // Only B is listed, by its title, under a Related Topics heading, and one 40016
            // message is logged.
            Assert.Equal(new[] { "Related Topics", "Bravo" }, Texts(p, "//w:p[w:pPr/w:pStyle/@w:val='p_RelatedTopics']"));
            AssertPageRefsResolve(p, "//w:p[w:pPr/w:pStyle/@w:val='p_RelatedTopics']", 1);
            Assert.Single(p.Logged(40016));

            // A proxy before any chapter is open is skipped with a warning.
            p = Build("<TorbeTra:relationshipsProxy/><p>Text</p>", kCss, "<RelationshipTable File=\"Related.xml\"/>", "<TocEntry Title=\"B\" Link=\"Content/B.htm\"/>", files);
            // The warning names the chapter rule, and no related-topics paragraph is written.
            Assert.Contains(p.Logged(40016), l => l.Contains("first item of a chapter"));
            Assert.Empty(p.Nodes("//w:p[w:pPr/w:pStyle/@w:val='p_RelatedTopics']"));
        }

        [Fact]
        public void ListOfProxyListsTheParagraphsOfItsStyle()
        {
            // Stylesheet that makes the list-of proxy collect p elements of class Fig.
            const string kCssListOf = kCss + "TorbeTra|listOfProxy { mc-list-of-tag: p; mc-list-of-class: Fig; }";
            var p = Build("<p>Figures:</p><TorbeTra:listOfProxy/><p class=\"Fig\">Figure one</p><p>Text</p><p class=\"Fig\">Figure two</p>", kCssListOf);
            var items = p.Nodes("//w:p[w:fldSimple[starts-with(@w:instr, ' PAGEREF _ListOf')]]");
            // Both figures are listed, although a plain paragraph stands between them.
            Assert.Equal(new[] { "Figure one", "Figure two" }, items.Select(i => i.InnerText));
            AssertPageRefsResolve(p, "//w:p[w:fldSimple[starts-with(@w:instr, ' PAGEREF _ListOf')]]", 2);

            // A topic that starts with the proxy logs 40007.
            Assert.NotEmpty(Build("<TorbeTra:listOfProxy/><p class=\"Fig\">Figure one</p>", kCssListOf).Logged(40007));
        }

        [Fact]
        public void FaqProxyWritesPhrasesResponsesAndLinksToTheirTopics()
        {
            // From Content/A.htm, ../Faq.xml names the root file Faq.xml; sortAlphabetically
            // reorders the two entries.
            var p = Build("<p>Questions:</p><TorbeTra:faqProxy src=\"../Faq.xml\" title=\"FAQ\" sortAlphabetically=\"true\"/>", kCss,
                "<MicroContent File=\"Faq.xml\"/>", "<TocEntry Title=\"B\" Link=\"Content/B.htm\"/>",
                "Faq.xml", "<CatapultMicroContent><MicroContentEntry Phrase=\"Why?\" Response=\"R2.htm\" Link=\"Content/B.htm\"/>" +
                    "<MicroContentEntry Phrase=\"How?\" Response=\"R1.htm\" Link=\"Content/A.htm\"/></CatapultMicroContent>",
                "R1.htm", JobProject.Topic("<p>Like this.</p>"), "R2.htm", JobProject.Topic("<p>Because.</p>"),
                "Content/B.htm", JobProject.Topic("<h1>Bravo</h1>").Replace("<title>T</title>", "<title>Bravo</title>"));
            // Drops empty paragraphs and everything before the FAQ title.
            var texts = Texts(p, "//w:p").Where(t => t.Length > 0).SkipWhile(t => t != "FAQ").ToArray();
            // How? sorts before Why?; each phrase is followed by its response text and then the
            // title of its linked topic, T for A and Bravo for B.
            Assert.Equal(new[] { "FAQ", "How?", "Like this.", "T", "Why?", "Because.", "Bravo" }, texts.Take(7));
            // Every hyperlink to a bookmark must land on exactly one bookmark start, and there
            // must be two such links, one per entry.
            foreach (XmlNode link in p.Nodes("//w:hlink[@w:bookmark]"))
                Assert.Single(p.Nodes("//aml:annotation[@w:type='Word.Bookmark.Start'][@w:name='" + link.Attributes["w:bookmark"].Value + "']"));
            Assert.Equal(2, p.Nodes("//w:hlink[@w:bookmark]").Count);
        }

        [Fact]
        public void WebOnlyProxiesAndHelpControlsAreLeftOutWithTheirWarnings()
        {
            var p = Build("<p>Kept.</p><TorbeTra:topicToolbarProxy/><TorbeTra:searchBarProxy/><TorbeTra:menuProxy/><TorbeTra:searchResultsProxy/>" +
                "<TorbeTra:centralAccountProxy/><TorbeTra:knowledgeProxy/><TorbeTra:promotionProxy/>" +
                "<p><TorbeTra:slideshow>S1</TorbeTra:slideshow><TorbeTra:conceptLink>C1</TorbeTra:conceptLink><TorbeTra:keywordLink>K1</TorbeTra:keywordLink>" +
                "<TorbeTra:relatedTopics>R1</TorbeTra:relatedTopics><TorbeTra:shortcut>H1</TorbeTra:shortcut></p>" +
                "<p>A <TorbeTra:expanding><TorbeTra:expandingHead>head</TorbeTra:expandingHead><TorbeTra:expandingBody> body</TorbeTra:expandingBody></TorbeTra:expanding>," +
                " <TorbeTra:popup><TorbeTra:popupHead>pop</TorbeTra:popupHead><TorbeTra:popupBody> up</TorbeTra:popupBody></TorbeTra:popup>.</p>" +
                "<TorbeTra:dropDown><TorbeTra:dropDownHead><TorbeTra:dropDownHotspot>Drop</TorbeTra:dropDownHotspot></TorbeTra:dropDownHead>" +
                "<TorbeTra:dropDownBody><p>Down text.</p></TorbeTra:dropDownBody></TorbeTra:dropDown>");
            // Each of these ids is logged once, and 40020 five times, matching the five controls
            // in the second paragraph.
            foreach (int id in new[] { 40003, 40043, 40044, 40045, 40046, 10186, 10189 })
                Assert.Single(p.Logged(id));
            Assert.Equal(5, p.Logged(40020).Count);
            // Dropped controls leave no text, so their paragraph is empty and filtered out;
            // expanding, popup and drop-down content stays as plain text.
            string text = string.Join("|", Texts(p, "//w:body//w:p").Where(t => t.Length > 0));
            Assert.Equal("Kept.|A head body, pop up.|Drop|Down text.", text);
        }
    }
}
