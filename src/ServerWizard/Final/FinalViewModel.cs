/*
 * Builds the local server address each time the page's view is attached and, when the user moves
 * on, runs the server's start command, then logs and opens that address. The protocol and port
 * come from values the HTTPS page stores on CommonSetupHelper, or from the server configuration
 * when those are null. A non-zero exit code or an exception shows an error and returns false,
 * which keeps the wizard on this page.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.Final
{
    /// <summary>
    /// Last page: starts the server and opens its address; the wizard then closes.
    /// </summary>
    public class FinalViewModel : WizardPage
    {
        private string _serverUrl;

        public string ServerUrl
        {
            get { return _serverUrl; }
            set
            {
                if (_serverUrl == value) return;

                _serverUrl = value;
                OnPropertyChanged(nameof(ServerUrl));
            }
        }

        public FinalViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            ActionAsync = MoveNext;
            Title = "Setup Complete";
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // Either value is null when the HTTPS page has not stored one, and then the saved
            // configuration entry is read instead.
            var protocol = CommonSetupHelper.Protocol ?? CommonSetupHelper.GetServerConfigurationValue("web.host.protocol");
            var port = CommonSetupHelper.Port ?? CommonSetupHelper.GetServerConfigurationValue("web.host.portNumber");
            ServerUrl = $"{protocol}://localhost:{port}/";
        }

        private async Task<bool> MoveNext()
        {
            BusyText = "Starting server";
            try
            {
                var exitCode = await CommonSetupHelper.ExecuteManicTimeServerCommand(CommonSetupHelper.TargetManicTimeServerDirectory, "start");
                if (exitCode != 0)
                {
                    ShowError($"Starting the server failed (exit code {exitCode})");
                    return false;
                }
            }
            catch (Exception e)
            {
                ShowError(e);
                return false;
            }
            finally
            {
                // Cleared in finally, so the busy text goes away on success, on a non-zero exit
                // code and on an exception.
                BusyText = null;
            }

            SetupLog.WriteInfo("Server started at {0}", ServerUrl);
            ShowWebsite(ServerUrl);
            return true;
        }
    }
}
