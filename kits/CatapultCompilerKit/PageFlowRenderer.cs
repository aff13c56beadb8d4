using System;
using TELTATRO.CoreKit;
using TELTATRO.XmlPageKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerKit
{
    /// <summary>Lays out the content of a page layout's flow (a header or footer) like a topic.</summary>
    public partial class PageFlowRenderer : IDisposable
    {
        readonly XmlPageFlow mFlow;
        readonly BoxDocumentCompiler mCompiler;

        public PageFlowRenderer(XmlPageFlow flow, PrinterBasedTargetCompiler compiler, IUrl masterStylesheet, IUrl brandingStylesheet, object skin, StylesheetsCache stylesheetsCache, object snippetCache, BoxDocument.Mode mode, object context)
        {
            mFlow = flow;
            mCompiler = new BoxDocumentCompiler(compiler.Project);
            mCompiler.StylesheetOverride = masterStylesheet ?? brandingStylesheet;
            mCompiler.StylesheetsCache = stylesheetsCache;
            mCompiler.SourceUrl = flow.Page.Document.SourceUrl;
            mCompiler.ProcessVariables = false;
            if (flow.Frames.Count > 0)
                mCompiler.LayoutSettings.PageWidth = flow.Frames[0].GetViewRectangle().Width;
        }

        public LayoutSettings LayoutSettings => mCompiler.LayoutSettings;
        public BoxLayout BoxLayout => mCompiler.BoxLayout;

        /// <summary>Lays out the flow; after the first time it lays out the same document again.</summary>
        public void Layout()
        {
            if (mCompiler.BoxLayout == null)
                mCompiler.Layout(mFlow.CreateHtmlDocument());
            else
                mCompiler.BoxLayout.Layout();
        }

        public void Dispose()
        {
            mCompiler.Dispose();
        }
    }
}
