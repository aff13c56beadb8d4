/*
 * Builds small jobs from a TOC, one stylesheet and generated topics, compiles them and checks the
 * Word output. The first test expects topics in TOC order rather than file order. Both headings
 * must share one paragraph style at outline level 0, which the stylesheet declares as heading
 * level 1. The second test expects a TOC whose only entry has no link to end in error 40026.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultCompilerKit;
using Xunit;

namespace TELTATRO.Tests
{
    public class CompileLoopTests
    {
        static JobProject Project(string tocEntries, params string[] topics)
        {
            var p = new JobProject();
            p.Files["Toc/Main.xml"] = "<CatapultToc>" + tocEntries + "</CatapultToc>";
            p.Files["Content/Styles.css"] = "h1 { mc-heading-level: 1; font-size: 20pt; }";
            foreach (string t in topics)
                p.Files["Content/" + t + ".htm"] = JobProject.Topic("<h1>" + t + " heading</h1><p>" + t + " body text.</p>");
            return p;
        }

        [Fact]
        public void TwoTopicsComeInTocOrderUnderTheirHeadingStyles()
        {
            var p = Project("<TocEntry Title=\"B\" Link=\"Content/Bravo.htm\"/><TocEntry Title=\"A\" Link=\"Content/Alpha.htm\"/>",
                "Alpha", "Bravo").Build();

            // Empty paragraphs are dropped, so only text paragraphs are compared in order.
            List<XmlNode> paras = p.Nodes("//w:body//w:p").Where(n => n.InnerText.Trim().Length > 0).ToList();
            Assert.Equal(new[] { "Bravo heading", "Bravo body text.", "Alpha heading", "Alpha body text." },
                paras.Select(n => n.InnerText.Trim()).ToArray());

            string StyleOf(XmlNode n) => n.SelectSingleNode("w:pPr/w:pStyle/@w:val", p.Ns)?.Value;
            string heading = StyleOf(paras[0]);
            Assert.NotNull(heading);
            Assert.Equal(heading, StyleOf(paras[2]));
            // Body text must not carry the heading style.
            Assert.NotEqual(heading, StyleOf(paras[1]));
            Assert.Single(p.Nodes("//w:style[@w:styleId='" + heading + "']/w:pPr/w:outlineLvl[@w:val='0']"));
        }

        [Fact]
        public void TocWithoutTopicsEndsInError40026()
        {
            var e = Assert.ThrowsAny<TargetCompilerException>(() => Project("<TocEntry Title=\"Empty\"/>").Build());
            Assert.Equal(40026, e.ErrorID);
        }
    }
}
