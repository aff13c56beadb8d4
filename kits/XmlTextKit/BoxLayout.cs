using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;

namespace TELTATRO.XmlTextKit
{
    /// <summary>The settings of a layout. No text is measured: PageWidth (px) is the width of the root box, by default
    /// the 8.5in page less 1.25in side margins (8640 twips), the text width the Word compiler assumes for a page with no layout.</summary>
    public partial class LayoutSettings
    {
        public bool DoQuickCompilerLayout { get; set; }
        public bool UseFixedDpiFonts { get; set; }
        public string Medium { get; set; } = "print";
        public float PageWidth { get; set; } = 576f;
    }

    /// <summary>The source of a layout: its XML document and URL.</summary>
    public partial class BoxDocument
    {
        public enum Mode
        {
        }

        public BoxDocument(XmlDocument document, IUrl sourceUrl)
        {
            XmlDocument = document;
            SourceUrl = sourceUrl;
        }

        public XmlDocument XmlDocument { get; }
        public IUrl SourceUrl { get; }
    }

    /// <summary>Tag names that generated content is styled with.</summary>
    public partial class EditorBehavior
    {
        public string relationshipsHeadingTag = "p";
        public string relationshipsItemTag = "p";
    }

    /// <summary>Fetches images that a layout refers to.</summary>
    public partial class SharedResourcesManager
    {
        public Image GetImage(Url url)
        {
            try
            {
                using (var client = new WebClient())
                using (var stream = new System.IO.MemoryStream(client.DownloadData(url.ToString())))
                {
                    return new Bitmap(Image.FromStream(stream));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
