/*
 * Checks the output stage of a Word target build. Each test fills a JobProject's Files with a
 * topic and a target and calls Build. It then inspects the result through XPath queries, the parts
 * inside a docx zip, or the files left beside OutputPath. Project gives every test the same topic,
 * whose spans refer by id to the change records in kChanges, so results can be compared with the
 * PreserveTrackedChanges option on and off. The last test swaps the PATH variable to control which
 * programs the build can find, so parallel runs are switched off for the whole assembly and PATH
 * is restored in a finally block.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.IO.Compression;
using TELTATRO.CatapultCompilerKit;
using Xunit;

// The PATH changes of these tests must not meet other builds, so no tests run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.Tests
{
    public class OutputJobTests
    {
        /// <summary>
        /// Change records that kBody refers to by id: c1 is an insertion and c2 a removal. c3 is an
        /// attribute change that holds the old conditions value, and c4 is an attribute change with
        /// an empty old class value.
        /// </summary>
        const string kChanges = "<TorbeTra:changeData>" +
            "<TorbeTra:AddChange TorbeTra:id=\"c1\" TorbeTra:user=\"ann\" TorbeTra:timestamp=\"2026-12-01T10:00:00\"/>" +
            "<TorbeTra:RemoveChange TorbeTra:id=\"c2\" TorbeTra:user=\"ann\" TorbeTra:timestamp=\"2026-12-01T10:05:00\"/>" +
            "<TorbeTra:AttributesChange TorbeTra:id=\"c3\" TorbeTra:user=\"bob\" TorbeTra:attribute=\"TorbeTra:conditions\" TorbeTra:value=\"S.Old\"/>" +
            "<TorbeTra:AttributesChange TorbeTra:id=\"c4\" TorbeTra:user=\"bob\" TorbeTra:attribute=\"class\" TorbeTra:value=\"\"/></TorbeTra:changeData>";
        /// <summary>
        /// Topic body with one span per change id, plus an annotation whose comment text is
        /// expected as a second Word comment; with tracked changes off, all of this must read as
        /// plain text.
        /// </summary>
        const string kBody = "<p>A <span TorbeTra:changes=\"c1\">new</span> and <span TorbeTra:changes=\"c2\">old</span> text." +
            " <span TorbeTra:conditions=\"S.New\" TorbeTra:changes=\"c3\">Cond.</span> <span class=\"K\" TorbeTra:changes=\"c4\">Styled</span>" +
            " <TorbeTra:annotation TorbeTra:comment=\"Check it.\">Noted.</TorbeTra:annotation></p>";

        /// <summary>
        /// Puts kBody with kChanges at Content/A.htm. It passes attributes and child markup to
        /// JobProject.Target and replaces the literal Out.xml with the wanted output name, so each
        /// test picks xml, docx, pdf or xps output by file name alone.
        /// </summary>
        static JobProject Project(string output, string attributes = "", string children = "")
        {
            var p = new JobProject();
            p.Files["Content/A.htm"] = JobProject.Topic(kBody, kChanges);
            p.Files["Targets/Word.xml"] = JobProject.Target(attributes, children).Replace("Out.xml", output);
            return p;
        }

        /// <summary>
        /// GetEntry returns null for a missing entry, so an absent part fails the test with an
        /// exception on Open rather than with an assertion message.
        /// </summary>
        static string Unzip(string zip, string entry)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            using (var reader = new StreamReader(archive.GetEntry(entry).Open()))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// With PreserveTrackedChanges on, each change kind maps to its own Word annotation; with
        /// it off, only the text remains.
        /// </summary>
        [Fact]
        public void TrackedChangesBecomeRevisionsAndCommentsOnlyWithTheOption()
        {
            // c1 must come out as exactly one insertion, with the change's user as its author.
            var on = Project("Out.xml", "PreserveTrackedChanges=\"true\"").Build();
            var inserted = on.Nodes("//aml:annotation[@w:type='Word.Insertion']").Single();
            Assert.Equal("new", inserted.InnerText);
            Assert.Equal("ann", inserted.Attributes["aml:author"].Value);
            // Removed text survives only as w:delText inside a deletion annotation, not as
            // ordinary w:t.
            Assert.Equal("old", on.Nodes("//aml:annotation[@w:type='Word.Deletion']/aml:content/w:r/w:delText").Single().InnerText);
            // c3 becomes a comment naming the new conditions value and then the old one, followed
            // by the annotation's own comment; each comment gets a start marker, hence the count
            // of 2.
            Assert.Equal(new[] { "New condition value: S.New. Old condition value: S.Old.", "Check it." },
                on.Nodes("//aml:annotation[@w:type='Word.Comment']//w:t").Select(t => t.InnerText));
            Assert.Equal(2, on.Nodes("//aml:annotation[@w:type='Word.Comment.Start']").Count);
            // c4's class change shows as a formatting revision inside the run properties of the
            // run holding Styled.
            Assert.Equal("Styled", on.Nodes("//w:r[w:rPr/aml:annotation/@w:type='Word.Formatting']").Last().InnerText);
            // Guards element order: no rPr may sit directly under a paragraph or an annotation,
            // and any run with an rPr must have it as its first child.
            Assert.Empty(on.Nodes("//w:p/w:rPr | //aml:annotation/w:rPr | //w:r[w:rPr][not(*[1][self::w:rPr])]"));

            // With the option off, only bookmark annotations may remain, and no deleted text is
            // kept apart from the body.
            var off = Project("Out.xml", "PreserveTrackedChanges=\"false\"").Build();
            Assert.Empty(off.Nodes("//aml:annotation[not(starts-with(@w:type, 'Word.Bookmark'))] | //w:delText"));
            // The removed word old must still be present as ordinary text.
            Assert.Contains("A new and old text. Cond. Styled Noted.", off.Doc.InnerText);
        }

        [Fact]
        public void DocumentPropertiesAndMetaTagsGoToTheDocument()
        {
            // Meta tags and DocumentProperties are passed as child markup of the target; Author is
            // given as an empty string on purpose.
            var p = Project("Out.xml", "", "<MetaTags><MetaTag Name=\"Department\" Content=\"Docs\"/></MetaTags>" +
                "<DocumentProperties Title=\"The Guide\" Subject=\"Words\" Author=\"\"/>").Build();
            Assert.Equal("The Guide", p.Nodes("//o:DocumentProperties/o:Title").Single().InnerText);
            Assert.Equal("Words", p.Nodes("//o:DocumentProperties/o:Subject").Single().InnerText);
            // An empty Author is not written as empty: the current user name is expected in its
            // place.
            Assert.Equal(Environment.UserName, p.Nodes("//o:DocumentProperties/o:Author").Single().InnerText);
            // Each meta tag becomes a custom property named after the tag and typed as string.
            var custom = p.Nodes("//o:CustomDocumentProperties/o:Department").Single();
            Assert.Equal("Docs", custom.InnerText);
            Assert.Equal("string", custom.Attributes["dt:dt"].Value);
        }

        [Fact]
        public void DocxWithGeneratePdfIsConvertedAndNoXmlIsLeft()
        {
            // A docx target with GeneratePDF must give the docx zip, a PDF beside it, and no
            // Out.xml left in the same folder.
            var p = Project("Out.docx", "", "<PrintedOutput GeneratePDF=\"true\"/>").Build();
            string folder = Path.GetDirectoryName(p.OutputPath);
            Assert.Contains("Styled", Unzip(p.OutputPath, "word/document.xml"));
            // Only the first four bytes of the PDF header are compared, and they are ASCII, so
            // reading the file as text is enough.
            Assert.Equal("%PDF", File.ReadAllText(Path.Combine(folder, "Out.pdf")).Substring(0, 4));
            Assert.False(File.Exists(Path.Combine(folder, "Out.xml")));
        }

        [Fact]
        public void SeveralChaptersIntoDocxConvertTheMasterAndLeaveNoDoc()
        {
            // Two topics, each opening a chapter named by ChapterName, built into one docx with
            // MultiDocOutput on.
            var p = new JobProject("<p>Alpha</p>");
            p.Files["Content/B.htm"] = JobProject.Topic("<p>Bravo</p>");
            p.Files["Toc/Main.xml"] = "<CatapultToc><TocEntry Title=\"A\" Link=\"Content/A.htm\" BreakType=\"chapter\" ChapterName=\"First\"/>" +
                "<TocEntry Title=\"B\" Link=\"Content/B.htm\" BreakType=\"chapter\" ChapterName=\"Second\"/></CatapultToc>";
            p.Files["Targets/Word.xml"] = JobProject.Target("MultiDocOutput=\"true\"").Replace("Out.xml", "Out.docx");
            p.Build();
            string folder = Path.GetDirectoryName(p.OutputPath);
            // The master docx must point at one file per chapter, named First.xml and Second.xml,
            // through its relationships part.
            string rels = Unzip(p.OutputPath, "word/_rels/document.xml.rels");
            Assert.Contains("Target=\"First.xml\"", rels);
            Assert.Contains("Target=\"Second.xml\"", rels);
            Assert.Contains("Bravo", File.ReadAllText(Path.Combine(folder, "Second.xml")));
            // No Out.doc may remain beside the chapter files.
            Assert.False(File.Exists(Path.Combine(folder, "Out.doc")));
        }

        [Fact]
        public void MissingWordXpsAndFailedConversionEndInErrors()
        {
            // An xps target fails with error 110013 and a message naming the Save as XPS add-in.
            var e = Assert.ThrowsAny<TargetCompilerException>(() => Project("Out.xps").Build());
            Assert.Equal(110013, e.ErrorID);
            Assert.Contains("Save as XPS add-in", e.Message);

            // PATH is saved first so the finally block can restore it for the tests that run after
            // this one.
            string path = Environment.GetEnvironmentVariable("PATH");
            // A fresh random folder holds a soffice script that exits 0 at once and writes no
            // file; chmod makes it runnable, and WaitForExit ensures this is done before any build
            // runs.
            string fake = Path.Combine(Path.GetTempPath(), "OutputJobTests", Path.GetRandomFileName());
            Directory.CreateDirectory(fake);
            File.WriteAllText(Path.Combine(fake, "soffice"), "#!/bin/sh\nexit 0\n");
            Process.Start("/bin/chmod", "+x " + Path.Combine(fake, "soffice")).WaitForExit();
            try
            {
                // With PATH naming a folder that does not exist, nothing can be found on it, and
                // the pdf build must fail with 110013 and the not-installed message.
                Environment.SetEnvironmentVariable("PATH", "/nowhere");
                e = Assert.ThrowsAny<TargetCompilerException>(() => Project("Out.pdf").Build());
                Assert.Equal(110013, e.ErrorID);
                Assert.Contains("Microsoft Word is not installed", e.Message);

                // Now soffice is found but leaves no PDF, so the build must fail with a different
                // error, 110008.
                Environment.SetEnvironmentVariable("PATH", fake);
                e = Assert.ThrowsAny<TargetCompilerException>(() => Project("Out.pdf").Build());
                Assert.Equal(110008, e.ErrorID);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
