/*
 * Moves server data into its target location: it stops the source server, copies logs and
 * configuration into a temporary directory, runs the external migrator when the selected feature
 * is Upgrade, then moves the temporary directory into the target and saves the server
 * configuration. The file steps run on background tasks and are chained by MigrateWrappedCall,
 * which stops at the first failure. Every message goes through WriteManicTimeServerOutput into the
 * bound output text and the setup log. TristateMessageStatus records the outcome and decides
 * whether the user may move on or retry with RemigrateCommand.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.Migration
{
    public class MigrationViewModel : WizardPage
    {
        /// <summary>
        /// Holds all output since the last clear; ManicTimeServerOutput is a string copy of it for
        /// binding.
        /// </summary>
        readonly StringBuilder _manicTimeServerOutputBuilder;
        string _manicTimeServerOutput;
        TristateMessageStatus _tristateMessageStatus;

        public MigrationViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            IsInitialPage = false;
            Action = MoveNext;
            Title = "Migration";

            _manicTimeServerOutputBuilder = new StringBuilder();
            SelectedNextPage = ServerWizardPages.GetPage(Pages.DatabaseStructureCreation);
            // Disabled until the first run ends; MigrateWrappedCall re-enables it in its finally
            // block whatever the outcome.
            RemigrateCommand = new DelegateCommand(async x => await MigrateWrappedCall()) { CanExecute = false };
        }

        protected override async void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            if (!isReattached)
            {
                // when user clicked cancel-navigate back, and the came back to the migration screen, we need to stop the server first
                await CommonSetupHelper.ExecuteManicTimeServerCommand(CommonSetupHelper.SourceManicTimeServerDirectory, "stop", default(CancellationToken));
            }

            // The run starts by itself only on a forward visit that has not already succeeded, so
            // returning to a finished page does not repeat the move; resetting to Unset first
            // clears an earlier Error.
            if (!HasMovedBackwards && TristateMessageStatus != TristateMessageStatus.Success)
            {
                TristateMessageStatus = TristateMessageStatus.Unset;
                await MigrateWrappedCall();
            }
        }

        public DelegateCommand RemigrateCommand { get; private set; }

        public string ManicTimeServerOutput
        {
            get { return _manicTimeServerOutput; }
            set
            {
                if (_manicTimeServerOutput == value) return;

                _manicTimeServerOutput = value;
                OnPropertyChanged(nameof(ManicTimeServerOutput));
            }
        }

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

        /// <summary>
        /// Returns false instead of throwing, so the &amp;&amp; chain in MigrateWrappedCall stops
        /// before the migrator and the final move.
        /// </summary>
        private async Task<bool> PrepareTempDirectoryWrappedCall()
        {
            try
            {
                TristateMessageStatus = TristateMessageStatus.Working;
                WriteManicTimeServerOutput("Preparing temporary directory...");
                await Task.Run(() => PrepareTempDirectory());
                WriteManicTimeServerOutput("Temporary directory prepared.");
            }
            catch (Exception e)
            {
                TristateMessageStatus = TristateMessageStatus.Error;
                ShowError(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same wrapper as PrepareTempDirectoryWrappedCall, for the final move into the target.
        /// </summary>
        private async Task<bool> MoveTemporaryDirectoryToTargetDirectoryWrappedCall()
        {
            try
            {
                TristateMessageStatus = TristateMessageStatus.Working;
                WriteManicTimeServerOutput("Preparing target directory...");
                await Task.Run(() => MoveTempDirectoryToTargetDirectory());
                WriteManicTimeServerOutput("Target directory prepared.");
            }
            catch (Exception e)
            {
                TristateMessageStatus = TristateMessageStatus.Error;
                ShowError(e);
                return false;
            }

            return true;
        }

        private async Task<bool> MigrateWrappedCall()
        {
            try
            {
                ClearManicTimeServerOutput();

                IsProcessing = true;
                RemigrateCommand.CanExecute = false;
                TristateMessageStatus = TristateMessageStatus.Working;

                // The && chain short-circuits: a failed preparation skips everything else, the
                // migrator runs only for FeatureEnum.Upgrade and must exit with 0, and the move
                // runs last. For example, with Upgrade selected and the migrator exiting with 1,
                // result is false and the move into the target never runs.
                var result = await PrepareTempDirectoryWrappedCall()
                             && (CommonSetupHelper.SelectedFeature != FeatureEnum.Upgrade || await Task.Run(() => Migrate()) == 0)
                             && await MoveTemporaryDirectoryToTargetDirectoryWrappedCall();

                TristateMessageStatus = result
                                            ? TristateMessageStatus.Success
                                            : TristateMessageStatus.Error;

                if (TristateMessageStatus == TristateMessageStatus.Success)
                {
                    //sqlite since it does not need a separate db for reporting uses the same database as server which is stored in server config file 
                    //-> this pecular situation leads to the fact that we need to save the server config after the database has been created
                    CommonSetupHelper.SaveServerConfiguration();
                }
                else
                {
                    SetCanExecuteMoveNext(false);
                }
            }
            catch (Exception e)
            {
                TristateMessageStatus = TristateMessageStatus.Error;
                ShowError(e);
                return false;
            }
            finally
            {
                // Runs even after an exception: retry is re-enabled, IsProcessing is cleared, and
                // moving on is blocked whenever the run ended in Error.
                RemigrateCommand.CanExecute = true;
                IsProcessing = false;

                if (TristateMessageStatus == TristateMessageStatus.Error)
                {
                    SetCanExecuteMoveNext(false);
                }
            }

            // Only an Error status gives false.
            return TristateMessageStatus != TristateMessageStatus.Error;
        }

        /// <summary>
        /// Runs on a worker thread. Nothing is staged when source and temporary configuration
        /// directories are the same path; otherwise the temporary configuration directory is passed
        /// to EnsureCleanDirectoryExist, server configuration files are deleted from the temporary
        /// data directory, and source logs, the old configuration file and the settings JSON are
        /// copied in.
        /// </summary>
        private void PrepareTempDirectory()
        {
            WriteManicTimeServerOutput("Ensuring directories exist...");

            DirectoryHelper.EnsureDirectoryExist(CommonSetupHelper.SourceDataDir);
            DirectoryHelper.EnsureDirectoryExist(CommonSetupHelper.TempDataDir);

            if (!DirectoryHelper.PathEquals(CommonSetupHelper.SourceConfigDir, CommonSetupHelper.TempConfigDir))
            {
                WriteManicTimeServerOutput("Preparing temp data directory");
                DirectoryHelper.EnsureCleanDirectoryExist(CommonSetupHelper.TempConfigDir);

                if (System.IO.File.Exists(System.IO.Path.Combine(CommonSetupHelper.TempDataDir, "ManicTimeServer.exe.config")))
                    System.IO.File.Delete(System.IO.Path.Combine(CommonSetupHelper.TempDataDir, "ManicTimeServer.exe.config"));
                if (System.IO.File.Exists(System.IO.Path.Combine(CommonSetupHelper.TempDataDir, "ManicTimeServerSettings.json")))
                    System.IO.File.Delete(System.IO.Path.Combine(CommonSetupHelper.TempDataDir, "ManicTimeServerSettings.json"));

                WriteManicTimeServerOutput("Moving source data directory files (logs)");
                var sourceLogDirectory = System.IO.Path.Combine(CommonSetupHelper.SourceDataDir, "Logs");
                if (System.IO.Directory.Exists(sourceLogDirectory))
                {
                    DirectoryHelper.CopyDirectory(System.IO.Path.Combine(CommonSetupHelper.SourceDataDir, "Logs"), System.IO.Path.Combine(CommonSetupHelper.TempDataDir, "Logs"), true, true);
                }

                WriteManicTimeServerOutput("Moving configuration files");
                var configFile = CommonSetupHelper.OldConfigurationFile(CommonSetupHelper.SourceConfigDir);
                if (configFile != null)
                {
                    // Overwrite is true so a copy left by an earlier run is replaced; the source
                    // file stays in place and the copy is named ManicTimeServer.exe.old.config.
                    System.IO.File.Copy(configFile, System.IO.Path.Combine(CommonSetupHelper.TempConfigDir, "ManicTimeServer.exe.old.config"), true);
                }
                if (System.IO.File.Exists(CommonSetupHelper.SourceNewServerConfigurationPath))
                {
                    System.IO.File.Copy(CommonSetupHelper.SourceNewServerConfigurationPath, System.IO.Path.Combine(CommonSetupHelper.TempConfigDir, "ManicTimeServerSettings.json"), true);
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread; when temporary and target configuration directories are the
        /// same path, only the two data directories are ensured.
        /// </summary>
        private void MoveTempDirectoryToTargetDirectory()
        {
            WriteManicTimeServerOutput("Ensuring directories exist...");

            DirectoryHelper.EnsureDirectoryExist(CommonSetupHelper.TempDataDir);
            DirectoryHelper.EnsureDirectoryExist(CommonSetupHelper.TargetDataDir);

            if (!DirectoryHelper.PathEquals(CommonSetupHelper.TempConfigDir, CommonSetupHelper.TargetConfigDir))
            {
                WriteManicTimeServerOutput("Preparing target data directory");
                DirectoryHelper.EnsureCleanDirectoryExist(CommonSetupHelper.TargetDataDir);
                WriteManicTimeServerOutput("Data directory cleaned");

                // Deleting the target settings JSON here lets the later File.Move without
                // overwrite succeed, since that overload throws when the destination exists.
                if (System.IO.File.Exists(System.IO.Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServer.exe.config")))
                    System.IO.File.Delete(System.IO.Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServer.exe.config"));
                if (System.IO.File.Exists(System.IO.Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json")))
                    System.IO.File.Delete(System.IO.Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json"));

                WriteManicTimeServerOutput("Moving temp data directory");

                DirectoryHelper.MoveDirectory(CommonSetupHelper.TempDataDir, CommonSetupHelper.TargetDataDir);

                WriteManicTimeServerOutput("Moving configuration files");
                var configFilePath = CommonSetupHelper.OldConfigurationFile(CommonSetupHelper.TempOldServerConfigurationDir);
                if (configFilePath != null)
                {
                    // This File.Move overload takes an overwrite flag, so an old configuration
                    // already in the target is replaced.
                    System.IO.File.Move(configFilePath, System.IO.Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServer.exe.old.config"), true);
                }
                if (System.IO.File.Exists(CommonSetupHelper.TempNewServerConfigurationPath))
                {
                    System.IO.File.Move(CommonSetupHelper.TempNewServerConfigurationPath, System.IO.Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json"));
                }

                // Directory.Delete without the recursive flag fails if anything remains in the
                // directory; the error is only logged, so the run still counts as successful.
                try
                {
                    System.IO.Directory.Delete(CommonSetupHelper.TempConfigDir);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        /// <summary>
        /// Runs the migrator on the settings at MigrationConfigurationPath and returns its exit
        /// code, which MigrateWrappedCall treats as success only when 0. The path is quoted so a
        /// path with spaces stays one argument.
        /// </summary>
        private int Migrate()
        {
            var exePath = System.IO.Path.Combine(CommonSetupHelper.MigratorDirectory, "ManicTimeServerMigrator.exe");
            var arguments = $"migrate \"{CommonSetupHelper.MigrationConfigurationPath}\" -newlineinsteadprefercontinue";

            var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = CommonSetupHelper.MigratorDirectory,
                        UseShellExecute = false,
                        Verb = "runas",
                        Arguments = arguments,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true
                    }
                };

            WriteManicTimeServerOutput("Running '{0}' with argument '{1}'", exePath, arguments);
            // Each stdout line is shown as it arrives, as text and not as a format string. e.Data
            // is null when the stream closes, and nothing is written then.
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) WriteManicTimeServerOutput("{0}", e.Data); };
            // BeginOutputReadLine must come after Start. The parameterless WaitForExit also waits
            // for the redirected output to be read to its end, so every line is written before the
            // exit code is read.
            process.Start();
            process.BeginOutputReadLine();
            process.WaitForExit();

            // The exit code is taken before Dispose releases the process.
            var exitCode = process.ExitCode;
            process.Dispose();

            return exitCode;
        }

        private void ClearManicTimeServerOutput()
        {
            _manicTimeServerOutputBuilder.Clear();
            ManicTimeServerOutput = string.Empty;
        }

        /// <summary>
        /// Lines starting with digits and a percent sign, such as 40%, are appended without a
        /// newline so progress stays on one line: Copying, 10%, 20% give Copying on one line and
        /// 10%20% on the next. A null format writes nothing, and the setup log receives the raw
        /// format and arguments.
        /// </summary>
        private void WriteManicTimeServerOutput(string format, params object[] args)
        {
            if (format == null) return;

            var message = string.Format(format, args);
            var isProgressMessage = Regex.Match(message, @"^\d+%").Success;

            ManicTimeServerOutput = isProgressMessage
                                        ? _manicTimeServerOutputBuilder.Append(message).ToString()
                                        : _manicTimeServerOutputBuilder.AppendLine(message).ToString();

            SetupLog.WriteConsoleOutput(format, args);
        }

        /// <summary>
        /// Moving on is allowed only after a successful run.
        /// </summary>
        private bool MoveNext()
        {
            return TristateMessageStatus == TristateMessageStatus.Success;
        }
    }
}
