/*
 * Turns an XmlDocument into a BoxLayout. It works out the document's source URL, builds a computed
 * stylesheet, optionally hooks project variables into the layout and runs the layout. Settings are
 * set through properties before Layout is called. UpdateDocument then applies conditions to the
 * laid-out XML and can lay it out again. The compiler owns its BoxLayout: it disposes the previous
 * one when Layout runs again and the last one on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.CssKit.CssDom;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerKit
{
    /// <summary>Lays out a topic document into a box tree with its stylesheets.</summary>
    public partial class BoxDocumentCompiler : IDisposable
    {
        public BoxDocumentCompiler(CatapultProject project)
        {
            Project = project;
        }

        public CatapultProject Project { get; }
        public bool TableStylesToRTL { get; set; }
        public LayoutSettings LayoutSettings { get; } = new LayoutSettings();
        public DocumentFormatter DocumentFormatter { get; set; }
        public IUrl StylesheetOverride { get; set; }
        public string DefaultLanguage { get; set; }
        public ILanguageSkinProvider LanguageSkinProvider { get; set; }
        public StylesheetsCache StylesheetsCache { get; set; }
        public SnippetCache SnippetCache { get; set; }
        public bool ProcessVariables { get; set; } = true;
        public IConditionTagProvider ConditionTagProvider { get; set; }

        /// <summary>The URL the document's links are resolved against; the document's BaseURI when not set.</summary>
        public IUrl SourceUrl { get; set; }
        public BoxLayout BoxLayout { get; private set; }
        public BoxDocument BoxDocument => BoxLayout?.BoxDocument;

        public void Layout(XmlDocument doc)
        {
            // SourceUrl comes first; otherwise the document's BaseURI is used. A document loaded
            // from a string has an empty BaseURI and so no source, which means its linked
            // stylesheets cannot be resolved.
            IUrl source = SourceUrl ?? (string.IsNullOrEmpty(doc.BaseURI) ? null : new Url(doc.BaseURI, UrlParseOptions.Basic, UriKind.RelativeOrAbsolute));
            var boxDocument = new BoxDocument(doc, source);
            // Laying out again replaces the layout, so the old one is disposed first.
            BoxLayout?.Dispose();
            BoxLayout = new BoxLayout(boxDocument, CreateStylesheet(doc, source), Project?.BaseUrl, LayoutSettings);
            // Variables are looked up only when there is a project, since LookupVariable reads it.
            // An unknown variable gives null.
            if (ProcessVariables && Project != null)
                BoxLayout.VariableResolver = LookupVariable;
            BoxLayout.Layout();
        }

        /// <summary>Drops what the conditions exclude and, when asked, lays the document out again.</summary>
        public void UpdateDocument(ConditionApplyer applyer, bool relayout)
        {
            // Conditions edit the same XmlDocument the boxes were built from, so the boxes are
            // stale until Layout runs again; with relayout false that is left to the caller.
            // Layout must have run first, or BoxDocument is null.
            applyer?.ApplyConditions(BoxDocument.XmlDocument.DocumentElement);
            if (relayout)
                BoxLayout.Layout();
        }

        public void Dispose()
        {
            BoxLayout?.Dispose();
        }

        string LookupVariable(string name)
        {
            return Project.LookupVariable(name)?.FormattedValue;
        }

        /// <summary>The override stylesheet, or else the document's linked and inline stylesheets.</summary>
        CssComputedStylesheet CreateStylesheet(XmlDocument doc, IUrl source)
        {
            var sheets = new List<CssStylesheet>();
            // A root attribute onlyLocalStylesheets="true" in the TorbeTra namespace turns the
            // override off. The document's own link and style elements are then used even when an
            // override is set.
            bool onlyLocal = doc.DocumentElement.GetAttribute("onlyLocalStylesheets", CatapultConsts.kTorbeTraNamespace) == "true";
            if (StylesheetOverride != null && !onlyLocal)
            {
                sheets.Add(CssStylesheet.Load(StylesheetOverride));
                return new CssComputedStylesheet(sheets);
            }
            // Elements are visited in document order, so later sheets follow earlier ones in the
            // list. Links are resolved against the source's folder and skipped when the source is
            // unknown or the file does not exist. Style text is parsed with the source as its
            // base.
            foreach (XmlElement e in doc.GetElementsByTagName("*"))
            {
                if (e.LocalName == "link" && e.GetAttribute("rel").ToLowerInvariant() == "stylesheet" && source != null)
                {
                    var url = new Url(e.GetAttribute("href")).ToAbsolute(source.ToFolder());
                    if (url.DoesFileExist())
                        sheets.Add(CssStylesheet.Load(url));
                }
                else if (e.LocalName == "style")
                {
                    sheets.Add(new CssStylesheet(e.InnerText, source));
                }
            }
            return new CssComputedStylesheet(sheets);
        }
    }
}
