using TELTATRO.CoreKit;

namespace TELTATRO.EchoFlareIntegrationKit
{
    public static partial class EchoCompilerClient
    {
        /// <summary>True for a link to audio content (a .echoaudio file).</summary>
        public static bool HandlesLink(Url url)
        {
            return url.HasExtensionIn("echoaudio");
        }
    }
}
