/*
 * Pairs a display title with an X509 certificate so it can be offered as a named choice.
 */
using System.Security.Cryptography.X509Certificates;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.HttpsSetup
{
    public class CertificateOption
    {
        public string Title { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
