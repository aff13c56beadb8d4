/*
 * Reports whether any installed input language is written right to left. Any exception raised
 * while the languages are enumerated is swallowed, and the result is then false.
 */
using System.Windows.Forms;

namespace TELTATRO.CatapultCompilerMsWordKit
{
  public static class RtlHelper
  {
    public static bool IsRTLLanguageInstalled()
    {
      try
      {
        foreach (InputLanguage language in InputLanguage.InstalledInputLanguages)
        {
          if (language.Culture.TextInfo.IsRightToLeft)
          {
            return true;
          }
        }
      }
      catch
      {
      }
      return false;
    }
  }
}
