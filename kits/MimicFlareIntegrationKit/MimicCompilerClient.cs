using TELTATRO.CoreKit;

namespace TELTATRO.MimicFlareIntegrationKit
{
    public static partial class MimicCompilerClient
    {
        /// <summary>True for a link to movie content (a .movie file).</summary>
        public static bool HandlesLink(Url url)
        {
            return url.HasExtensionIn("movie");
        }
    }
}
