using System;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultCompilerKit
{
    /// <summary>An error that ends a build, with the id of its log entry.</summary>
    public partial class TargetCompilerException : Exception
    {
        public TargetCompilerException(string message, int errorID) : base(message)
        {
            ErrorID = errorID;
        }

        public TargetCompilerException(LogEntry entry) : base(entry.LongMessage ?? entry.Message)
        {
            ErrorID = entry.ErrorID;
        }

        public int ErrorID { get; }
    }
}
