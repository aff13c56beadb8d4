/*
 * Looks up localized strings by numeric ID. Each overload passes this type to StringManager
 * together with the caller's string; one overload also takes a language list, and GetSL calls
 * StringManager.GetSL.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultCompilerMsWordKit
{
  internal abstract class StringResources : StringManager
  {
    public static string Get(int id, string s)
    {
      return StringManager.Get(typeof(StringResources), id, s);
    }

    public static string Get(StringList langs, int id, string s)
    {
      return StringManager.Get(langs, typeof(StringResources), id, s);
    }

    public static string GetSL(int id, string s)
    {
      return StringManager.GetSL(typeof(StringResources), id, s);
    }

    protected StringResources()
    {
    }
  }
}
