/*
 * Opens a URL or path through the operating system shell, which hands it to the default handler.
 */
using System.Diagnostics;

namespace Oblatix.ManicTime.ServerWizard.Helpers
{
    public static class UrlHelper
    {
        public static void OpenUrlInBrowser(string url)
        {
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true,
                Verb = "open"
            });
        }
    }
}
