/*
 * Validates an upgrade before it runs by calling the external migrator. On each forward arrival,
 * the page picks the source configuration and stores it as source.configurationFile in the
 * migration settings. It then saves those settings, runs the migrator's validate command off the
 * UI thread, and parses the JSON output into ValidationItems. Any Error message, a failed run or
 * unreadable output sets TristateValidationStatus to Error; otherwise it is Success. MoveNext
 * admits only Success, and the next page is Migration for a service upgrade and the initial page
 * otherwise.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation
{
    /// <summary>
    /// Runs the migrator's validation over the source configuration and lists what it found. An
    /// Error message keeps the user on this page; warnings don't.
    /// </summary>
    public class UpgradeValidationViewModel : WizardPage
    {
        private TristateMessageStatus _tristateValidationStatus;

        public ObservableCollection<UpgradeValidationItem> ValidationItems { get; } = new ObservableCollection<UpgradeValidationItem>();

        public DelegateCommand ShowHelpCommand { get; private set; }

        public TristateMessageStatus TristateValidationStatus
        {
            get { return _tristateValidationStatus; }
            set
            {
                if (_tristateValidationStatus == value) return;

                _tristateValidationStatus = value;
                OnPropertyChanged(nameof(TristateValidationStatus));
            }
        }

        public UpgradeValidationViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            Action = MoveNext;
            Title = "Upgrade Validation";

            // The command parameter must be an UpgradeValidationItem, whose Help text is shown.
            ShowHelpCommand = new DelegateCommand(x => ShowInfo(((UpgradeValidationItem)x).Help)) { CanExecute = true };
        }

        protected override async void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // Coming back from a later page keeps the earlier result and does not rerun the
            // migrator.
            if (HasMovedBackwards) return;

            SelectedNextPage = ServerWizardPages.GetPage(CommonSetupHelper.SelectedFeature == FeatureEnum.ServiceUpgrade ? Pages.Migration : Pages.InitialPage);
            await Validate();
        }

        private async Task Validate()
        {
            // The list is cleared first so that a rerun does not append to the old items.
            ValidationItems.Clear();
            TristateValidationStatus = TristateMessageStatus.Working;
            BusyText = "Validating upgrade";
            try
            {
                // A service upgrade reads the new server's configuration file. Other upgrades read
                // the file that OldConfigurationFile derives from the old configuration folder.
                var sourceConfigurationFile = CommonSetupHelper.SelectedFeature == FeatureEnum.ServiceUpgrade
                    ? CommonSetupHelper.SourceNewServerConfigurationPath
                    : CommonSetupHelper.OldConfigurationFile(CommonSetupHelper.SourceOldServerConfigurationDir);

                // Existing migration settings are kept and only the source entry is replaced.
                // Update's result is stored back, and errors reported by the settings object go to
                // the application log.
                CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings ?? new DynamicSettings(err => ApplicationLog.WriteError(err));
                CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("source.configurationFile", sourceConfigurationFile);
                // The settings are saved before the migrator starts, because the migrator is given
                // this file's path.
                CommonSetupHelper.SaveConfiguration(CommonSetupHelper.MigrationConfigurationPath, CommonSetupHelper.MigrationSettings);

                var output = await Task.Run(() => RunMigratorValidation());
                // Property names match regardless of case, and message types arrive as enum names.
                // A JSON null gives a null array, which is handled below, and malformed output
                // throws into the catch.
                var messages = JsonSerializer.Deserialize<UpgradeValidationMessageDto[]>(output,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } });

                foreach (var message in messages ?? new UpgradeValidationMessageDto[0])
                {
                    ValidationItems.Add(new UpgradeValidationItem(message));
                    SetupLog.WriteInfo("{0}: {1}", message.MessageType, message.Message);
                }

                // Only Error messages block the upgrade; warnings alone still give Success.
                var errors = ValidationItems.Where(i => i.ValidationMessage.MessageType == ValidationMessageType.Error).ToArray();
                TristateValidationStatus = errors.Any() ? TristateMessageStatus.Error : TristateMessageStatus.Success;
                if (errors.Any())
                {
                    ShowError(string.Join(Environment.NewLine, errors.Select(i => i.DisplayName)));
                }
            }
            catch (Exception e)
            {
                TristateValidationStatus = TristateMessageStatus.Error;
                ShowError(e);
            }
            finally
            {
                BusyText = null;
            }
        }

        /// <summary>
        /// Runs "validate" on the saved migration settings and returns what the migrator printed;
        /// a non-zero exit code throws.
        /// </summary>
        private string RunMigratorValidation()
        {
            var exePath = Path.Combine(CommonSetupHelper.MigratorDirectory, "ManicTimeServerMigrator.exe");
            using (var process = Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = CommonSetupHelper.MigratorDirectory,
                UseShellExecute = false,
                Arguments = $"validate \"{CommonSetupHelper.MigrationConfigurationPath}\"",
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }))
            {
                // Output is read to the end before WaitForExit, so a full output pipe can't stall
                // both processes.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit throws, and Validate turns that into an Error status.
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"Upgrade validation failed with exit code {process.ExitCode}");
                }
                return output;
            }
        }

        private bool MoveNext()
        {
            if (TristateValidationStatus == TristateMessageStatus.Success) return true;

            // Unset or Working means validation has not finished, for example while the migrator
            // is still running.
            ShowError(TristateValidationStatus == TristateMessageStatus.Error
                ? "The upgrade can't continue: fix the errors found and run the setup again."
                : "Upgrade validation has not finished yet");
            return false;
        }
    }
}
