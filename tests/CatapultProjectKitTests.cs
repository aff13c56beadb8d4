/*
 * Checks project loading, link resolution, page layouts and glossary merging against real files.
 * Each test writes its files with Write into a folder unique to the class instance, which xUnit
 * creates per test and disposes afterwards, deleting the folder. Expected URLs are built from that
 * folder, so each assertion ties a relative link to the file it should reach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlPageKit;
using Xunit;

namespace TELTATRO.Tests
{
    public class CatapultProjectKitTests : IDisposable
    {
        readonly string mFolder = Path.Combine(Path.GetTempPath(), "cpk" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Arguments alternate relative path and text. Subfolders are created, and only the first
        /// path is loaded, as the project.
        /// </summary>
        CatapultProject Write(params string[] pathsAndTexts)
        {
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string path = Path.Combine(mFolder, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathsAndTexts[i + 1]);
            }
            return CatapultProject.Load(Path.Combine(mFolder, pathsAndTexts[0]));
        }

        [Fact]
        public void LinksResolveInsideTheProject()
        {
            CatapultProject project = Write("P.xml",
                "<CatapultProject><Target File='T/W.xml'/><MicroContent File='M/Faq.xml'/><RelationshipTable File='R.xml'/></CatapultProject>",
                "T/W.xml", "<CatapultTarget OutputFile='Out.xml' MasterToc='Toc/Main.xml' MasterStylesheet='Content/S.css' PreserveTrackedChanges='true'/>",
                "Toc/Main.xml", "<CatapultToc><TocEntry Title='A' Link='Content/Sub/A.htm#start'/></CatapultToc>",
                "Content/Sub/A.htm", "<html><head><link rel='stylesheet' href='../S.css'/></head><body><p>a</p></body></html>",
                "M/Faq.xml", "<CatapultMicroContent><MicroContentEntry Phrase='Q' Response='M/R.htm' Link='Content/Sub/A.htm' MetaTags='Audience=User'/></CatapultMicroContent>",
                "M/R.htm", "<html><body><p>R</p></body></html>",
                "R.xml", "<CatapultRelationshipTable><Row><Topic Link='Content/Sub/A.htm#x'/><Topic Link='Content/B.htm'/></Row></CatapultRelationshipTable>");
            // The folder as a URL with a trailing slash, so relative paths append to it.
            string root = new Url(mFolder + "/").ToString();

            CatapultTarget target = project.LookupTarget("w");
            Assert.Equal("Out.xml", target.OutputFile);
            Assert.Equal(CommonInterfacesKit.PreserveTrackedChangesType.Yes, target.PreserveTrackedChanges);
            Assert.Null(target.LookupAttribute("MasterPageLayout"));
            // The target file sits in T/, but its stylesheet path resolves against the project
            // root.
            Assert.Equal(root + "Content/S.css", project.GetMasterStylesheetUrl(target).ToString());

            string link = project.GetPrimaryToc(target).XmlRoot.FirstChild.Attributes[FrameLink.kAttrLink].Value;
            IUrl topicUrl = project.ResolveLocalLink(link);
            // TOC links resolve against the project root and keep their fragment. Building a Url
            // on BaseUrl and calling ResolveUrl must give the same result.
            Assert.Equal(root + "Content/Sub/A.htm#start", topicUrl.ToString());
            Assert.Equal(new Url(project.BaseUrl.ToString(), link), topicUrl);
            Assert.Equal(project.ResolveUrl(link), topicUrl);
            Assert.True(topicUrl.ToPathOnly().DoesFileExist());
            // A null link resolves to null rather than throwing.
            Assert.Null(project.ResolveLocalLink(null));

            CatapultTopicFile topic = new CatapultTopicFile(project, topicUrl.ToPathOnly());
            // A topic's base is its own folder, so its href ../S.css reaches Content/S.css.
            Assert.Equal(root + "Content/Sub/", topic.BaseUrl.ToString());
            Assert.Equal(new Url(root + "Content/S.css"), Assert.Single(topic.Stylesheets));
            UrlList sheets = new UrlList();
            sheets.Add(new Url(root + "Content/Other.css"));
            // The new list replaces the topic's stylesheets rather than adding to them.
            topic.AcquireStylesheetLinks(topic.BaseUrl, sheets, true);
            Assert.Equal(new Url(root + "Content/Other.css"), Assert.Single(topic.Stylesheets));

            XmlDocument host = new XmlDocument();
            // The src is relative to Content/Sub/, so ../../M/Faq.xml reaches the M folder at the
            // project root.
            host.LoadXml("<faqProxy src='../../M/Faq.xml' metaTagQuery='Audience=User' sortAlphabetically='true'/>");
            MicroContentProxyModel model = new MicroContentProxyModel();
            model.Load(host.DocumentElement, topic.BaseUrl);
            Assert.Equal(MicroContentProxyModel.MicroContentQueryType.MetaTag, model.QueryType);
            Assert.True(model.SortAlphabetically);
            // The meta tag query picks the one entry. Its Response M/R.htm resolves against the
            // project root, not against M/ where Faq.xml lives.
            var docs = MicroContentHelper.Select(project.MicroContent, model.Filter, "Audience=User");
            Assert.Equal("Q", Assert.Single(docs).phrase);
            Assert.Equal(new Url(root + "M/R.htm"), docs[0].topicFile.SourceUrl);
            Assert.Equal("R", docs[0].topicFile.XmlRoot.InnerText.Trim());
            Assert.Equal(topicUrl.ToPathOnly(), project.MicroContent[0].Link);
            // Another tag value, or a filter naming another file, selects nothing.
            Assert.Empty(MicroContentHelper.Select(project.MicroContent, model.Filter, "Audience=Admin"));
            Assert.Empty(MicroContentHelper.Select(project.MicroContent, root + "M/Other.xml", null));

            // A relationship row becomes its topic URLs in order, with the #x fragment dropped.
            Assert.Equal(new IUrl[] { topicUrl.ToPathOnly(), new Url(root + "Content/B.htm") }, project.Relationships[0]);
        }

        [Fact]
        public void PageLayoutGivesPageTypesFlowsAndRectangles()
        {
            // Sizes mix units at 96 px per inch: 8.5in by 11in gives 816 by 1056, and 210mm by
            // 297mm rounds to 794 by 1123.
            Write("L.xml",
                "<PageLayout><Page Name='Cover' PageType='Title' Width='8.5in' Height='11in'><Frame Left='1in' Top='2in' Width='6.5in' Height='7in'/></Page>" +
                "<Page Name='Body' PageType='normal' Width='210mm' Height='297mm'>" +
                "<Frame Flow='body' Left='2.54cm' Top='96px' Width='6in' Height='9in'/><Frame Flow='body' Left='0' Top='0' Width='1in' Height='1in'/>" +
                "<Frame Flow='header' Left='1in' Top='36pt' Width='6in' Height='0.5in'><p>Head</p></Frame></Page></PageLayout>");
            using (XmlPageDocument doc = new XmlPageDocument())
            {
                doc.Load(new Url(Path.Combine(mFolder, "L.xml")));
                Assert.Equal(2, doc.Pages.Count);
                Assert.Equal("Cover", doc.FindPageType(CatapultPageLayoutFile.TITLE));
                Assert.Equal("Body", doc.FindPageType(CatapultPageLayoutFile.NORMAL));
                Assert.Null(doc.FindPageType(CatapultPageLayoutFile.LEFT));
                Assert.Null(doc.FindPage(null));

                PageXmlPageObject cover = doc.FindPage("Cover");
                // PageType Title from the XML is expected back lower-cased.
                Assert.Equal("title", cover.PageType);
                Assert.Same(doc, cover.Document);
                Assert.Equal(new System.Drawing.Rectangle(0, 0, 816, 1056), cover.GetViewRectangle());
                // The cover frame has no Flow attribute, yet it is found in the body flow. Its
                // 1in, 2in, 6.5in and 7in become 96, 192, 624 and 672.
                Assert.Equal(new System.Drawing.Rectangle(96, 192, 624, 672), cover.Flows["body"].Frames[0].GetViewRectangle());

                PageXmlPageObject body = doc.FindPage("Body");
                Assert.Equal(new System.Drawing.Rectangle(0, 0, 794, 1123), body.GetDisplayRect());
                Assert.Equal(2, body.Flows["body"].Frames.Count);
                // 2.54cm is one inch, so Left and Top are both 96, and frames of one flow keep
                // document order.
                Assert.Equal(new System.Drawing.Rectangle(96, 96, 576, 864), body.Flows["body"].Frames[0].GetViewRectangle());
                Assert.False(body.Flows.ContainsKey("footer"));
                XmlPageFlow header = body.Flows["header"];
                // 36pt is half an inch at 72 points per inch, so 48 px.
                Assert.Equal(48, header.Frames[0].GetViewRectangle().Top);
                Assert.Equal("Head", header.CreateHtmlDocument().SelectSingleNode("/html/body/p").InnerText);
            }
            PrinterPageSizes sizes = new PrinterPageSizes();
            Assert.Equal(816, XmlPageDocument.ToPixels(sizes.Widths["letter"]));
            Assert.Equal(1123, XmlPageDocument.ToPixels(sizes.Heights["a4"]));
        }

        [Fact]
        public void GlossariesMergeWithSortAsAndDefinitionLinks()
        {
            CatapultProject project = Write("P.xml",
                "<CatapultProject><Glossary File='G/One.xml'/><Glossary File='G/Two.xml'/></CatapultProject>",
                "G/One.xml", "<CatapultGlossary><GlossaryEntry Term='zeta' SortAs='Alpha'><Definition> First letter. </Definition></GlossaryEntry></CatapultGlossary>",
                "G/Two.xml", "<CatapultGlossary><GlossaryEntry Term='XML'><Definition Link='Content/Xml.htm'/></GlossaryEntry></CatapultGlossary>");
            CatapultGlossaryFile glossary = project.GetMergedGlossary(null);
            // Keys keep file order: zeta, with SortAs Alpha, comes before XML, which plain
            // alphabetical order of the terms would reverse.
            Assert.Equal(new[] { "zeta", "XML" }, new List<string>(glossary.Term2EntryMap.Keys));

            XmlNode zeta = glossary.Term2EntryMap["zeta"];
            Assert.Equal("Alpha", CatapultGlossaryFile.GetSortAs(zeta));
            Assert.Equal("First letter.", CatapultGlossaryFile.GetDefinitionInnerText(zeta));
            // A missing SortAs or link may read as null or empty; the checks accept either.
            Assert.True(string.IsNullOrEmpty(CatapultGlossaryFile.GetDefinitionLink(zeta)));

            XmlNode xml = glossary.Term2EntryMap["XML"];
            Assert.True(string.IsNullOrEmpty(CatapultGlossaryFile.GetSortAs(xml)));
            string link = CatapultGlossaryFile.GetDefinitionLink(xml);
            Assert.Equal("Content/Xml.htm", link);
            // The definition link in G/Two.xml resolves against the project root, like any project
            // link.
            Assert.Equal(project.ResolveLocalLink("Content/Xml.htm"), glossary.ResolveLocalLink(link, false));
            Assert.Equal(new Url(mFolder + "/Content/Xml.htm"), glossary.ResolveLocalLink(link, false));
        }
    }
}
