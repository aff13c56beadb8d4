/*
 * Holds the shared state of one target's build: the project and target it serves, an abort
 * context, a list of log lines, and an output folder and a scratch folder. The constructor creates
 * both folders on disk, so files can be written as soon as the object exists. Derived compilers
 * add lines through LogLine and LogWarning, call ThrowOnAborted between steps, and expand
 * [%=Set.Name%] placeholders from the project's variables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TELTATRO.CatapultProjectKit;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultCompilerKit
{
    /// <summary>A build of one target of a project: log, progress, abort, folders and variables.</summary>
    public abstract partial class TargetCompiler
    {
        protected string mSubsystemUIString = "Word Compiler";

        protected TargetCompiler(CatapultProject project, CatapultTarget target)
        {
            Project = project;
            Target = target;
            // The output folder is the project folder, then Output, then the target name, with a
            // trailing separator so the Url reads as a folder; for example a project in C:\Docs\
            // with target Print gives C:\Docs\Output\Print\, and a null name gives
            // ...\Output\Target\.
            OutputFolder = new Url(Path.Combine(Project.BaseUrl.ToFileSystemPath(), "Output", Target.Name ?? "Target") + Path.DirectorySeparatorChar);
            // A new GUID in "N" format (32 hex digits, no hyphens) under the system temp path
            // gives each compiler its own scratch folder.
            TempFolder = new Url(Path.Combine(Path.GetTempPath(), "CatapultBuild", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar);
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(OutputFolder.ToFileSystemPath());
            Directory.CreateDirectory(TempFolder.ToFileSystemPath());
        }

        public CatapultProject Project { get; }

        public CatapultTarget Target { get; }

        public ExecContext ExecContext { get; } = new ExecContext();

        /// <summary>The log lines of the build, warnings included.</summary>
        public List<string> Log { get; } = new List<string>();

        public IUrl OutputFolder { get; }

        public IUrl OutputContentFolder => OutputFolder;

        public IUrl TempFolder { get; }

        public IUrl OutputFile { get; protected set; }

        protected void LogLine(string text)
        {
            Log.Add(text);
        }

        protected void LogLine(string format, params object[] args)
        {
            Log.Add(String.Format(format, args));
        }

        protected void LogWarning(LogEntry entry)
        {
            // Message wins over LongMessage, and the file suffix appears only when File is set;
            // ErrorID 12, Message "Missing image" and File "a.htm" give "Warning 12: Missing image
            // (a.htm)".
            Log.Add(String.Format("Warning {0}: {1}{2}", entry.ErrorID, entry.Message ?? entry.LongMessage,
                String.IsNullOrEmpty(entry.File) ? "" : " (" + entry.File + ")"));
        }

        protected void IncProgress(int n)
        {
        }

        protected void IncProgress2(int n)
        {
        }

        protected void SetProgress2(int value, int max)
        {
        }

        protected void ThrowOnAborted()
        {
            ExecContext.ThrowOnAborted();
        }

        protected VariableDefinition LookupVariable(string longName)
        {
            return Project.LookupVariable(longName);
        }

        /// <summary>Replaces each [%=Set.Name%] of text by the variable's value.</summary>
        protected string ProcessVariableText(string text, CatapultTarget target, IUrl sourceUrl = null, object context = null)
        {
            if (String.IsNullOrEmpty(text)) return text;
            // The name is captured lazily without % or ] and with surrounding spaces trimmed, so
            // "[%= General.Title %]" looks up "General.Title"; an unknown name leaves the whole
            // placeholder in the text.
            return Regex.Replace(text, @"\[%=\s*([^%\]]+?)\s*%\]", m => LookupVariable(m.Groups[1].Value)?.FormattedValue ?? m.Value);
        }
    }
}
