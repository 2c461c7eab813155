/*
 * Lets the user choose plain HTTP, or HTTPS with a certificate from the local machine's personal
 * store. It then writes the protocol and the certificate thumbprint into the server configuration
 * and saves it. The certificate list is filled on the first attach only, so a later attach keeps
 * the list and any selection. After a successful save, the protocol and the configured port are
 * stored on CommonSetupHelper, where the final page reads them to build the server address.
 */
using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.HttpsSetup
{
    /// <summary>
    /// Chooses HTTP, or HTTPS with a certificate from the machine's personal store. Where the
    /// store can't be opened, HTTP alone is offered.
    /// </summary>
    public class HttpsSetupViewModel : WizardPage
    {
        private bool _useHttps;
        private CertificateOption _selectedCertificate;

        public ObservableCollection<CertificateOption> Certificates { get; } = new ObservableCollection<CertificateOption>();

        public bool UseHttps
        {
            get { return _useHttps; }
            set
            {
                if (_useHttps == value) return;

                _useHttps = value;
                OnPropertyChanged(nameof(UseHttps));
            }
        }

        public CertificateOption SelectedCertificate
        {
            get { return _selectedCertificate; }
            set
            {
                if (_selectedCertificate == value) return;

                _selectedCertificate = value;
                OnPropertyChanged(nameof(SelectedCertificate));
            }
        }

        public HttpsSetupViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            Action = MoveNext;
            Title = "HTTPS Setup";
            SelectedNextPage = ServerWizardPages.GetPage(Pages.FinalPage);
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // Without this return, going back and then forward again would add every certificate
            // to the list a second time.
            if (isReattached) return;

            try
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    // OpenExistingOnly makes opening a missing store throw instead of creating it,
                    // and the catch below then leaves only HTTP to choose.
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    foreach (var certificate in store.Certificates)
                    {
                        // The title is the certificate's simple name followed by its expiry date
                        // in short date format.
                        Certificates.Add(new CertificateOption
                        {
                            Title = $"{certificate.GetNameInfo(X509NameType.SimpleName, false)} (expires {certificate.NotAfter:d})",
                            Certificate = certificate
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // The failure is logged, not shown to the user. Entries added before the exception
                // stay in the list.
                ApplicationLog.WriteInfo($"Certificate store not read, only HTTP is offered: {e.Message}");
            }
        }

        private bool MoveNext()
        {
            // Only HTTPS needs a certificate; with HTTP the selection is ignored.
            if (UseHttps && SelectedCertificate == null)
            {
                ShowError("Pick a certificate.");
                return false;
            }

            var protocol = UseHttps ? "https" : "http";
            try
            {
                // Each Update result is assigned back. For HTTP the thumbprint entry is updated
                // with null, so the thumbprint of an earlier HTTPS choice does not remain.
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration
                    .Update("web.host.protocol", protocol)
                    .Update("web.host.certificateThumbprint", UseHttps ? SelectedCertificate.Certificate.Thumbprint : null);
                CommonSetupHelper.SaveServerConfiguration();
            }
            catch (Exception e)
            {
                ShowError(e);
                return false;
            }

            // These are set only after the save succeeds. When it fails, the final page falls back
            // to reading the configuration.
            CommonSetupHelper.Protocol = protocol;
            CommonSetupHelper.Port = CommonSetupHelper.GetServerConfigurationValue("web.host.portNumber");
            SetupLog.WriteInfo($"Set configuration entry [web.host.protocol=\"{protocol}\"]");
            return true;
        }
    }
}
