namespace TELTATRO.CoreKit
{
    /// <summary>One message of the build log: an error id, the subsystem, the text and the file.</summary>
    public partial class LogEntry
    {
        public LogEntry()
        {
        }

        public LogEntry(string subsystem, string message, int errorID)
        {
            Subsystem = subsystem;
            Message = message;
            ErrorID = errorID;
        }

        public int ErrorID { get; set; }

        public string Subsystem { get; set; }

        public string Message { get; set; }

        public string LongMessage { get; set; }

        public string File { get; set; }
    }
}

namespace TELTATRO.CoreKit.Logging
{
    public enum LogSeverity
    {
    }
}
