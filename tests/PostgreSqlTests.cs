/*
 * Drives the PostgreSQL pages of the setup wizard against a live server. The create-new page
 * validates an administrator login and copies it into the shared setup helper, the credentials
 * page creates a role and two databases, and the already-created page checks that an upgrade can
 * reach both databases. Each test instance gets its own name prefix, so tests don't collide on the
 * shared server. Objects made under that prefix are dropped in a finally block even when an
 * assertion fails. Pages come from the base test's shell and get the shared view attached before
 * any of their commands run.
 */
using System;
using System.IO;
using Npgsql;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.ServerWizard;
using Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew.DatabaseCredentials;
using Xunit;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    /// <summary>
    /// Runs against the PostgreSQL server named by PGHOST, PGPORT, PGUSER and PGPASSWORD
    /// (.ci/run starts one on loopback).
    /// </summary>
    public class PostgreSqlTests : WizardTest
    {
        /// <summary>
        /// Connection settings are read once, when the type initializes, from the standard libpq
        /// variables. An unset PGPORT falls back to 5432, but a set, non-numeric value makes
        /// int.Parse throw during type initialization, which fails every test in the class.
        /// </summary>
        private static readonly string Host = Environment.GetEnvironmentVariable("PGHOST") ?? "localhost";
        private static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("PGPORT") ?? "5432");
        private static readonly string AdminUser = Environment.GetEnvironmentVariable("PGUSER") ?? "postgres";
        private static readonly string AdminPassword = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "";
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, and the first eight are kept, giving
        /// something like "Wizard3f9a1c2b". xUnit creates a new instance for every test, so each
        /// test gets its own prefix, and it holds only letters and digits for the database and role
        /// names built from it.
        /// </summary>
        private readonly string _prefix = "Wizard" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Builds the wizard shell, takes the shell's instance of page type T and attaches the
        /// shared view before handing the page back.
        /// </summary>
        private T Attached<T>() where T : WizardPage
        {
            BuildShell();
            var page = PageOf<T>();
            page.ViewAttached(View);
            return page;
        }

        /// <summary>
        /// Runs a single statement as the administrator on a new connection to the maintenance
        /// database "postgres". The connection closes when the using block ends. It is used for
        /// cleanup, where the connection must not be to a database that is about to be dropped.
        /// </summary>
        private static void Admin(string sql)
        {
            using (var connection = new NpgsqlConnection($"Host={Host};Port={Port};Username={AdminUser};Password={AdminPassword};Database=postgres"))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fills in the server address and administrator login, starts the connection check and
        /// blocks until the status is at or above Success. The callers then assert Error after this
        /// wait, so both finished states must compare at or above Success.
        /// </summary>
        private void UseAdministrator(PostgreSqlSetupCreateNewViewModel page, string password)
        {
            page.Host = Host;
            page.Port = Port;
            page.SqlServerUsername = AdminUser;
            page.SetSqlServerPassword(password);
            page.ValidateSqlServerConnectionCommand.Execute(null);
            WaitFor(() => page.TristateConnectionValidationStatus >= TristateMessageStatus.Success);
        }

        /// <summary>
        /// Sets the database name to the prefix and the role to prefix + "User", runs creation and
        /// waits for it to finish. PageOf hands back the same page on each call, so repeated calls
        /// in one test act on one page, and a page held from an earlier call sees later results.
        /// </summary>
        private PostgreSqlSetupCredentialsViewModel CreateDatabases(string password)
        {
            var page = PageOf<PostgreSqlSetupCredentialsViewModel>();
            page.ViewAttached(View);
            page.DbName = _prefix;
            page.Username = _prefix + "User";
            page.SetPassword(password);
            page.CreateDatabaseConnectionCommand.Execute(null);
            WaitFor(() => page.TristateDatabaseCreationStatus >= TristateMessageStatus.Success);
            return page;
        }

        [Fact]
        public void TheServerLoginIsCheckedBeforeItIsHandedOn()
        {
            var page = Attached<PostgreSqlSetupCreateNewViewModel>();

            // A wrong password must end in Error with message text and must block Apply. Only
            // after a correct retry does Apply pass and copy the host, port and login into the
            // helper.
            UseAdministrator(page, AdminPassword + "wrong");
            Assert.Equal(TristateMessageStatus.Error, page.TristateConnectionValidationStatus);
            Assert.False(string.IsNullOrEmpty(page.ErrorText));
            Assert.False(Apply(page));

            UseAdministrator(page, AdminPassword);
            Assert.Equal(TristateMessageStatus.Success, page.TristateConnectionValidationStatus);
            Assert.True(Apply(page));
            Assert.Equal(Host, CommonSetupHelper.Server);
            Assert.Equal(Port, CommonSetupHelper.ServerPort);
            Assert.Equal(AdminUser, CommonSetupHelper.ServerUsername);
            Assert.Equal(AdminPassword, CommonSetupHelper.ServerPassword);
            Assert.Equal(typeof(PostgreSqlSetupCredentialsViewModel), page.GetNextPage());
        }

        [Fact]
        public void CredentialsCreateTheRoleAndBothDatabasesOnce()
        {
            // The validated administrator login is applied first, so the helper holds it before
            // the credentials page runs.
            UseAdministrator(Attached<PostgreSqlSetupCreateNewViewModel>(), AdminPassword);
            Assert.True(Apply(PageOf<PostgreSqlSetupCreateNewViewModel>()));
            try
            {
                // The password holds ';' and '=', so the connection-string parse further down only
                // returns it whole if it was escaped when written.
                var page = CreateDatabases("user;pass=word");
                Assert.Equal(TristateMessageStatus.Success, page.TristateDatabaseCreationStatus);
                Assert.False(page.DatabaseCredentialsEnabled);

                // Running creation again with the same password still succeeds, and the log
                // reports that the core database already exists, so a repeat run must accept
                // objects that are already there.
                CreateDatabases("user;pass=word");
                Assert.Equal(TristateMessageStatus.Success, page.TristateDatabaseCreationStatus);
                Assert.Contains($"Database '{_prefix}Core' already exists", SetupLogText);

                // The same role with a different password fails, and the credential fields are
                // enabled again for another try.
                CreateDatabases("another password");
                Assert.Equal(TristateMessageStatus.Error, page.TristateDatabaseCreationStatus);
                Assert.True(page.DatabaseCredentialsEnabled);

                // Success with the original password is restored so that Apply writes the settings
                // file.
                CreateDatabases("user;pass=word");
                Assert.True(Apply(page));
                var settings = new DynamicSettings(File.ReadAllText(Path.Combine(CommonSetupHelper.TargetConfigDir, "ManicTimeServerSettings.json")), null);
                Assert.Equal("PostgreSql", settings.GetValue("database.provider"));
                var reports = new NpgsqlConnectionStringBuilder(settings.GetValue("reporting.database.connectionString"));
                Assert.Equal((_prefix + "Reports", _prefix + "User", "user;pass=word"), (reports.Database, reports.Username, reports.Password));
                Assert.Contains("Password=***;", SetupLogText);
                Assert.DoesNotContain("pass=word", SetupLogText);

                // In upgrade mode, the already-created page uses the new role but a report
                // database that doesn't exist, which must fail validation and block Apply.
                var existing = PageOf<PostgreSqlSetupAlreadyCreatedViewModel>();
                CommonSetupHelper.SelectedFeature = FeatureEnum.Upgrade;
                existing.ViewAttached(View);
                existing.Host = Host;
                existing.Port = Port;
                existing.SqlServerUsername = _prefix + "User";
                existing.SetSqlServerPassword("user;pass=word");
                existing.DatabaseName = _prefix + "Core";
                existing.ReportDatabaseName = _prefix + "Missing";
                existing.ValidateSqlServerConnectionCommand.Execute(null);
                WaitFor(() => existing.TristateConnectionValidationStatus >= TristateMessageStatus.Success);
                Assert.Equal(TristateMessageStatus.Error, existing.TristateConnectionValidationStatus);
                Assert.Contains("does not exist", existing.ErrorText);
                Assert.False(Apply(existing));

                // With the real report database the check passes, Apply writes the migration
                // configuration, and the reporting connection string held in the helper must
                // actually open.
                existing.ReportDatabaseName = _prefix + "Reports";
                existing.ValidateSqlServerConnectionCommand.Execute(null);
                WaitFor(() => existing.TristateConnectionValidationStatus == TristateMessageStatus.Success);
                Assert.True(Apply(existing));
                var migration = File.ReadAllText(CommonSetupHelper.MigrationConfigurationPath);
                Assert.Contains("\"provider\": \"PostgreSql\"", migration);
                Assert.Contains($"Database={_prefix}Core;", migration);
                using (var connection = new NpgsqlConnection(CommonSetupHelper.ServerConfiguration.GetValue("reporting.database.connectionString")))
                {
                    connection.Open();
                }
            }
            finally
            {
                // WITH (FORCE) ends any sessions still connected so they can't block the drop. The
                // role goes last because PostgreSQL won't drop a role that still owns a database.
                Admin($"DROP DATABASE IF EXISTS \"{_prefix}Core\" WITH (FORCE)");
                Admin($"DROP DATABASE IF EXISTS \"{_prefix}Reports\" WITH (FORCE)");
                Admin($"DROP ROLE IF EXISTS \"{_prefix}User\"");
            }
        }
    }
}
