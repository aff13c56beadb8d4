/*
 * Helpers of the printed-target compiler for styles, headings, TOC queries, image sizing,
 * cross-references, output files and FAQ proxies. They read the compiler's shared state: Target
 * and Project settings, the TOC loaded by Compile, the file list mFiles and the stack of source
 * files being processed. Some style helpers add a temporary element to the live document to
 * compute a style and then remove it. Cross-reference updates load other topics on demand, apply
 * the target's conditions to them and lay the current document out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextApi;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerKit
{
    public abstract partial class PrinterBasedTargetCompiler
    {
        #region Styles and language

        protected string GetComputedLanguage()
        {
            // The target's Language attribute, or en-US when it is missing. IsRTL and
            // CreateBoxDocumentCompiler both take the language from here.
            return Target.LookupAttribute("Language") ?? "en-US";
        }

        public string GetLanguageSkinProperty(string language, string propertyPath, string defaultValue)
        {
            return defaultValue;
        }

        protected string GetLanguageSkinStyleProperty(IInheritedStyle style, string propertyName)
        {
            return style?.Style.LookupString(propertyName, null);
        }

        protected string GetIndexHeading(char c)
        {
            return c.ToString();
        }

        protected string GetDefaultFontFromBox(IBox box)
        {
            string family = box.CachedStyle.Style.LookupString("font-family", null);
            // Only the first family of a CSS list is used, with spaces and quotes stripped:
            // "\"Body Font\", serif" gives Body Font. A missing or empty family gives null.
            return String.IsNullOrEmpty(family) ? null : family.Split(',')[0].Trim(' ', '"', '\'');
        }

        /// <summary>The style an element of tagName and className would get inside box.</summary>
        protected CssInheritedStyle GetInheritedStyle(IBox box, string tagName, string className, CssSkipLocalStyle skip)
        {
            // When the box's source is not an element, such as a text node, its parent is where
            // the temporary element goes.
            XmlNode parent = box.SourceElement as XmlElement ?? box.SourceElement.ParentNode;
            XmlElement temp = XmlDocumentWrapper.CreateElement(parent.OwnerDocument, tagName);
            if (!String.IsNullOrEmpty(className)) temp.SetAttribute("class", className);
            // The temporary element is appended so that selectors depending on ancestors and class
            // match it as they would a real child. The finally removes it again, so the document
            // is restored even when computing the style throws.
            parent.AppendChild(temp);
            try
            {
                // The parent's style is computed first and passed in, so inherited properties
                // reach the temporary element.
                return new CssInheritedStyle(box.Layout.Stylesheet.GetStyle(temp, box.Layout.Stylesheet.GetStyle(parent), skip));
            }
            finally
            {
                parent.RemoveChild(temp);
            }
        }

        protected IInheritedStyle AcquireInheritedStyle(IBox box, CssSkipLocalStyle skip)
        {
            XmlNode node = box.SourceElement;
            XmlElement parent = node.ParentNode as XmlElement;
            // A node without a parent element is styled with no inherited base.
            return new CssInheritedStyle(box.Layout.Stylesheet.GetStyle(node, parent == null ? null : box.Layout.Stylesheet.GetStyle(parent), skip));
        }

        #endregion

        #region Headings and TOC

        protected static int HeadingLevel(string tagName)
        {
            // Only h1 to h6, in either case, give a level: "H3" gives 3, while "h7", "hr" or null
            // give 0.
            if (tagName != null && tagName.Length == 2 && (tagName[0] == 'h' || tagName[0] == 'H') && tagName[1] >= '1' && tagName[1] <= '6')
                return tagName[1] - '0';
            return 0;
        }

        protected int TocDepth(XmlNode tocEntry)
        {
            int depth = 0;
            // Counts this entry and each TocEntry ancestor. A top-level entry has depth 1 and its
            // child has depth 2. Counting stops at the first node that is not a TocEntry.
            for (XmlNode n = tocEntry; n != null && n.Name == "TocEntry"; n = n.ParentNode)
                depth++;
            return depth;
        }

        /// <summary>The id of node, given to it when it has none (prefix, or "heading", and the next free index).</summary>
        protected string AquireBookmarkName(XmlNode node, string prefix, ref int index)
        {
            XmlElement e = (XmlElement)node;
            string name = e.GetAttribute("id");
            // An existing id is returned as is and index is left alone.
            if (name.Length > 0) return name;
            // Tries the prefix, or "heading", plus the next index until no element in the document
            // has that id. index is passed by ref, so the caller's counter moves past used
            // numbers: with index 4 and heading5 taken, heading6 is set and index ends at 6.
            do
            {
                name = (prefix ?? "heading") + (++index);
            }
            while (e.OwnerDocument.SelectSingleNode("//*[@id='" + name + "']") != null);
            e.SetAttribute("id", name);
            return name;
        }

        IEnumerable<XmlElement> TocEntries => mTocFile == null ? Enumerable.Empty<XmlElement>()
            : mTocFile.Document.GetElementsByTagName("TocEntry").Cast<XmlElement>();

        protected bool HaveValidChapterBreaks(bool checkMasterPages)
        {
            // The first TOC entry is skipped, so only a later entry with BreakType chapter makes
            // this true. With no TOC it is false.
            return TocEntries.Skip(1).Any(e => e.GetAttribute("BreakType") == "chapter");
        }

        protected bool IncludedInToc(IUrl url)
        {
            IUrl path = url.ToPathOnly();
            // Each TOC link is resolved through the project and compared with the url in path-only
            // form on both sides. Entries without a Link are ignored.
            return TocEntries.Any(e => e.GetAttribute("Link").Length > 0 && Project.ResolveUrl(e.GetAttribute("Link")).ToPathOnly().Equals(path));
        }

        protected bool IncludeInBuild(IUrl url)
        {
            // The mFiles indexer adds an entry for a URL not yet listed, so this lookup can add to
            // the file list.
            return !mFiles[url.ToPathOnly()].IsExcluded;
        }

        protected string GetTopicTitle(IUrl url)
        {
            IUrl path = url.ToPathOnly();
            CatapultTopicFile topic = mFiles.ContainsKey(path) ? mFiles[path] as CatapultTopicFile : null;
            // ContainsKey avoids that indexer adding entries. A listed topic is used as is;
            // otherwise an existing file is loaded just for its title, and a missing file gives
            // its file name.
            return topic != null ? GetTopicTitle(topic) : path.DoesFileExist() ? GetTopicTitle(new CatapultTopicFile(Project, path)) : path.GetFileName();
        }

        protected string GetTopicTitle(CatapultTopicFile topic)
        {
            // Matching by local-name ignores namespaces. A non-empty title element comes first,
            // then the first h1, h2 or h3 in document order, then the file name.
            XmlNode title = topic.Document.SelectSingleNode("//*[local-name()='title']");
            if (title == null || title.InnerText.Trim().Length == 0)
                title = topic.Document.SelectSingleNode("//*[local-name()='h1' or local-name()='h2' or local-name()='h3']");
            return title != null ? title.InnerText.Trim() : topic.SourceUrl.GetFileName();
        }

        protected void CollectRelationships(IUrl topicUrl, Dictionary<string, UrlList> relLinks)
        {
            IUrl topic = topicUrl.ToPathOnly();
            UrlList related = new UrlList();
            // Each relationship row that holds the topic adds its other members, without
            // duplicates. RelatedTopics is set only when something was found; otherwise any
            // earlier value stays.
            foreach (List<IUrl> row in Project.Relationships.Where(r => r.Contains(topic)).ToList())
                foreach (IUrl url in row.Where(u => !u.Equals(topic)))
                    related.AddUnique(url);
            if (related.Count > 0)
                relLinks["RelatedTopics"] = related;
        }

        protected IEnumerable<TargetMetaTag> CompileTargetMeta(bool evaluate)
        {
            foreach (XmlElement meta in Target.XmlRoot.SelectNodes(".//MetaTag"))
            {
                // A missing Content attribute gives null rather than an empty string, and that
                // null is what ProcessVariableText receives when evaluating.
                string content = meta.HasAttribute("Content") ? meta.GetAttribute("Content") : null;
                yield return new TargetMetaTag
                {
                    Name = meta.GetAttribute("Name"),
                    Content = content,
                    EvaluatedContent = evaluate ? ProcessVariableText(content, Target) : content
                };
            }
        }

        #endregion

        #region Boxes

        protected Size CalculateDimensions(Size imageSize, IBox box)
        {
            // Explicit width and height both set win. With only one set, the other is scaled by
            // the image's aspect ratio: a 400x300 image with width 200 gives 200x150. Percent,
            // non-numeric or missing lengths count as 0. A zero image side skips the scaling, and
            // the image size is returned.
            float w = PixelLength(box.CachedStyle.UserWidth), h = PixelLength(box.CachedStyle.UserHeight);
            if (w > 0 && h > 0) return new Size((int)Math.Round(w), (int)Math.Round(h));
            if (w > 0 && imageSize.Width > 0) return new Size((int)Math.Round(w), (int)Math.Round(imageSize.Height * w / imageSize.Width));
            if (h > 0 && imageSize.Height > 0) return new Size((int)Math.Round(imageSize.Width * h / imageSize.Height), (int)Math.Round(h));
            return imageSize;
        }

        static float PixelLength(Value length)
        {
            return length == null || !length.IsNumber || length.Unit == Unit.Percent ? 0 : length.GetPixelValue();
        }

        /// <summary>Lays out xml (a block, or inline content when asInline) with the current topic's stylesheets and gives its box.</summary>
        protected IBox ConvertXmlToIBox(string xml, bool asInline, ref BoxLayout layout)
        {
            XmlDocument topic = CurrentTopicSourceFile?.Document;
            XmlElement root = topic?.DocumentElement;
            XmlNode head = root?.SelectSingleNode("*[local-name()='head']");
            XmlDocument doc = new XmlDocument();
            // The current topic's head is copied so its stylesheet links and styles apply, and the
            // TorbeTra prefix gets the topic's namespace so prefixed markup in xml parses. With
            // asInline the xml is wrapped in a p.
            doc.LoadXml(String.Format("<html xmlns:TorbeTra=\"{0}\">{1}<body>{2}</body></html>",
                root?.GetNamespaceOfPrefix("TorbeTra") ?? "", head?.OuterXml ?? "", asInline ? "<p>" + xml + "</p>" : xml));
            // The layout is returned through ref so the caller can keep it while using the box.
            // The box returned is that of the first element in body, which is the wrapping p when
            // asInline.
            layout = CreateBoxDocumentCompiler(doc).BoxLayout;
            XmlNode body = doc.DocumentElement.SelectSingleNode("*[local-name()='body']");
            return layout.LookupBox(body.SelectSingleNode("*"));
        }

        /// <summary>Equations are written by the target itself, so nothing is replaced.</summary>
        protected int ReplaceEquationBox(IBox box)
        {
            return 0;
        }

        /// <summary>QR codes are left out of the printed output, with a warning.</summary>
        protected int ReplaceQrCodeBox(IBox box)
        {
            LogHelpControlWarning(box, "QR code");
            return 0;
        }

        protected void LogHelpControlWarning(IBox box, string controlName)
        {
            // Logged against the current source file when there is one; ErrorID 40020 is used for
            // each control reported here.
            LogWarning(new LogEntry
            {
                ErrorID = 40020,
                Subsystem = mSubsystemUIString,
                Message = String.Format("{0} is not supported in printed output and is left out.", controlName),
                File = CurrentSourceFile?.SourceUrl.ToFileSystemPath()
            });
        }

        /// <summary>Writes each cross-reference's text in its mc-format and the node path of its target paragraph.</summary>
        protected void UpdateCrossReferences(BoxDocumentCompiler comp)
        {
            XmlDocument doc = comp.BoxLayout.BoxDocument.XmlDocument;
            IUrl source = comp.BoxLayout.BoxDocument.SourceUrl.ToPathOnly();
            // The current document is seeded under its own path, so same-topic references use the
            // live document. Each other topic is loaded and conditioned at most once per call.
            Dictionary<IUrl, XmlDocument> targetDocs = new Dictionary<IUrl, XmlDocument> { { source, doc } };
            int count = 0;
            // The list is copied first because setting InnerXml changes the document during the
            // loop. Cross-references without an mc-format style or without an href are left as
            // they are.
            foreach (XmlElement xref in doc.GetElementsByTagName("TorbeTra:xref").Cast<XmlElement>().ToList())
            {
                string format = comp.BoxLayout.LookupBox(xref)?.GetStyle().LookupString("mc-format", null);
                if (String.IsNullOrEmpty(format) || xref.GetAttribute("href").Length == 0) continue;
                Url link = new Url(xref.GetAttribute("href"));
                IUrl topicUrl = link.ToResolved(comp.BoxLayout.BaseUrl, source).ToPathOnly();
                XmlDocument targetDoc;
                if (!targetDocs.TryGetValue(topicUrl, out targetDoc))
                    targetDocs[topicUrl] = targetDoc = LoadConditioned(topicUrl);
                XmlNode target = FindCrossReferenceTarget(targetDoc, link.PlainFragment);
                // An unresolved target gets an empty nodepath, and FormatCrossReference is still
                // called with null.
                xref.SetAttribute("nodepath", target != null ? new XmlNodePath(target).ToString() : "");
                xref.InnerXml = DocumentFormatter.Formatter.FormatCrossReference(format, target);
                count++;
            }
            // The document is laid out again only when some text was replaced.
            if (count > 0) comp.BoxLayout.Layout();
        }

        XmlDocument LoadConditioned(IUrl url)
        {
            // A missing file gives null, which FindCrossReferenceTarget turns into a null target.
            if (!url.DoesFileExist()) return null;
            XmlDocument doc = new CatapultTopicFile(Project, url).Document;
            ConditionApplyer.ApplyConditions(doc);
            return doc;
        }

        static XmlNode FindCrossReferenceTarget(XmlDocument doc, string fragment)
        {
            XmlElement body = doc?.DocumentElement.SelectSingleNode("*[local-name()='body']") as XmlElement;
            if (body == null) return null;
            if (String.IsNullOrEmpty(fragment)) return body.SelectSingleNode("*");
            XmlNode e = body.SelectSingleNode(".//*[@id='" + fragment + "' or @name='" + fragment + "']");
            // Without a fragment the target is the first element of body; with one, it is an
            // element whose id or name matches. A matching anchor a gives its parent instead, so a
            // named anchor inside a heading points at the heading.
            return e != null && e.LocalName == "a" ? e.ParentNode : e;
        }

        #endregion

        #region Files

        /// <summary>Where a project file goes in the output; the file is copied there when it is not yet.</summary>
        protected IUrl GetOutputUrl(IUrl source)
        {
            string src = source.ToFileSystemPath();
            string baseDir = Project.BaseUrl.ToFileSystemPath();
            // Files under the project folder keep their relative path in the output, and the
            // prefix test ignores case. Other files go straight into Resources under their file
            // name.
            string rel = src.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? src.Substring(baseDir.Length).TrimStart('/', '\\') : Path.Combine("Resources", Path.GetFileName(src));
            string dest = Path.Combine(OutputFolder.ToFileSystemPath(), rel);
            // An existing destination is not overwritten, so the first copy to a path stays.
            if (File.Exists(src) && !File.Exists(dest))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(src, dest);
            }
            return new Url(dest);
        }

        protected IUrl CopyLinkedFileToOutput(Url source)
        {
            return GetOutputUrl(source);
        }

        /// <summary>Copies file into the target's final output folder (its FinalOutputFolder, when set) and gives the copy.</summary>
        protected IUrl CopyToFinalOutputFolder(IUrl file)
        {
            string folder = Target.LookupAttribute("FinalOutputFolder");
            // Without FinalOutputFolder the file is returned unchanged. Otherwise the folder is
            // taken relative to the project folder, and an earlier copy there is overwritten.
            if (String.IsNullOrEmpty(folder)) return file;
            string dir = Path.Combine(Project.BaseUrl.ToFileSystemPath(), folder);
            Directory.CreateDirectory(dir);
            string dest = Path.Combine(dir, file.GetFileNameAndExtension());
            File.Copy(file.ToFileSystemPath(), dest, true);
            return new Url(dest);
        }

        #endregion

        #region FAQ proxy

        protected string GetAdditionalFilter(IBox box, Dictionary<string, string> queryMetaTagMap)
        {
            // Joins the map as key=value pairs separated by semicolons: Product→A and Level→2 give
            // Product=A;Level=2. An empty map gives an empty string.
            return String.Join(";", queryMetaTagMap.Select(kv => kv.Key + "=" + kv.Value));
        }

        protected List<(string phrase, CatapultTopicFile topicFile)> GetFaqMicroContentDocuments(string filter, string additionalFilter)
        {
            return MicroContentHelper.Select(Project.MicroContent, filter, additionalFilter);
        }

        protected bool TryProcessFaqProxySkin(CatapultTopicFile proxyFile, string skin, XmlNode proxyHostNode)
        {
            return true;
        }

        protected IUrl GetLinkedTopicUrlForFaqProxy(IUrl topicUrl)
        {
            // The link of the first micro-content entry whose response is this topic; null when
            // there is none.
            return Project.MicroContent.FirstOrDefault(m => m.Response.SourceUrl.Equals(topicUrl))?.Link;
        }

        protected void AddFaqLinkedTopicUrl(XmlNode microContentNode, IUrl linkedTopicUrl, string linkedTopicTitle)
        {
            // Appends to the node a div of class micro-content-link that holds one a, with
            // linkedTopicTitle as its text; the elements are created without a namespace.
            XmlElement div = microContentNode.OwnerDocument.CreateElement("div");
            div.SetAttribute("class", "micro-content-link");
            XmlElement a = microContentNode.OwnerDocument.CreateElement("a");
            a.SetAttribute("href", linkedTopicUrl.ToString());
            a.InnerText = linkedTopicTitle;
            div.AppendChild(a);
            microContentNode.AppendChild(div);
        }

        #endregion
    }
}
