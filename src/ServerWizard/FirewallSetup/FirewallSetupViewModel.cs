/*
 * Asks whether to add an inbound firewall rule. When the user moves on with the box ticked, it
 * runs a netsh command that allows TCP traffic to the port in the server configuration. The rule
 * is named after the configured service name. Port is read from the configuration on every access,
 * and raising its change notice on attach refreshes the shown value. The next page is fixed to
 * HTTPS setup.
 */
using System;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.FirewallSetup
{
    /// <summary>
    /// Offers a firewall rule that lets other machines reach the server's port.
    /// </summary>
    public class FirewallSetupViewModel : WizardPage
    {
        private bool _addFirewallRule;

        public bool AddFirewallRule
        {
            get { return _addFirewallRule; }
            set
            {
                if (_addFirewallRule == value) return;

                _addFirewallRule = value;
                OnPropertyChanged(nameof(AddFirewallRule));
            }
        }

        public string Port => CommonSetupHelper.GetServerConfigurationValue("web.host.portNumber");

        public FirewallSetupViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            Action = MoveNext;
            Title = "Firewall Setup";
            AddFirewallRule = true;
            SelectedNextPage = ServerWizardPages.GetPage(Pages.HttpsSetup);
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            OnPropertyChanged(nameof(Port));
        }

        private bool MoveNext()
        {
            // With the box unticked no command runs, and moving on still succeeds.
            if (!AddFirewallRule) return true;

            try
            {
                var ruleName = CommonSetupHelper.GetServerConfigurationValue("service.name");
                // Both the rule name and the port come from the configuration, so a configured
                // port of 8080 gives localport=8080.
                CommonSetupHelper.ExecuteCmdCommand($"netsh advfirewall firewall add rule name=\"{ruleName}\" dir=in action=allow protocol=TCP localport={Port}");
                SetupLog.WriteInfo("Added firewall rule '{0}' for port {1}", ruleName, Port);
            }
            catch (Exception e)
            {
                // Any failure while running the command or logging keeps the wizard on this page.
                ShowError(e);
                return false;
            }

            return true;
        }
    }
}
