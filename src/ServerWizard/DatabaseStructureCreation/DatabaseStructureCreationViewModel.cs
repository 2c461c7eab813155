/*
 * Wizard page that saves the configuration and runs the server program's updatedatabase command
 * when the view is attached, with a retry command for failed runs. TristateMessageStatus goes to
 * Working, then to Success or Error. The finally block derives two things from that status: the
 * retry command's state and whether moving next is allowed. MoveNext, the page's synchronous
 * action, checks the status again.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.DatabaseStructureCreation
{
    /// <summary>
    /// Saves the server configuration and has the server program create or upgrade its database
    /// structure. Leaving the page forward is allowed only after a run ends in Success.
    /// </summary>
    public class DatabaseStructureCreationViewModel : WizardPage
    {
        private TristateMessageStatus _tristateMessageStatus;

        public DelegateCommand RetryCommand { get; private set; }

        public TristateMessageStatus TristateMessageStatus
        {
            get { return _tristateMessageStatus; }
            set
            {
                if (_tristateMessageStatus == value) return;

                _tristateMessageStatus = value;
                OnPropertyChanged(nameof(TristateMessageStatus));
            }
        }

        public DatabaseStructureCreationViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            Action = MoveNext;
            Title = "Database Structure Creation";

            // Starts disabled; CreateDatabaseStructure enables it only after a run that did not
            // succeed.
            RetryCommand = new DelegateCommand(async x => await CreateDatabaseStructure()) { CanExecute = false };
        }

        /// <summary>
        /// async void because it overrides a void hook; errors inside CreateDatabaseStructure are
        /// caught there.
        /// </summary>
        protected override async void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // A new install goes on to authentication; an upgrade keeps its settings and ends.
            SelectedNextPage = ServerWizardPages.GetPage(
                CommonSetupHelper.SelectedWizardMode == WizardMode.MsiUpgrade || CommonSetupHelper.IsUpgrade
                    ? Pages.FinalPage
                    : Pages.AuthenticationSetup);

            // Runs only when not arriving by moving back and no earlier run succeeded, so a
            // reattach after a failure runs again.
            if (!HasMovedBackwards && TristateMessageStatus != TristateMessageStatus.Success)
            {
                await CreateDatabaseStructure();
            }
        }

        private async Task CreateDatabaseStructure()
        {
            IsProcessing = true;
            // Disabled while running so the retry button can't start a second run during this one.
            RetryCommand.CanExecute = false;
            TristateMessageStatus = TristateMessageStatus.Working;
            AllowsCurrentRunningTaskCancellation = true;
            BusyText = "Creating database structure";
            try
            {
                CommonSetupHelper.SaveServerConfiguration();
                // Passes the page's cancellation token, matching
                // AllowsCurrentRunningTaskCancellation set above.
                var exitCode = await CommonSetupHelper.ExecuteManicTimeServerCommand(
                    CommonSetupHelper.TargetManicTimeServerDirectory,
                    AspNetCoreProcessInfoHelper.AppendDisableConsoleLoggingParameter("updatedatabase"),
                    CancellationTokenSource.Token);

                if (exitCode == 0)
                {
                    TristateMessageStatus = TristateMessageStatus.Success;
                    SetupLog.WriteInfo("Database structure created");
                }
                else
                {
                    TristateMessageStatus = TristateMessageStatus.Error;
                    ShowError($"Creating the database structure failed (exit code {exitCode})");
                }
            }
            catch (Exception e)
            {
                TristateMessageStatus = TristateMessageStatus.Error;
                ShowError(e);
            }
            finally
            {
                BusyText = null;
                AllowsCurrentRunningTaskCancellation = false;
                IsProcessing = false;
                // Exit code 1 leaves Error, so retry is enabled and moving next disabled; exit
                // code 0 gives the reverse.
                RetryCommand.CanExecute = TristateMessageStatus != TristateMessageStatus.Success;
                SetCanExecuteMoveNext(TristateMessageStatus == TristateMessageStatus.Success);
            }
        }

        private bool MoveNext()
        {
            return TristateMessageStatus == TristateMessageStatus.Success;
        }
    }
}
