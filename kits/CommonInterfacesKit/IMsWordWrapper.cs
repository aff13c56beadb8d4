/*
 * Declares control of an external word processor: minimum version and PDF or XPS add-in checks,
 * opening a current document, saving it under a new file and format, and quitting with or without
 * saving.
 */
using TELTATRO.CoreKit;
using TELTATRO.MsWordKit;

namespace TELTATRO.CommonInterfacesKit
{
    /// <summary>Drives the Word program: checks, open, save as, quit.</summary>
    public partial interface IMsWordWrapper
    {
        bool IsMinimumWordMLVersionInstalled(string minVersion);
        bool IsMinimumDocxVersionInstalled(string minVersion);
        bool IsPdfAddInInstalled();
        bool IsXpsAddInInstalled();
        void OpenCurrentDocument(IUrl file);
        void SaveCurrentDocumentAs(IUrl file, MsWordFileFormat format);
        void Quit(bool saveChanges);
    }
}
