/*
 * Wizard page that never blocks moving on: MoveNext always returns true, the next page is fixed to
 * upgrade validation at construction, and the page is not marked as initial.
 */
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.ServerShutdownNotification
{
    public class ServerShutdownNotificationViewModel : WizardPage
    {
        public ServerShutdownNotificationViewModel(SetupLogs.SetupLog setupLog)
        {
            SetupLog = setupLog;

            IsInitialPage = false;
            Action = MoveNext;
            Title = "ManicTime Server Setup";

            SelectedNextPage = ServerWizardPages.GetPage(Pages.UpgradeValidation);
        }

        private bool MoveNext()
        {
            return true;
        }
    }
}
