/*
 * Reads a page layout XML file into page objects and, for each page, groups its Frame elements
 * into flows by flow name. A flow can then be turned into a standalone XHTML document that holds
 * its frames' content. Load must run first, since the lookups and flows only see the Pages it
 * fills. Page and frame rectangles come from Left, Top, Width and Height attributes, which
 * ToPixels converts from CSS lengths to whole pixels at 96 dpi. PrinterPageSizes gives named paper
 * sizes in the same notation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlPageKit
{
    /// <summary>A page layout file: pages of a page type, each with body, header and footer flows of frames.</summary>
    public partial class XmlPageDocument : IDisposable
    {
        public IUrl SourceUrl { get; private set; }
        public XmlDocument Document { get; private set; }
        public List<PageXmlPageObject> Pages { get; } = new List<PageXmlPageObject>();

        /// <summary>
        /// Replaces any pages loaded before. Only direct children of the document element whose
        /// local name is Page are taken, in file order and whatever their namespace; deeper Page
        /// elements are ignored.
        /// </summary>
        public void Load(IUrl url)
        {
            SourceUrl = url;
            Document = new XmlDocument();
            Document.Load(url.ToFileSystemPath());
            Pages.Clear();
            foreach (XmlNode node in Document.DocumentElement.ChildNodes)
            {
                if (node is XmlElement e && e.LocalName == "Page")
                {
                    Pages.Add(new PageXmlPageObject(this, e));
                }
            }
        }

        /// <summary>The name of the first page of the given type, or null.</summary>
        public string FindPageType(string pageType)
        {
            // PageType is already lower-cased by the page constructor, so the ignore-case
            // comparison accepts any casing from callers; the first matching page in file order
            // wins.
            foreach (PageXmlPageObject page in Pages)
            {
                if (string.Equals(page.PageType, pageType, StringComparison.OrdinalIgnoreCase))
                {
                    return page.Name;
                }
            }
            return null;
        }

        public PageXmlPageObject FindPage(string pageName)
        {
            // Name is compared exactly and case-sensitively; List.Find returns null when no page
            // has that name.
            return Pages.Find(p => p.Name == pageName);
        }

        public void Dispose()
        {
        }

        /// <summary>A CSS length ("8.5in", "96px", "2.54cm", "25.4mm", "72pt", "6pc"; a bare number is px) in px at 96 dpi.</summary>
        public static int ToPixels(string length)
        {
            // A missing attribute arrives as an empty string, so absent lengths count as 0 px.
            if (string.IsNullOrWhiteSpace(length))
            {
                return 0;
            }
            string s = length.Trim().ToLowerInvariant();
            double factor = 1;
            // Units are tested in array order against the end of the text. With no match the
            // factor stays 1, so "12" is 12 px.
            string[] units = { "px", "in", "cm", "mm", "pt", "pc" };
            double[] factors = { 1, 96, 96 / 2.54, 96 / 25.4, 96 / 72.0, 16 };
            for (int i = 0; i < units.Length; i++)
            {
                if (s.EndsWith(units[i]))
                {
                    factor = factors[i];
                    // Every unit name is two characters long, so cutting two characters removes
                    // it: "8.5in" becomes "8.5" with factor 96.
                    s = s.Substring(0, s.Length - 2).Trim();
                    break;
                }
            }
            // Math.Round rounds halves to even. "8.5in" is 8.5 × 96 = 816, "72pt" is 72 × 96 / 72
            // = 96, and "210mm" is 210 × 96 / 25.4 ≈ 793.7, which gives 794.
            return (int)Math.Round(double.Parse(s, CultureInfo.InvariantCulture) * factor);
        }
    }

    public partial class XmlPageObject
    {
        public XmlElement Element { get; protected set; }
        public string Name { get; protected set; }

        protected Rectangle ReadRectangle()
        {
            return new Rectangle(XmlPageDocument.ToPixels(Element.GetAttribute("Left")),
                XmlPageDocument.ToPixels(Element.GetAttribute("Top")),
                XmlPageDocument.ToPixels(Element.GetAttribute("Width")),
                XmlPageDocument.ToPixels(Element.GetAttribute("Height")));
        }
    }

    public partial class PageXmlPageObject : XmlPageObject
    {
        public PageXmlPageObject(XmlPageDocument doc, XmlElement element)
        {
            Document = doc;
            Element = element;
            // An empty or missing PageType becomes "normal", and the value is kept lower-case so
            // FindPageType does not depend on the file's casing.
            PageType = element.GetAttribute("PageType").ToLowerInvariant();
            if (PageType.Length == 0)
            {
                PageType = "normal";
            }
            // A page without a Name attribute is named after its page type, so unnamed pages of
            // one type share a name and FindPage returns the first of them.
            Name = element.HasAttribute("Name") ? element.GetAttribute("Name") : PageType;
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is XmlElement e && e.LocalName == "Frame")
                {
                    FrameXmlPageObject frame = new FrameXmlPageObject(e);
                    XmlPageFlow flow;
                    // A flow is created when its first frame appears. Frames join their flow in
                    // document order, which is the order CreateHtmlDocument concatenates them in.
                    if (!Flows.TryGetValue(frame.FlowName, out flow))
                    {
                        flow = new XmlPageFlow(this);
                        Flows.Add(frame.FlowName, flow);
                    }
                    flow.Frames.Add(frame);
                }
            }
        }

        public XmlPageDocument Document { get; }
        public string PageType { get; }
        public Dictionary<string, XmlPageFlow> Flows { get; } = new Dictionary<string, XmlPageFlow>();

        /// <summary>The page in px, at the origin.</summary>
        public Rectangle GetViewRectangle()
        {
            return new Rectangle(0, 0, XmlPageDocument.ToPixels(Element.GetAttribute("Width")),
                XmlPageDocument.ToPixels(Element.GetAttribute("Height")));
        }

        public Rectangle GetDisplayRect()
        {
            return GetViewRectangle();
        }
    }

    public partial class FrameXmlPageObject : XmlPageObject
    {
        public FrameXmlPageObject(XmlElement element)
        {
            Element = element;
            // Flow names are lower-cased, so "Body" and "body" frames land in the same flow. A
            // frame with no Flow attribute belongs to "body", but an empty Flow attribute still
            // counts as present.
            FlowName = element.HasAttribute("Flow") ? element.GetAttribute("Flow").ToLowerInvariant() : "body";
            Name = element.HasAttribute("Name") ? element.GetAttribute("Name") : FlowName;
        }

        public string FlowName { get; }

        /// <summary>The frame in px, relative to the page's top left corner.</summary>
        public Rectangle GetViewRectangle()
        {
            return ReadRectangle();
        }
    }

    public partial class XmlPageFlow
    {
        public XmlPageFlow(PageXmlPageObject page)
        {
            Page = page;
        }

        public PageXmlPageObject Page { get; }
        public List<FrameXmlPageObject> Frames { get; } = new List<FrameXmlPageObject>();

        /// <summary>An XHTML document (no default namespace, like topics) whose body holds the content of the flow's frames, in order.</summary>
        public XmlDocument CreateHtmlDocument()
        {
            XmlDocument doc = new XmlDocument();
            // The markup has no whitespace between elements, so the document element's last child
            // is the body element that the next line picks.
            doc.LoadXml("<html xmlns:TorbeTra=\"" + CatapultProjectKit.CatapultConsts.kTorbeTraNamespace + "\"><head/><body/></html>");
            XmlNode body = doc.DocumentElement.LastChild;
            foreach (FrameXmlPageObject frame in Frames)
            {
                foreach (XmlNode child in frame.Element.ChildNodes)
                {
                    // Deep ImportNode makes copies owned by the new document, so the page layout's
                    // XML is left unchanged; every child node of a frame, text included, is
                    // carried over.
                    body.AppendChild(doc.ImportNode(child, true));
                }
            }
            return doc;
        }
    }

    /// <summary>Named printer page sizes (lower-case names) as CSS lengths.</summary>
    public partial class PrinterPageSizes
    {
        public PrinterPageSizes()
        {
            // Entries are triples of name, width and height. The dictionaries use the default
            // case-sensitive comparer, so lookups need the lower-case names.
            string[] sizes =
            {
                "letter", "8.5in", "11in", "legal", "8.5in", "14in", "tabloid", "11in", "17in",
                "executive", "7.25in", "10.5in", "a3", "297mm", "420mm", "a4", "210mm", "297mm",
                "a5", "148mm", "210mm", "b5", "176mm", "250mm"
            };
            // Steps by three so that sizes[i] is the name and the next two entries are its width
            // and height.
            for (int i = 0; i < sizes.Length; i += 3)
            {
                Widths[sizes[i]] = sizes[i + 1];
                Heights[sizes[i]] = sizes[i + 2];
            }
        }

        public Dictionary<string, string> Widths { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> Heights { get; } = new Dictionary<string, string>();
    }
}
