/*
 * Declares an empty public class that has only a parameterless constructor.
 */
namespace TELTATRO.CatapultCompilerMsWordKit
{
  public class Resources
  {
    public Resources()
    {
    }
  }
}
