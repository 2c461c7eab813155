/*
 * Tests the upgrade path. The validation page runs the migrator's validate command and turns its
 * JSON messages into items, and the migration page stops the old server, runs or skips the
 * migrator and moves data into the target. Some tests rewrite the migrator file in the shared
 * migrator folder, so the constructor saves its text and Dispose writes it back. xUnit runs a
 * class's tests one at a time, so each test starts from the saved text.
 */
using System.IO;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Initial;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Migration;
using Oblatix.ManicTime.ServerWizard.ServerWizard.ServerShutdownNotification;
using Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    public class UpgradeTests : WizardTest
    {
        private static readonly string Migrator = Path.Combine(CommonSetupHelper.MigratorDirectory, "ManicTimeServerMigrator.exe");
        /// <summary>
        /// Read in the constructor, before any test rewrites the file.
        /// </summary>
        private readonly string _migratorStandIn = File.ReadAllText(Migrator);

        /// <summary>
        /// Replaces the migrator stand-in with one that prints the given validation output.
        /// </summary>
        private static void MigratorPrints(string output, int exitCode = 0)
        {
            // The output sits inside single quotes, so it must not contain a single quote. Double
            // quotes and braces reach echo unchanged.
            File.WriteAllText(Migrator, $"#!/bin/sh\necho '{output}'\nexit {exitCode}\n");
        }

        private void StartUpgradeValidation()
        {
            // With an old configuration in the target, the first Next leads to the shutdown notice
            // and the second to validation. The wait lasts until validation has finished.
            WriteOldConfiguration(Target, "9090");
            StartWizard();
            Next();
            Assert.IsType<ServerShutdownNotificationViewModel>(Page);
            Next();
            Assert.IsType<UpgradeValidationViewModel>(Page);
            WaitFor(() => PageOf<UpgradeValidationViewModel>().TristateValidationStatus >= TristateMessageStatus.Success);
        }

        [Fact]
        public void ValidationWithWarningsOnlyGoesOnToTheDatabaseChoice()
        {
            // One message type is given by name and one as a number, and both parse. Two warnings
            // and no error still let Next go on to the database choice.
            MigratorPrints("[{\"MessageType\":\"Warning\",\"Message\":\"TimelineWithoutKey\"},{\"MessageType\":1,\"Message\":\"DuplicateTimeline\"}]");
            StartUpgradeValidation();

            var page = PageOf<UpgradeValidationViewModel>();
            Assert.Equal(2, page.ValidationItems.Count);
            Assert.Equal("Timelines without keys have been found", page.ValidationItems[0].DisplayName);
            // Validation also writes a migration configuration that points at the old
            // configuration file in the target.
            Assert.Contains(Path.Combine(Target, "ManicTimeServer.exe.config"), File.ReadAllText(CommonSetupHelper.MigrationConfigurationPath));

            page.ShowHelpCommand.Execute(page.ValidationItems[0]);
            Assert.True(Wizard.InfoVisibility);
            Assert.StartsWith("Timelines that have been updated", Wizard.HelpInfo.HelpMessage);

            Next();
            Assert.IsType<InitialViewModel>(Page);
        }

        [Fact]
        public void AnErrorMessageKeepsThePage()
        {
            // An Error message becomes the wizard error with its "Error: " prefix removed, and
            // Next stays on the page with the error shown.
            MigratorPrints("[{\"MessageType\":\"Error\",\"Message\":\"Error: Source database version not supported.\"}]");
            StartUpgradeValidation();

            Assert.Equal(TristateMessageStatus.Error, PageOf<UpgradeValidationViewModel>().TristateValidationStatus);
            Assert.Equal("Source database version not supported.", Wizard.ErrorText);
            Next();
            Assert.IsType<UpgradeValidationViewModel>(Page);
            Assert.True(Wizard.ErrorVisibility);
        }

        [Fact]
        public void ServiceUpgradeValidatesTheSourceSettingsAndGoesToMigration()
        {
            // For a service upgrade, the source folder holds settings and a server executable.
            // Validation runs the migrator's validate command with those settings and chooses
            // migration as the next page.
            var source = Path.Combine(WorkDir, "OldServer");
            var settingsPath = WriteSettings(source, "{}");
            File.Copy(Path.Combine(Target, "ManicTimeServer.exe"), Path.Combine(source, "ManicTimeServer.exe"));
            BuildShell();
            CommonSetupHelper.SourceManicTimeServerDirectory = source;
            CommonSetupHelper.SelectedFeature = FeatureEnum.ServiceUpgrade;
            var page = PageOf<UpgradeValidationViewModel>();

            page.ViewAttached(View);
            WaitFor(() => page.TristateValidationStatus == TristateMessageStatus.Success);

            Assert.Contains("migrator validate", StubCalls);
            Assert.Contains(settingsPath, File.ReadAllText(CommonSetupHelper.MigrationConfigurationPath));
            Assert.Equal(typeof(MigrationViewModel), page.SelectedNextPage);
        }

        /// <summary>
        /// An installer-made target keeps its settings in the common application data folder, so
        /// the data are staged in a temporary folder and moved there.
        /// </summary>
        [Fact]
        public void MigrationRunsTheMigratorAndMovesTheStagedDataIntoTheTarget()
        {
            File.WriteAllText(Path.Combine(Target, ".install"), "");
            WriteOldConfiguration(CommonSetupHelper.MsiConfigDir, "9090");
            // A copy that an earlier run left, which this run replaces.
            File.WriteAllText(Path.Combine(CommonSetupHelper.MsiConfigDir, "ManicTimeServer.exe.old.config"), "<assemblyBinding");
            BuildShell();
            CommonSetupHelper.SelectedFeature = FeatureEnum.Upgrade;
            // The server configuration and the migration source are set by hand, and applying the
            // initial page completes the migration settings that the migration page then uses.
            CommonSetupHelper.ServerConfiguration = new DynamicSettings("{\"web\":{\"host\":{\"portNumber\":\"9090\"}}}", null);
            CommonSetupHelper.MigrationSettings = new DynamicSettings(null)
                .Update("source.configurationFile", CommonSetupHelper.OldConfigurationFile(CommonSetupHelper.MsiConfigDir));
            var initial = PageOf<InitialViewModel>();
            initial.ViewAttached(View);
            Assert.True(Apply(initial));
            var page = PageOf<MigrationViewModel>();

            page.ViewAttached(View);
            WaitFor(() => page.TristateMessageStatus >= TristateMessageStatus.Success && !page.IsProcessing);

            Assert.Equal(TristateMessageStatus.Success, page.TristateMessageStatus);
            // The target server is stopped, then the migrator runs with the migration
            // configuration and its progress reaches the page. The database file lands in the
            // target data folder, and both the replaced old-config copy and the new settings in
            // the installer folder keep port 9090.
            Assert.Contains($"server {Target} stop", StubCalls);
            Assert.Contains($"migrator migrate {CommonSetupHelper.MigrationConfigurationPath}", StubCalls);
            Assert.Contains("100%", page.ManicTimeServerOutput);
            Assert.Contains("migrated", page.ManicTimeServerOutput);
            Assert.True(File.Exists(Path.Combine(CommonSetupHelper.TargetDataDir, "ManicTimeCore.db")));
            Assert.Contains("9090", File.ReadAllText(Path.Combine(CommonSetupHelper.MsiConfigDir, "ManicTimeServer.exe.old.config")));
            Assert.Contains("9090", File.ReadAllText(Path.Combine(CommonSetupHelper.MsiConfigDir, "ManicTimeServerSettings.json")));
            Assert.True(Apply(page));
        }

        [Fact]
        public void ServiceUpgradeMovesTheSourceDataWithoutTheMigrator()
        {
            File.WriteAllText(Path.Combine(Target, ".install"), "");
            var source = Path.Combine(WorkDir, "OldServer");
            WriteSettings(source, "{\"web\":{\"host\":{\"portNumber\":\"8282\"}}}");
            File.Copy(Path.Combine(Target, "ManicTimeServer.exe"), Path.Combine(source, "ManicTimeServer.exe"));
            Directory.CreateDirectory(Path.Combine(source, "Data", "Logs"));
            File.WriteAllText(Path.Combine(source, "Data", "Logs", "server.log"), "old log");
            BuildShell();
            CommonSetupHelper.SourceManicTimeServerDirectory = source;
            CommonSetupHelper.SelectedFeature = FeatureEnum.ServiceUpgrade;
            var page = PageOf<MigrationViewModel>();

            page.ViewAttached(View);
            WaitFor(() => page.TristateMessageStatus >= TristateMessageStatus.Success && !page.IsProcessing);

            Assert.Equal(TristateMessageStatus.Success, page.TristateMessageStatus);
            // A service upgrade stops the server in the source folder, never calls the migrator,
            // and copies the source Data folder, logs included, into the target data folder.
            Assert.Contains($"server {source} stop", StubCalls);
            Assert.DoesNotContain("migrator", StubCalls);
            Assert.Equal("old log", File.ReadAllText(Path.Combine(CommonSetupHelper.TargetDataDir, "Logs", "server.log")));
            Assert.True(File.Exists(Path.Combine(CommonSetupHelper.MsiConfigDir, "ManicTimeServerSettings.json")));
        }

        [Fact]
        public void AFailingMigratorEndsInErrorAndOffersAnotherRun()
        {
            // Exit code 3 with its output kept word for word, braces included, ends in Error. A
            // remigrate command becomes available and Apply is refused.
            MigratorPrints("cannot migrate {source}", 3);
            WriteOldConfiguration(Target, "9090");
            BuildShell();
            CommonSetupHelper.SelectedFeature = FeatureEnum.Upgrade;
            var page = PageOf<MigrationViewModel>();

            page.ViewAttached(View);
            WaitFor(() => page.TristateMessageStatus == TristateMessageStatus.Error && !page.IsProcessing);

            Assert.Contains("cannot migrate {source}", page.ManicTimeServerOutput);
            Assert.True(page.RemigrateCommand.CanExecute);
            Assert.False(Apply(page));
        }

        public override void Dispose()
        {
            // The saved migrator text is restored before the base cleanup runs.
            File.WriteAllText(Migrator, _migratorStandIn);
            base.Dispose();
        }
    }
}
