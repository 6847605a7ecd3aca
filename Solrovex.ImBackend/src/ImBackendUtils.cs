/*
 * Fills the alternative peer address resource template with the long and short host labels, both
 * checked by ValidationUtils.TextHasContent, and the local full host name.
 */
using Solrovex.ApplicationBackend;
using Solrovex.Kernel;
using Solrovex.Networking;

namespace Solrovex.ImBackend
{
    public static class ImBackendUtils
    {
        public static string GetAlternativePeerAddressInfo(string? longHostLabel, string? shortHostLabel)
        {
            ValidationUtils.TextHasContent(longHostLabel, nameof(longHostLabel));
            ValidationUtils.TextHasContent(shortHostLabel, nameof(shortHostLabel));
            return string.Format(Properties.Resources.AlternativePeerAddressClipTemplate, longHostLabel, shortHostLabel, NetworkingUtils.GetLocalFullHostName());
        }
    }
}
