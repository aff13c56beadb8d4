using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultBuild;
using TELTATRO.CatapultCompilerKit;
using Xunit;

namespace TELTATRO.Tests
{
    public class CompileLoopTests
    {
        static string WriteProject(string tocEntries, params (string file, string text)[] topics)
        {
            string dir = Path.Combine(Path.GetTempPath(), "CompileLoopTests", Path.GetRandomFileName());
            var files = new Dictionary<string, string>
            {
                ["Project.xml"] = "<CatapultProject MasterStylesheet=\"Content/Styles.css\"><Target File=\"Targets/Word.xml\"/></CatapultProject>",
                ["Targets/Word.xml"] = "<CatapultTarget Name=\"Word\" OutputFile=\"Out.xml\" MasterToc=\"Toc/Main.xml\"/>",
                ["Toc/Main.xml"] = "<CatapultToc>" + tocEntries + "</CatapultToc>",
                ["Content/Styles.css"] = "h1 { mc-heading-level: 1; font-size: 20pt; }"
            };
            foreach (var t in topics)
                files["Content/" + t.file] = "<html xmlns:TorbeTra=\"http://www.teltatro.com/TorbeTra\"><head><title>" + t.text +
                    "</title></head><body><h1>" + t.text + " heading</h1><p>" + t.text + " body text.</p></body></html>";
            foreach (var f in files)
            {
                string path = Path.Combine(dir, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, f.Value);
            }
            return Path.Combine(dir, "Project.xml");
        }

        [Fact]
        public void TwoTopicsComeInTocOrderUnderTheirHeadingStyles()
        {
            string project = WriteProject("<TocEntry Title=\"B\" Link=\"Content/B.htm\"/><TocEntry Title=\"A\" Link=\"Content/A.htm\"/>",
                ("A.htm", "Alpha"), ("B.htm", "Bravo"));

            string output = Program.CreateCompiler(project, "Word").Compile().ToFileSystemPath();

            var doc = new XmlDocument();
            doc.Load(output);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("w", "http://schemas.microsoft.com/office/word/2003/wordml");
            List<XmlNode> paras = doc.SelectNodes("//w:body//w:p", ns).Cast<XmlNode>().Where(p => p.InnerText.Trim().Length > 0).ToList();
            Assert.Equal(new[] { "Bravo heading", "Bravo body text.", "Alpha heading", "Alpha body text." },
                paras.Select(p => p.InnerText.Trim()).ToArray());

            string StyleOf(XmlNode p) => p.SelectSingleNode("w:pPr/w:pStyle/@w:val", ns)?.Value;
            string heading = StyleOf(paras[0]);
            Assert.NotNull(heading);
            Assert.Equal(heading, StyleOf(paras[2]));
            Assert.NotEqual(heading, StyleOf(paras[1]));
            Assert.NotNull(doc.SelectSingleNode("//w:style[@w:styleId='" + heading + "']/w:pPr/w:outlineLvl[@w:val='0']", ns));
        }

        [Fact]
        public void TocWithoutTopicsEndsInError40026()
        {
            string project = WriteProject("<TocEntry Title=\"Empty\"/>");

            var e = Assert.ThrowsAny<TargetCompilerException>(() => Program.CreateCompiler(project, "Word").Compile());
            Assert.Equal(40026, e.ErrorID);
        }
    }
}
