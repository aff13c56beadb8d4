using System;
using System.Collections.Generic;
using System.Globalization;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultCompilerKit
{
    /// <summary>The abort state of one build.</summary>
    public partial class ExecContext
    {
        public bool Aborted { get; set; }

        public void ThrowOnAborted()
        {
            if (Aborted)
                throw new OperationCanceledException();
        }
    }

    /// <summary>Stylesheets shared by the layouts of one build.</summary>
    public partial class StylesheetsCache
    {
        public ExecContext ExecContext { get; set; }
    }

    /// <summary>Snippets shared by the layouts of one build.</summary>
    public partial class SnippetCache
    {
    }

    /// <summary>Gives the text of a language skin.</summary>
    public partial interface ILanguageSkinProvider
    {
    }

    /// <summary>A meta tag of the target.</summary>
    public partial class TargetMetaTag
    {
        public string Name { get; set; }
        public string Content { get; set; }
        public string EvaluatedContent { get; set; }
    }

    public enum ProxyReturnType
    {
        EnableAll = 1
    }

    /// <summary>Compares first letters for index and glossary headings.</summary>
    public partial class Collator
    {
        readonly CompareInfo mCompare;

        public Collator(CultureInfo culture)
        {
            mCompare = culture.CompareInfo;
        }

        public bool SameCollatedCharForLanguage(char a, char b)
        {
            return mCompare.Compare(a.ToString(), b.ToString(), CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) == 0;
        }
    }

    /// <summary>The files of a build by URL; an unknown URL gets a new entry.</summary>
    public partial class TargetFileList : Dictionary<IUrl, CatapultFile>
    {
        public new CatapultFile this[IUrl url]
        {
            get
            {
                CatapultFile file;
                if (!TryGetValue(url, out file))
                {
                    file = new CatapultFile { SourceUrl = url };
                    base[url] = file;
                }
                return file;
            }
            set { base[url] = value; }
        }
    }
}
