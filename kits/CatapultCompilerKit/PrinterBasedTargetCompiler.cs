/*
 * Drives the build of a printed target. Compile applies conditions to the primary TOC and walks
 * its entries depth-first, loading and laying out each linked topic. It then calls the overridable
 * final steps that write the TOC, concepts and output file. Per-topic state lives in a stack of
 * current source files and in ChangeData, both restored after each topic so nested processing
 * leaves the outer topic's state as it was. Proxy boxes found in primary topics are recorded by
 * topic URL in maps that later steps can read. The temporary folder is deleted when Compile ends,
 * whether it returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using TELTATRO.AvalonEditKit.Highlighting;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;
using TELTATRO.CssKit;
using TELTATRO.XmlConditionsKit;
using TELTATRO.XmlFormatKit;
using TELTATRO.XmlKit;
using TELTATRO.XmlTextKit;

namespace TELTATRO.CatapultCompilerKit
{
    /// <summary>The compile loop of a printed target: walks the TOC, lays out each topic and hands it to the target.</summary>
    public abstract partial class PrinterBasedTargetCompiler : TargetCompiler, ILanguageSkinProvider
    {
        /// <summary>
        /// The top is the file being processed. CurrentTopicSourceFile searches from the top for
        /// the nearest topic, so a non-topic file pushed above it does not hide it.
        /// </summary>
        protected Stack<CatapultFile> mCurrentSourceFileStack = new Stack<CatapultFile>();
        protected TargetFileList mFiles = new TargetFileList();
        protected bool mTableStylesToRTL;
        protected Collator _collator;
        CatapultTocFile mTocFile;
        /// <summary>
        /// Counts primary topics. It names each topic's temporary copy and keys ProjectChangeData,
        /// so it goes up only for primary processing.
        /// </summary>
        int mTopicId;

        protected PrinterBasedTargetCompiler(CatapultProject project, CatapultTarget target) : base(project, target)
        {
            _collator = new Collator(LocalMachineCulture);
        }

        protected virtual McHighlightingProcessor.HighlightingType HighlightingType => default(McHighlightingProcessor.HighlightingType);

        protected CatapultFile CurrentSourceFile => mCurrentSourceFileStack.Count > 0 ? mCurrentSourceFileStack.Peek() : null;

        protected CatapultTopicFile CurrentTopicSourceFile => mCurrentSourceFileStack.OfType<CatapultTopicFile>().FirstOrDefault();

        protected int CurrentTopicID => mTopicId;

        protected IBox ProxyBoxOfPrimaryProcessingDocument { get; set; }

        protected Dictionary<string, IUrl> TopicsWithMiniTocProxies { get; } = new Dictionary<string, IUrl>();
        protected Dictionary<string, IUrl> TopicsWithRelationshipsProxies { get; } = new Dictionary<string, IUrl>();
        protected Dictionary<string, IUrl> TopicsWithConceptsProxies { get; } = new Dictionary<string, IUrl>();
        protected Dictionary<string, IUrl> TopicsWithListOfProxies { get; } = new Dictionary<string, IUrl>();
        protected Dictionary<string, string> ListOfStyleMap { get; } = new Dictionary<string, string>();
        protected Dictionary<IUrl, IUrl> ProcessedTopicCopies { get; } = new Dictionary<IUrl, IUrl>();
        protected Dictionary<string, Dictionary<string, XmlNode>> ProjectChangeData { get; } = new Dictionary<string, Dictionary<string, XmlNode>>();
        protected Dictionary<string, XmlNode> ChangeData { get; set; }
        protected Dictionary<string, string> ParagraphMap { get; } = new Dictionary<string, string>();

        protected DocumentFormatter DocumentFormatter { get; } = new DocumentFormatter();
        protected StylesheetsCache StylesheetsCache { get; } = new StylesheetsCache();
        protected SnippetCache SnippetCache { get; } = new SnippetCache();
        /// <summary>
        /// Created on first use from the target's ConditionTagExpression, then reused for the TOC,
        /// every topic and each cross-referenced document.
        /// </summary>
        protected ConditionApplyer ConditionApplyer => mConditionApplyer ?? (mConditionApplyer = new ConditionApplyer(Target.LookupAttribute("ConditionTagExpression")));
        ConditionApplyer mConditionApplyer;

        protected string Medium => "print";
        protected bool IsCloudBuild => false;
        protected bool InPreviewMode => false;
        protected CultureInfo LocalMachineCulture => CultureInfo.CurrentCulture;
        /// <summary>
        /// Decided by the first subtag of the computed language: ar-EG gives ar and is right to
        /// left, while en-US is not.
        /// </summary>
        protected bool IsRTL => RtlLanguages.Contains(GetComputedLanguage().Split('-')[0].ToLowerInvariant());
        static readonly string[] RtlLanguages = { "ar", "he", "fa", "ur", "yi" };

        protected bool GeneratePdf => PrintedOutputFlag("GeneratePDF");
        protected bool GenerateXps => PrintedOutputFlag("GenerateXPS");
        protected string ExpandingTextConversion => Target.LookupAttribute("ExpandingTextConversion");

        CatapultGlossaryFile mMergedGlossary;
        /// <summary>
        /// Merged once on first use and kept for the rest of the build.
        /// </summary>
        protected CatapultGlossaryFile MergedGlossaryFile => mMergedGlossary ?? (mMergedGlossary = Project.GetMergedGlossary(Target));

        bool PrintedOutputFlag(string name)
        {
            // A boolean attribute of the target's PrintedOutput child, false when it is missing.
            return XmlNodeWrapper.GetAttributeBool(XmlNodeWrapper.LookupChild(Target.XmlRoot, "PrintedOutput"), name, false);
        }

        #region The compile loop

        /// <summary>Builds the target and gives the output file.</summary>
        public IUrl Compile()
        {
            LogLine("Building target \"{0}\" of {1}", Target.Name, Project.SourceUrl.ToFileSystemPath());
            try
            {
                StartupChecks();
                mTocFile = Project.GetPrimaryToc(Target);
                // With no primary TOC no topic is processed, but the final steps still run.
                if (mTocFile != null)
                {
                    // Conditions are applied to the TOC first, so excluded entries and their
                    // subtrees are never visited.
                    ConditionApplyer.ApplyConditions(mTocFile.Document);
                    CompileTocEntries(mTocFile.Document.DocumentElement);
                }
                // This final call with a null entry marks that the last entry has been handled.
                ProcessTocEntry(null, null);
                GenerateFinalOutputToc(mTocFile);
                GenerateFinalOutputConcepts();
                // A null result keeps the OutputFile that was already set.
                OutputFile = GenerateFinalTarget() ?? OutputFile;
                return OutputFile;
            }
            finally
            {
                // In finally, so the temporary folder and the processed topic copies in it are
                // removed on abort and on errors as well.
                Directory.Delete(TempFolder.ToFileSystemPath(), true);
            }
        }

        void CompileTocEntries(XmlNode parent)
        {
            // Children are copied to a list first so the TOC can change during processing. Each
            // entry is handled in document order after an abort check: the entry, then its topic,
            // then its children.
            foreach (XmlNode entry in parent.ChildNodes.Cast<XmlNode>().ToList())
            {
                if (entry.NodeType != XmlNodeType.Element || entry.Name != "TocEntry") continue;
                ThrowOnAborted();
                CatapultTopicFile topic = LoadTocTopic(entry);
                ProcessTocEntry(entry, topic);
                if (topic != null)
                {
                    LogLine("Processing {0}", topic.SourceUrl.ToFileSystemPath());
                    ProcessTopic(topic);
                }
                // Progress goes up once per entry, with or without a topic.
                IncProgress(1);
                CompileTocEntries(entry);
            }
        }

        CatapultTopicFile LoadTocTopic(XmlNode entry)
        {
            string link = XmlNodeWrapper.GetAttributeString(entry, "Link", null);
            IUrl url = String.IsNullOrEmpty(link) ? null : Project.ResolveUrl(link).ToPathOnly();
            // Empty links and links to files that are not topics give null without any message.
            if (url == null || !url.HasExtensionIn(CatapultTopicFile.ExtensionList)) return null;
            if (!url.DoesFileExist())
            {
                // A missing topic file is logged as a warning, and the build goes on without it.
                LogWarning(new LogEntry { ErrorID = 40017, Subsystem = mSubsystemUIString, File = url.ToFileSystemPath(),
                    Message = "Unresolved link to file in the TOC: " + link });
                return null;
            }
            if (!IncludeInBuild(url))
            {
                LogLine("Excluded from output: {0}", url.ToFileSystemPath());
                return null;
            }
            CatapultTopicFile topic = new CatapultTopicFile(Project, url);
            // Replaces any placeholder entry the IncludeInBuild lookup just added, so later
            // lookups find this loaded topic.
            mFiles[url] = topic;
            return topic;
        }

        /// <summary>Called for each TOC entry in order, before its topic (null when it has none) is processed, and once with null after the last.</summary>
        protected virtual void ProcessTocEntry(XmlNode tocEntry, CatapultTopicFile topic)
        {
        }

        protected int ProcessTopic(CatapultTopicFile file)
        {
            // A topic is primary when no proxy box is processing another document. Only a primary
            // topic gets a new ID, an entry in ProjectChangeData and a saved temporary copy; a
            // nested topic keeps the outer topic's ID.
            bool primary = ProxyBoxOfPrimaryProcessingDocument == null;
            mCurrentSourceFileStack.Push(file);
            // ChangeData is saved here and restored, with the stack popped, in finally, so a
            // nested or failing topic leaves the outer topic's state unchanged.
            Dictionary<string, XmlNode> changeDataSave = ChangeData;
            try
            {
                if (primary) mTopicId++;
                XmlDocument doc = file.Document;
                ChangeData = GetChangeData(file);
                if (primary) ProjectChangeData[CurrentTopicID.ToString()] = ChangeData;
                int count;
                using (BoxDocumentCompiler comp = CreateBoxDocumentCompiler(doc))
                {
                    // The compiler is disposed right after UpdateSourceFile. Only the XmlDocument,
                    // changed by conditions and by the update, is kept.
                    count = UpdateSourceFile(comp);
                }
                if (primary)
                {
                    // The copy's name is the topic's file name, "_" and the topic ID, so topics
                    // that share a file name get separate copies. ProcessedTopicCopies maps the
                    // source path to the copy.
                    IUrl copy = TempFolder.AddFile(file.SourceUrl.GetFileName() + "_" + mTopicId, file.SourceUrl.Extension);
                    doc.Save(copy.ToFileSystemPath());
                    ProcessedTopicCopies[file.SourceUrl.ToPathOnly()] = copy;
                }
                return count;
            }
            finally
            {
                ChangeData = changeDataSave;
                mCurrentSourceFileStack.Pop();
            }
        }

        protected BoxDocumentCompiler CreateBoxDocumentCompiler(XmlDocument doc)
        {
            BoxDocumentCompiler compiler = new BoxDocumentCompiler(Project);
            string basePath = doc.BaseURI.Length > 0 ? new Uri(doc.BaseURI).LocalPath : null;
            // When the document was loaded from one of the temporary copies, the original topic
            // URL becomes the source, so relative links resolve against the topic's own location.
            // Otherwise the current source file's URL is used.
            IUrl copyOf = ProcessedTopicCopies.FirstOrDefault(kv => kv.Value.ToFileSystemPath() == basePath).Key;
            compiler.SourceUrl = copyOf ?? CurrentSourceFile?.SourceUrl;
            compiler.TableStylesToRTL = mTableStylesToRTL;
            compiler.LayoutSettings.DoQuickCompilerLayout = false;
            compiler.LayoutSettings.UseFixedDpiFonts = true;
            compiler.LayoutSettings.Medium = Medium;
            compiler.DocumentFormatter = DocumentFormatter;
            compiler.StylesheetOverride = Project.GetMasterStylesheetUrl(Target);
            compiler.DefaultLanguage = GetComputedLanguage();
            compiler.LanguageSkinProvider = this;
            // The shared cache is given the current ExecContext before it is handed to the
            // compiler.
            StylesheetsCache.ExecContext = ExecContext;
            compiler.StylesheetsCache = StylesheetsCache;
            compiler.SnippetCache = SnippetCache;
            compiler.ProcessVariables = true;
            compiler.ConditionTagProvider = Project;
            // The first layout happens before conditions are applied. UpdateDocument then lays out
            // again, so the returned compiler's boxes reflect the conditioned document.
            compiler.Layout(doc);
            compiler.UpdateDocument(ConditionApplyer, true);
            return compiler;
        }

        protected virtual void StartupChecks()
        {
        }

        protected virtual Dictionary<string, XmlNode> GetChangeData(CatapultTopicFile file)
        {
            Dictionary<string, XmlNode> data = new Dictionary<string, XmlNode>();
            // Collects TorbeTra elements whose name ends in Change and that have a TorbeTra:id,
            // keyed by that id. A repeated id keeps the last element in document order.
            foreach (XmlElement e in file.Document.GetElementsByTagName("*"))
            {
                string id = e.GetAttribute("TorbeTra:id");
                if (e.Name.StartsWith("TorbeTra:") && e.Name.EndsWith("Change") && id.Length > 0)
                    data[id] = e;
            }
            return data;
        }

        /// <summary>Registers the topic's proxies that are filled in after all topics.</summary>
        protected virtual int UpdateSourceFile(BoxDocumentCompiler comp)
        {
            // Nested processing records nothing, so proxies are recorded only for primary topics.
            if (ProxyBoxOfPrimaryProcessingDocument != null) return 0;
            IUrl url = CurrentSourceFile.SourceUrl;
            int count = 0;
            foreach (IBox box in comp.BoxLayout.ProxyBoxes)
            {
                var style = box.GetStyle();
                Dictionary<string, IUrl> map = null;
                // The mc-proxy value chooses the map; other or missing values are skipped and not
                // counted.
                switch (style.LookupString("mc-proxy", null))
                {
                    case "mini-toc": map = TopicsWithMiniTocProxies; break;
                    case "relationships": map = TopicsWithRelationshipsProxies; break;
                    case "concepts": map = TopicsWithConceptsProxies; break;
                    case "list-of":
                        map = TopicsWithListOfProxies;
                        string tag = style.LookupString("mc-list-of-tag", null), cls = style.LookupString("mc-list-of-class", null);
                        // A list-of proxy also records its tag and class: tag p with class Figure
                        // maps key p.Figure to p_Figure, and a tag without a class maps to itself.
                        // With no tag nothing is recorded.
                        if (tag != null)
                            ListOfStyleMap[String.IsNullOrEmpty(cls) ? tag : tag + "." + cls] = String.IsNullOrEmpty(cls) ? tag : tag + "_" + cls;
                        break;
                }
                if (map == null) continue;
                // Keyed by the topic URL's string, so several proxies of one kind in one topic
                // each add to count but record the topic once.
                map[url.ToString()] = url;
                count++;
            }
            return count;
        }

        protected virtual void GenerateFinalOutputToc(CatapultTocFile file)
        {
        }

        protected virtual void GenerateFinalOutputConcepts()
        {
        }

        protected virtual IUrl GenerateFinalTarget()
        {
            return OutputFile;
        }

        /// <summary>
        /// Overridable proxy handlers; here each handles nothing and returns 0.
        /// </summary>
        protected virtual int ProcessTocProxy(IBox box) => 0;

        protected virtual int ProcessIndexProxy(IBox box) => 0;

        protected virtual int ProcessGlossaryProxy(IBox box) => 0;

        protected virtual int ProcessFaqProxy(IBox box) => 0;

        #endregion
    }
}
