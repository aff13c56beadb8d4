/*
 * Pins down the core URL, string list, XML attribute and node path helpers through xUnit facts
 * that build small values in memory and compare results. Url is covered for parsing, resolving
 * against folders and source files, relative paths, fragment setters, file system mapping and
 * equality as a dictionary key. StringList is covered for two splitting kinds, the XmlNodeWrapper
 * helpers for prefixed lookups, edits and renames, and XmlNodePath for positional paths. Each fact
 * is independent and shares no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;
using Xunit;

namespace TELTATRO.Tests
{
    public class CoreKitTests
    {
        [Fact]
        public void UrlResolvesPathsSchemesAndFragments()
        {
            // The leading "../" stays unresolved until the link is made absolute, so the scheme is
            // empty and the fragment is still attached.
            Url link = new Url("../images/a.png#top");
            Assert.Equal("", link.Scheme);
            Assert.Equal("#top", link.Fragment);
            Assert.Equal("top", link.PlainFragment);
            Assert.Equal("png", link.Extension);
            // The extension list is separated by semicolons and compared without case, so "PNG"
            // matches "png".
            Assert.True(link.HasExtensionIn("jpg;PNG"));

            // The base ends in a slash, so "topics" is a folder and "../" climbs from
            // /p/Content/topics/ to /p/Content/, giving /p/Content/images/a.png with the fragment
            // carried over.
            Url abs = link.ToAbsolute(new Url("/p/Content/topics/"));
            Assert.Equal("/p/Content/images/a.png#top", abs.ToString());
            // Here the base has no trailing slash but is still taken as a folder, and the "./"
            // segment is dropped, so the result matches the line above without its fragment.
            Assert.Equal("/p/Content/images/a.png", new Url(new Url("/p/Content/topics"), "../images/./a.png").ToString());
            Assert.Equal("/p/Content/t.htm", new Url("/p/Content/", "t.htm").ToString());

            IUrl source = new Url("/p/Content/t1.htm");
            // A fragment-only link resolves to the source file itself, and a relative path
            // resolves against the source's folder /p/Content/.
            Assert.Equal("/p/Content/t1.htm#x", new Url("#x").ToResolved(null, source).ToString());
            Assert.Equal("/p/Content/sub/t2.htm#y", new Url("sub/t2.htm#y").ToResolved(null, source).ToString());
            Assert.Equal("/p/Content/", source.ToFolder().ToString());
            Assert.Equal("/p/Content/out/x.xml", source.ToFolder().AddFolder("out").AddFile("x", "xml").ToString());

            Url web = new Url("http://example.org/a/b.htm?q=1#s");
            Assert.True(web.IsHttp);
            Assert.Equal("http", web.Scheme);
            Assert.Equal("http://example.org/a/b.htm?q=1#s", web.ToString());

            // The "resources:" scheme maps to a "resources" folder beneath the application's base
            // directory.
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "MsWordCompiler", "Chapter.xml"),
                Path.GetFullPath(new Url("resources:MsWordCompiler/Chapter.xml").ToFileSystemPath()));
            // For file URLs the escaped space is decoded and the fragment is dropped; backslashes
            // are turned into slashes so the check holds on any platform.
            Assert.Equal("/tmp/a b.htm", new Url("file:///tmp/a%20b.htm#f").ToFileSystemPath().Replace('\\', '/'));
            Assert.True(new Url("#top").IsAnchorName);
            Assert.False(new Url("a.htm#top").IsAnchorName);
            Assert.True(new Url("").IsEmpty);
        }

        [Fact]
        public void UrlRelativePathsAndFragmentSetters()
        {
            // ToRelative strips the shared prefix /p/ and climbs with "../" where the folders
            // part, keeping the fragment.
            Assert.Equal("t/a.htm", new Url("/p/t/a.htm").ToRelative(new Url("/p/")).ToString());
            Assert.Equal("../q/a.htm#f", new Url("/p/q/a.htm#f").ToRelative(new Url("/p/t/")).ToString());

            Url u = new Url("/p/Content/t1.htm");
            u.MakeRelative(new Url("/p/"));
            Assert.Equal("Content/t1.htm", u.ToString());

            // The Fragment setter adds the "#" when it is missing, does not double it when it is
            // given, and clears the fragment when given an empty string.
            u.Fragment = "_Ref12";
            Assert.Equal("#_Ref12", u.Fragment);
            u.Fragment = "#faq";
            Assert.Equal("#faq", u.Fragment);
            Assert.Equal("Content/t1.htm", u.ToPathOnly().ToString());
            u.Fragment = "";
            Assert.Equal("", u.Fragment);

            // Clone gives an independent copy: changing its extension and file name leaves u
            // untouched, as the second check shows.
            Url c = u.Clone();
            c.Extension = "docx";
            c.SetFileName("chap1");
            Assert.Equal("Content/chap1.docx", c.ToString());
            Assert.Equal("Content/t1.htm", u.ToString());
            // Each ':', '/' and '#' becomes '_', while the dot before the extension is kept.
            Assert.Equal("a_b_c_.xml", Url.ToSafeFilename("a:b/c#.xml"));
        }

        [Fact]
        public void EqualUrlsAreOneKey()
        {
            // Five keys go in but only three stay. "./", "sub/.." and the file scheme normalise to
            // the same path, so values 1 and 2 are overwritten by 3. The fragment keeps entry 4
            // apart, and the capital "A" keeps entry 5 apart, so case is kept in the comparison.
            Dictionary<IUrl, int> map = new Dictionary<IUrl, int>();
            map[new Url("/p/Content/./a.htm")] = 1;
            map[new Url("/p/Content/sub/../a.htm")] = 2;
            map[new Url("file:///p/Content/a.htm")] = 3;
            map[new Url("/p/Content/a.htm#x")] = 4;
            map[new Url("/p/Content/A.htm")] = 5;
            Assert.Equal(3, map.Count);
            Assert.Equal(3, map[new Url("/p/Content", "a.htm")]);
            Assert.Equal(4, map[new Url("/p/Content/a.htm") { Fragment = "x" }]);
            // ToPathOnly drops "#x", which gives back the key holding 3.
            Assert.True(map.ContainsKey(new Url("/p/Content/a.htm#x").ToPathOnly()));

            UrlList list = new UrlList();
            // AddUnique compares normalised URLs, so "/b/../a.htm" equals "/a.htm" and the list
            // keeps a single entry.
            list.AddUnique(new Url("/a.htm"));
            list.AddUnique(new Url("/b/../a.htm"));
            Assert.Single(list);
            Assert.Equal(0, list.IndexOf(new Url("/a.htm")));
        }

        [Fact]
        public void StringListKinds()
        {
            // Kind 'N' splits on both "\n" and "\r\n" and keeps leading spaces. Kind 'K' splits on
            // ';', trims each item and drops the empty item between ";;".
            Assert.Equal(new[] { "Name", " Nine", " line" }, new StringList("Name\n Nine\r\n line", 'N', false));
            Assert.Equal(new[] { "alpha", "beta gamma", "Nu" }, new StringList("alpha; beta gamma;;Nu", 'K', false));
        }

        [Fact]
        public void AttributeLookupsWithAndWithoutPrefix()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<w:wordDocument xmlns:w='urn:w'><w:body><w:p><w:pStyle w:val='Heading1'/><w:spacing w:after='240'/></w:p></w:body></w:wordDocument>");
            // Lookups accept the name with its prefix, and GetAttributeString also finds "val"
            // without one; a missing attribute gives null, not an empty string.
            XmlNode style = doc.DocumentElement.LookupDecendant("w:pStyle");
            Assert.Equal("Heading1", style.GetAttributeString("w:val"));
            Assert.Equal("Heading1", XmlNodeWrapper.GetAttributeString(style, "val"));
            Assert.Null(style.GetAttributeString("other"));
            Assert.Equal(240, doc.DocumentElement.LookupDecendant("w:spacing").GetAttributeInt("after", 0));

            XmlNode p = XmlNodeWrapper.LookupDescendantWithAttribute(doc, "w:pStyle", "w:val", "Heading1").ParentNode;
            // A prefixed child name takes the namespace bound to that prefix in the document, and
            // so does a prefixed attribute; setting an attribute to null removes it.
            XmlNode run = p.AddChild("w:r");
            Assert.Equal("urn:w", run.NamespaceURI);
            run.SetAttribute("w:rsid", "1");
            Assert.Equal("urn:w", run.Attributes["w:rsid"].NamespaceURI);
            XmlNodeWrapper.SetAttribute(run, "w:rsid", null);
            Assert.Null(run.Attributes["w:rsid"]);

            // ReplaceName returns a node in the same place that keeps the old attributes, so p
            // ends with no w:pStyle child and one w:rStyle child.
            XmlNode renamed = XmlNodeWrapper.ReplaceName(p.FirstChild, "w:rStyle");
            Assert.Same(renamed, p.FirstChild);
            Assert.Equal("Heading1", renamed.GetAttributeString("val"));
            Assert.Equal(0, XmlNodeWrapper.LookupChildren(p, "w:pStyle").Count);
            Assert.Equal(1, XmlNodeWrapper.LookupChildren(p, "w:rStyle").Count);
        }

        [Fact]
        public void NodePathsAreStablePerNode()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<html><body><p>a</p><div/><p>b<b>c</b></p></body></html>");
            XmlNode second = doc.DocumentElement.FirstChild.ChildNodes[2];
            // Each step counts only siblings of the same name, starting from 1. The third child of
            // body is the second p, so its step is "p[2]", and text nodes appear as "#text[1]".
            Assert.Equal("/html[1]/body[1]/p[2]", new XmlNodePath(second).ToString());
            Assert.Equal("/html[1]/body[1]/p[2]/#text[1]", new XmlNodePath(second.FirstChild).ToString());

            // A cloned document yields the same path string for the matching node, so paths can
            // relate nodes across copies.
            XmlDocument copy = (XmlDocument)doc.Clone();
            Assert.Equal(new XmlNodePath(second.LastChild).ToString(), new XmlNodePath(copy.DocumentElement.FirstChild.ChildNodes[2].LastChild).ToString());
            Assert.NotEqual(new XmlNodePath(second).ToString(), new XmlNodePath(second.ParentNode.FirstChild).ToString());
        }
    }
}
