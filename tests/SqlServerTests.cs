/*
 * Tests the SQL Server pages: the fallback server list, field checks that fail before any
 * connection, a connection attempt that has to fail, and what Apply writes once a status has been
 * forced to Success. Results are read from the page, the shared setup helper, the written settings
 * and migration files, and the setup log.
 */
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.ServerWizard;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew.DatabaseCredentials;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    /// <summary>
    /// SQL Server does not run here: the pages are checked up to their connection attempt.
    /// </summary>
    public class SqlServerTests : WizardTest
    {
        private T Attached<T>() where T : WizardPage
        {
            BuildShell();
            var page = PageOf<T>();
            page.ViewAttached(View);
            return page;
        }

        /// <summary>
        /// Writes Success into a status property by reflection, in place of the connection or
        /// creation step. GetProperty finds only public properties, and a name it can't find gives
        /// null and an exception.
        /// </summary>
        private static void SetStatusSuccess(WizardPage page, string property)
        {
            page.GetType().GetProperty(property).SetValue(page, TristateMessageStatus.Success);
        }

        [Fact]
        public void WithoutListedServersTheLocalFallbacksAreOffered()
        {
            var page = Attached<SqlSetupAlreadyCreatedViewModel>();

            // With no servers listed, the list offers "." and ".\SQLEXPRESS" and selects the
            // latter, which later tests rely on as the default server.
            WaitFor(() => page.IsServerListLoaded);
            Assert.Equal(new[] { ".", @".\SQLEXPRESS" }, page.ServerList.Select(s => s.Key));
            Assert.Equal(@".\SQLEXPRESS", page.SelectedServer.Key);
        }

        [Fact]
        public void EmptyFieldsAndShortPasswordsAreRefused()
        {
            var createNew = Attached<SqlSetupCreateNewViewModel>();
            // These checks fail before any connection is tried: a short administrator password, an
            // empty core database name, and a seven-character user password. For the last one the
            // credentials page also leaves its fields enabled.
            createNew.SetSqlServerPassword("short");
            createNew.ValidateSqlServerConnectionCommand.Execute(null);
            Assert.Equal(TristateMessageStatus.Error, createNew.TristateConnectionValidationStatus);
            Assert.Equal("Password is too short.", createNew.ErrorText);

            var alreadyCreated = PageOf<SqlSetupAlreadyCreatedViewModel>();
            alreadyCreated.ViewAttached(View);
            WaitFor(() => alreadyCreated.IsServerListLoaded);
            alreadyCreated.SetSqlServerPassword("long enough");
            alreadyCreated.SelectedServerText = ".";
            alreadyCreated.DatabaseName = "";
            alreadyCreated.ValidateSqlServerConnectionCommand.Execute(null);
            Assert.Equal(TristateMessageStatus.Error, alreadyCreated.TristateConnectionValidationStatus);
            Assert.Equal("Enter core database name.", alreadyCreated.ErrorText);

            var credentials = PageOf<SqlSetupCredentialsViewModel>();
            credentials.ViewAttached(View);
            credentials.SetPassword("1234567");
            credentials.CreateDatabaseConnectionCommand.Execute(null);
            Assert.Equal(TristateMessageStatus.Error, credentials.TristateDatabaseCreationStatus);
            Assert.True(credentials.DatabaseCredentialsEnabled);
            Assert.Equal("Password is too short.", credentials.ErrorText);
        }

        [Fact]
        public void AnUnreachableServerEndsInErrorAndKeepsThePage()
        {
            var page = Attached<SqlSetupCreateNewViewModel>();
            WaitFor(() => page.IsServerListLoaded);
            // In SQL Server syntax, "localhost,1" means TCP port 1 on this machine, where no
            // server is expected to listen. The attempt must fail with a "Sql error : " message,
            // and Apply must leave the helper's server unset.
            page.SelectedServer = null;
            page.SelectedServerText = "localhost,1";
            page.SetSqlServerPassword("administrator password");

            page.ValidateSqlServerConnectionCommand.Execute(null);
            WaitFor(() => page.TristateConnectionValidationStatus == TristateMessageStatus.Error);

            Assert.StartsWith("Sql error : ", page.ErrorText);
            Assert.False(Apply(page));
            Assert.Null(CommonSetupHelper.Server);
        }

        [Fact]
        public void AValidatedServerIsHandedToTheCredentialsPage()
        {
            var page = Attached<SqlSetupCreateNewViewModel>();
            WaitFor(() => page.IsServerListLoaded);
            page.SetSqlServerPassword("administrator password");
            // After forced success, Apply hands the default server ".\SQLEXPRESS" and the login
            // "sa" to the helper with SQL authentication and leads to the credentials page.
            SetStatusSuccess(page, nameof(page.TristateConnectionValidationStatus));

            Assert.True(Apply(page));

            Assert.Equal(@".\SQLEXPRESS", CommonSetupHelper.Server);
            Assert.Equal("sa", CommonSetupHelper.ServerUsername);
            Assert.Equal("administrator password", CommonSetupHelper.ServerPassword);
            Assert.False(CommonSetupHelper.DatabaseIsWindowsAuthentication);
            Assert.Equal(typeof(SqlSetupCredentialsViewModel), page.GetNextPage());
        }

        [Fact]
        public void CreatedDatabasesAreWrittenToTheSettingsWithTheirPasswordMasked()
        {
            CommonSetupHelper.Server = "db.example";
            var page = Attached<SqlSetupCredentialsViewModel>();
            // The password holds ';' and "password=", so the builder parse below only returns it
            // whole if it was escaped. The log must show it only masked.
            page.SetPassword("secret;password=x");
            SetStatusSuccess(page, nameof(page.TristateDatabaseCreationStatus));

            Assert.True(Apply(page));

            var settings = new DynamicSettings(File.ReadAllText(Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json")), null);
            Assert.Equal("MsSql", settings.GetValue("database.provider"));
            var core = new SqlConnectionStringBuilder(settings.GetValue("database.connectionString"));
            // The core and report connection strings use the server from the helper and the page's
            // default database and user names.
            Assert.Equal(("db.example", "ManicTimeCore", "ManicTimeUser", "secret;password=x"), (core.DataSource, core.InitialCatalog, core.UserID, core.Password));
            Assert.Equal("ManicTimeReports", new SqlConnectionStringBuilder(settings.GetValue("reporting.database.connectionString")).InitialCatalog);
            Assert.Contains("Password=***;", SetupLogText);
            Assert.DoesNotContain("secret", SetupLogText);
        }

        [Fact]
        public void AnExistingDatabaseOnAnUpgradeBecomesTheMigrationTarget()
        {
            // In upgrade mode, Apply writes the migration target instead of new settings and also
            // sets the reporting provider in the server configuration.
            CommonSetupHelper.SelectedFeature = FeatureEnum.Upgrade;
            var page = Attached<SqlSetupAlreadyCreatedViewModel>();
            WaitFor(() => page.IsServerListLoaded);
            page.SetSqlServerPassword("secret;password=x");
            SetStatusSuccess(page, nameof(page.TristateConnectionValidationStatus));

            Assert.True(Apply(page));

            var migration = new DynamicSettings(File.ReadAllText(CommonSetupHelper.MigrationConfigurationPath), null);
            Assert.Equal("MsSql", migration.GetValue("target.provider"));
            var target = new SqlConnectionStringBuilder(migration.GetValue("target.connectionString"));
            Assert.Equal((@".\SQLEXPRESS", "ManicTimeCore", "ManicTimeUser", "secret;password=x"), (target.DataSource, target.InitialCatalog, target.UserID, target.Password));
            Assert.Equal("MsSql", CommonSetupHelper.ServerConfiguration.GetValue("reporting.database.provider"));
            Assert.DoesNotContain("secret", SetupLogText);
        }
    }
}
