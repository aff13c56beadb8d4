/*
 * Exception for this compiler target; every constructor passes its arguments to the base class's
 * constructors.
 */
namespace TELTATRO.CatapultCompilerMsWordKit;

public class MsWordCompilerException : TELTATRO.CatapultCompilerKit.TargetCompilerException
{
    public MsWordCompilerException(TELTATRO.CoreKit.LogEntry e)
        : base(e)
    {
    }

    public MsWordCompilerException(string msg, int errorID)
        : base(msg, errorID)
    {
    }
    /// <summary>
    /// Builds a log entry from the subsystem, message and error ID, as the first constructor would
    /// receive it.
    /// </summary>
    public MsWordCompilerException(string subsystem, string msg, int errorID)
        : base(new TELTATRO.CoreKit.LogEntry(subsystem, msg, errorID))
    {
    }
}
