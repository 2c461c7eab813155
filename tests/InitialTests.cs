/*
 * Tests the database choice page. It covers what a SQLite choice writes on a new install and on an
 * upgrade, and which setup page each SQL Server or PostgreSQL choice leads to.
 */
using System;
using System.IO;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.ServerWizard.DatabaseStructureCreation;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Initial;
using Oblatix.ManicTime.ServerWizard.ServerWizard.Migration;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    public class InitialTests : WizardTest
    {
        [Fact]
        public void SqliteOnANewInstallWritesSettingsWithoutDatabaseEntries()
        {
            StartWizard();
            // The first Next leaves feature selection for the database page, where SQLite is
            // preselected.
            Next();
            Assert.Equal(DatabaseType.SQLite, PageOf<InitialViewModel>().SelectedDatabase);

            Next();

            Assert.IsType<DatabaseStructureCreationViewModel>(Page);
            var settings = File.ReadAllText(Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json"));
            // SQLite on a new install puts no database entry at all into the target settings file.
            Assert.DoesNotContain("database", settings);
        }

        [Fact]
        public void SqliteOnAnUpgradeSavesTheMigrationTarget()
        {
            // The feature is set by hand before the page attaches, so feature selection is
            // skipped.
            BuildShell();
            CommonSetupHelper.SelectedFeature = FeatureEnum.Upgrade;
            var page = PageOf<InitialViewModel>();
            page.ViewAttached(View);

            Assert.True(Apply(page));

            Assert.Equal(typeof(MigrationViewModel), page.GetNextPage());
            var migration = File.ReadAllText(CommonSetupHelper.MigrationConfigurationPath);
            Assert.Contains("\"provider\": \"SQLite\"", migration);
            // Backslashes appear doubled because the path is JSON-escaped in the saved file.
            Assert.Contains($"Data Source={CommonSetupHelper.TempConfigDir}".Replace("\\", "\\\\"), migration);
            // On an upgrade only the migration settings are written, and no target settings file
            // appears.
            Assert.False(File.Exists(Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json")));
        }

        [Theory]
        [InlineData(DatabaseType.MsSql, true, typeof(SqlSetupCreateNewViewModel))]
        [InlineData(DatabaseType.MsSql, false, typeof(SqlSetupAlreadyCreatedViewModel))]
        [InlineData(DatabaseType.PostgreSql, true, typeof(PostgreSqlSetupCreateNewViewModel))]
        [InlineData(DatabaseType.PostgreSql, false, typeof(PostgreSqlSetupAlreadyCreatedViewModel))]
        public void EachServerChoiceLeadsToItsPage(DatabaseType database, bool createNew, Type expected)
        {
            StartWizard();
            Next();
            var page = PageOf<InitialViewModel>();

            page.SelectedDatabase = database;
            // Both flags get the same value, so the result doesn't depend on which flag the page
            // reads for the chosen database.
            page.MsSqlCreateNewDatabase = page.PostgreCreateNewDatabase = createNew;
            Next();

            Assert.IsType(expected, Page);
        }
    }
}
