/*
 * A wizard page that creates an application login and two PostgreSQL databases, one core and one
 * reports, and then writes their connection settings into the shared setup configuration.
 * OnCreateDatabase checks the inputs and builds an admin connection from the server settings in
 * CommonSetupHelper. It then runs five steps one after another on background threads: create role,
 * create core database, give it to the role, create reports database, give it to the role. The
 * first failure stops the run and sets the status to Error. The page's Action, MoveNext, goes on
 * only after a Success status, and then updates the configuration through ModifyConfigurationFile.
 * The password is not a bound property: it arrives through SetPassword and is pushed back into the
 * view when the view is attached.
 */
using System;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.SetupLogs;
using Npgsql;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew.DatabaseCredentials
{
    public class PostgreSqlSetupCredentialsViewModel : WizardPage
    {
        #region fields

        /// <summary>
        /// Creation status that drives the page's enabled state. The values Working and Success
        /// lock the credential inputs.
        /// </summary>
        private TristateMessageStatus _tristateDatabaseCreationStatus;
        private string _databaseName;
        private string _reportsDatabaseName;
        private string _password;
        private string _username;
        /// <summary>
        /// Base name typed by the user. Each change rebuilds DatabaseName and ReportsDatabaseName
        /// through OnDbNameChanged.
        /// </summary>
        private string _dbName;

        #endregion

        #region properties

        public DelegateCommand CreateDatabaseConnectionCommand { get; private set; }

        public TristateMessageStatus TristateDatabaseCreationStatus
        {
            get { return _tristateDatabaseCreationStatus; }
            set
            {
                if (_tristateDatabaseCreationStatus != value)
                {
                    _tristateDatabaseCreationStatus = value;
                    // Computed properties that depend on the status are notified too, so bindings
                    // read them again on every status change.
                    OnPropertyChanged("TristateDatabaseCreationStatus");
                    OnPropertyChanged("DatabaseCreated");
                    OnPropertyChanged("AdminCredentialsEnabled");
                    OnPropertyChanged("DatabaseCredentialsEnabled");
                }
            }
        }

        public bool DatabaseCredentialsEnabled
        {
            // False only while a creation run is in progress or after it has succeeded, so the
            // names and login can't be edited once the databases exist.
            get { return TristateDatabaseCreationStatus != TristateMessageStatus.Working && TristateDatabaseCreationStatus != TristateMessageStatus.Success; }
        }

        public string DatabaseName
        {
            get { return _databaseName; }
            set
            {
                if (_databaseName != value)
                {
                    _databaseName = value;
                    OnPropertyChanged("DatabaseName");
                }
            }
        }

        public string ReportsDatabaseName
        {
            get { return _reportsDatabaseName; }
            set
            {
                if (_reportsDatabaseName != value)
                {
                    _reportsDatabaseName = value;
                    OnPropertyChanged("ReportsDatabaseName");
                }
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                if (_username != value)
                {
                    _username = value;
                    OnPropertyChanged("Username");
                }
            }
        }

        public string DbName
        {
            get { return _dbName; }
            set
            {
                if (_dbName != value)
                {
                    _dbName = value;
                    OnPropertyChanged("DbName");
                    // Setting the base name overwrites both derived names, so a user's manual edit
                    // to either one is lost when DbName changes again.
                    OnDbNameChanged();
                }
            }
        }

        #endregion

        public PostgreSqlSetupCredentialsViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            // MoveNext becomes the page's Action, and its boolean result reports whether the
            // page's work has finished.
            Action = MoveNext;
            Title = "PostgreSql Setup - Credentials";
            CreateDatabaseConnectionCommand = new DelegateCommand((x) => OnCreateDatabase()) { CanExecute = true};
        }

        private bool MoveNext()
        {
            // Configuration is written only after all five creation steps in OnCreateDatabase have
            // succeeded on this page.
            var databaseCreated = TristateDatabaseCreationStatus == TristateMessageStatus.Success;
            if (!databaseCreated)
            {
                ShowError("Database has not been successfully created yet");
                return false;
            }

            BusyText = "Modifying configuration file";
            // In the upgrade case, ModifyConfigurationFile also writes the migration target
            // settings. BusyText is cleared on both paths, so a failure doesn't leave the page
            // busy.
            if (!ModifyConfigurationFile(CommonSetupHelper.IsUpgrade))
            {
                BusyText = null;
                return false;
            }
            BusyText = null;

            return true;
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // The next page is chosen only on forward navigation. An upgrade goes to Migration,
            // and a fresh setup goes to database structure creation.
            if (!HasMovedBackwards)
                SelectedNextPage = CommonSetupHelper.IsUpgrade ? ServerWizardPages.GetPage(Pages.Migration) : ServerWizardPages.GetPage(Pages.DatabaseStructureCreation);

            // Defaults are applied only on the first attach, so coming back to the page keeps the
            // user's values. Setting DbName to "ManicTime" yields "ManicTimeCore" and
            // "ManicTimeReports".
            if (!isReattached)
            {
                DbName = "ManicTime";
                Username = "ManicTimeUser";
                SetupLog.WriteInfo("Loading completed");
                TristateDatabaseCreationStatus = TristateMessageStatus.Unset;
            }

            // The stored password is written back into the view, because it lives in a field
            // rather than in a bound property. The null-conditional call skips this when no view
            // is found.
            if (_password != null)
            {
                InvokeView<IPostgreSqlSetupCredentialsView>(s =>
                {
                    s?.SetPassword(_password);  
                });
            }
        }

        /// <summary>
        /// Holds the plain password that OnCreateDatabase uses for the new role and that
        /// ModifyConfigurationFile puts into both connection strings.
        /// </summary>
        public void SetPassword(string password)
        {
            _password = password;
        }

        private void OnDbNameChanged()
        {
            DatabaseName = string.Format("{0}Core", DbName);
            ReportsDatabaseName = string.Format("{0}Reports", DbName);
        }

        /// <summary>
        /// Command handler. The status is set to Working first, which locks the inputs. Each early
        /// exit sets Error and clears BusyText, so the page never stays stuck in the busy state.
        /// </summary>
        private async void OnCreateDatabase()
        {
            TristateDatabaseCreationStatus = TristateMessageStatus.Working;
            BusyText = "Creating database";

            // Any non-empty password passes. Only null or an empty string is rejected.
            if (_password == null || _password.Length < 1)
            {
                ShowError("Password is too short.");
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }
            if (string.IsNullOrEmpty(DatabaseName))
            {
                ShowError("Enter core database name.");
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }
            if (string.IsNullOrEmpty(ReportsDatabaseName))
            {
                ShowError("Enter report database name.");
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }
            if (string.IsNullOrEmpty(CommonSetupHelper.Server))
            {
                ShowError("Pick server.");
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            // Connects to the "postgres" maintenance database, because the target databases may
            // not exist yet.
            var connectionBuilder = new NpgsqlConnectionStringBuilder
            {
                Database = "postgres",
                Host = CommonSetupHelper.Server,
                Port = CommonSetupHelper.ServerPort
            };

            // Uses the server admin login unless Windows authentication was chosen. Pooling is off
            // in both branches, so each step opens its own physical connection.
            if (!CommonSetupHelper.DatabaseIsWindowsAuthentication)
            {
                connectionBuilder.Username = CommonSetupHelper.ServerUsername;
                connectionBuilder.Password = CommonSetupHelper.ServerPassword;
                connectionBuilder.IntegratedSecurity = false;
                connectionBuilder.Pooling = false;
            }
            else
            {
                connectionBuilder.IntegratedSecurity = true;
                connectionBuilder.Pooling = false;
            }

            // Each step runs on the thread pool so the UI stays responsive. The order matters: the
            // role must exist before the databases can be given to it as owner.
            var success = await Task.Run(() => CreateSqlLogin(connectionBuilder, Username, _password));

            if (!success)
            {
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            success = await Task.Run(() => CreateSqlDatabase(connectionBuilder, DatabaseName));

            if (!success)
            {
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }
            // Gives the core database to the application login so the login has full rights on it.
            success = await Task.Run(() => AssignLoginToDatabase(connectionBuilder, DatabaseName, Username));

            if (!success)
            {
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            // The reports database gets the same login as its owner.
            success = await Task.Run(() => CreateSqlDatabase(connectionBuilder, ReportsDatabaseName));

            if (!success)
            {
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            success = await Task.Run(() => AssignLoginToDatabase(connectionBuilder, ReportsDatabaseName, Username));

            if (!success)
            {
                TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            // Success is set only after all five steps have passed. It unlocks MoveNext and
            // disables the credential inputs.
            TristateDatabaseCreationStatus = TristateMessageStatus.Success;
            BusyText = null;
        }

        /// <summary>
        /// Doubles each double quote so the value can sit inside a quoted identifier. For example,
        /// My"Db becomes My""Db. A null input returns null.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a SQL string literal. For example,
        /// a'b becomes a''b.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Returns true on success and also when the database already exists (SQLSTATE 42P04), so a
        /// rerun after a partial failure moves past it. An insufficient-privilege error (42501)
        /// sends the wizard back to the previous page.
        /// </summary>
        private bool CreateSqlDatabase(NpgsqlConnectionStringBuilder connectionBuilder, string dbName)
        {
            try
            {
                // The quoted identifier keeps the exact case of the name. In PostgreSQL,
                // CONNECTION LIMIT -1 means no limit.
                var query = $"CREATE DATABASE \"{EscapeIdentifier(dbName)}\" ENCODING = 'UTF8' CONNECTION LIMIT = -1;";
                
                using (var conn = new NpgsqlConnection(connectionBuilder.ConnectionString))
                {
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (PostgresException x) when (x.SqlState == "42P04")
            {
                SetupLog.WriteInfo($@"Database '{dbName}' already exists");
            }
            catch (PostgresException x) when (x.SqlState == "42501")
            {
                ShowError("Provided server login does not meet required permissions (create role, create database)");
                MovePreviousPage();
                return false;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Creates a login role with no superuser, create-database, create-role or replication
        /// rights. If the role already exists (42710), the role is reused only when the given
        /// password actually logs in as it.
        /// </summary>
        private bool CreateSqlLogin(NpgsqlConnectionStringBuilder connectionBuilder, string loginName, string loginPassword)
        {
            try
            {
                // The password is placed in the statement as an escaped literal, and the role name
                // as an escaped quoted identifier.
                var query ="CREATE ROLE \"" + EscapeIdentifier(loginName) + "\" LOGIN PASSWORD '" + EscapeLiteral(loginPassword) + 
                           "' NOSUPERUSER INHERIT NOCREATEDB NOCREATEROLE NOREPLICATION; ";
                
                using (var conn = new NpgsqlConnection(connectionBuilder.ConnectionString))
                {
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (PostgresException x) when (x.SqlState == "42710")
            {
                SetupLog.WriteInfo($@"User '{loginName}' already exists");
                // confirm password
                var exception = CheckUserPassword(connectionBuilder, loginName, loginPassword);
                if (exception != null)
                {
                    ShowError(exception);
                    return false;
                }
            }
            catch (PostgresException x) when (x.SqlState == "42501")
            {
                ShowError("Provided server login does not meet required permissions (create role, create database)");
                MovePreviousPage();
                return false;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the failure instead of throwing so the caller can show it; null means the login
        /// worked. The admin connection settings are copied (host, port, the postgres database,
        /// pooling off), and only the credentials are replaced with the role's credentials.
        /// </summary>
        private Exception CheckUserPassword(NpgsqlConnectionStringBuilder connectionBuilder, string loginName, string loginPassword)
        {
            try
            {
                var checkConnectionBuilder = new NpgsqlConnectionStringBuilder(connectionBuilder.ConnectionString);
                checkConnectionBuilder.Username = loginName;
                checkConnectionBuilder.Password = loginPassword;
                // Integrated security is turned off so the check uses the given role name and
                // password even when the admin connection used Windows authentication.
                checkConnectionBuilder.IntegratedSecurity = false;
                
                using (var conn = new NpgsqlConnection(checkConnectionBuilder.ConnectionString))
                {
                    conn.Open();
                }                
            }
            catch (Exception ex)
            {
                return ex;
            }

            return null;
        }

        /// <summary>
        /// Makes the login the owner of the given database. The error handling follows the same
        /// pattern as the other creation steps: 42501 sends the wizard back, and any other
        /// exception is shown and returns false.
        /// </summary>
        private bool AssignLoginToDatabase(NpgsqlConnectionStringBuilder connectionBuilder, string dbName, string loginName)
        {
            try
            {
                var query = $"ALTER DATABASE \"{EscapeIdentifier(dbName)}\" OWNER TO \"{EscapeIdentifier(loginName)}\";";

                using (var conn = new NpgsqlConnection(connectionBuilder.ConnectionString))
                {
                    conn.Open();
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = query;
                    cmd.ExecuteNonQuery();
                    conn.Dispose();
                }
            }
            catch (PostgresException x) when (x.SqlState == "42710")
            {
                SetupLog.WriteInfo($@"User '{loginName}' already exists");
            }
            catch (PostgresException x) when (x.SqlState == "42501")
            {
                ShowError("Provided server login does not meet required permissions (create role, create database)");
                MovePreviousPage();
                return false;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds connection strings for the core and reports databases with the application login,
        /// not the admin login. An upgrade also records the core connection as the migration
        /// target. The server configuration entries are always updated in memory but saved here
        /// only for a fresh setup. Any exception is shown, and the method returns false.
        /// </summary>
        private bool ModifyConfigurationFile(bool isUpgrade)
        {
            var connection = new NpgsqlConnectionStringBuilder { Host = CommonSetupHelper.Server, Port = CommonSetupHelper.ServerPort, Database = DatabaseName, Username = Username, Password = _password }.ConnectionString;
            var reportsConnection = new NpgsqlConnectionStringBuilder { Host = CommonSetupHelper.Server, Port = CommonSetupHelper.ServerPort, Database = ReportsDatabaseName, Username = Username, Password = _password }.ConnectionString;
            const string provider = "PostgreSql";

            try
            {
                if (isUpgrade)
                {
                    // Creates empty migration settings if none were loaded. Errors from the
                    // settings object go to the application log.
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings ?? new Infrastructure.Settings.DynamicSettings(err => ApplicationLog.WriteError(err));
                    // Update's result is assigned back each time, so each entry is added to the
                    // settings object left by the previous call.
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.provider", provider);
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.connectionString", connection);
                    // The migration settings are saved to their own path before the upgrade
                    // provider and connection string are recorded for later pages.
                    CommonSetupHelper.SaveConfiguration(CommonSetupHelper.MigrationConfigurationPath, CommonSetupHelper.MigrationSettings);

                    CommonSetupHelper.UpgradeProvider = provider;
                    CommonSetupHelper.UpgradeConnectionString = connection;
                }

                // The core and reporting sections use the same provider but separate connection
                // strings and database names.
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.provider", provider);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.connectionString", connection);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.name", DatabaseName);

                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.provider", provider);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.connectionString", reportsConnection);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.name", ReportsDatabaseName);
                
                // In an upgrade, the server configuration changes stay in memory only and are not
                // saved by this method.
                if (!isUpgrade)
                {
                    CommonSetupHelper.SaveServerConfiguration();
                }

                // Masks the password before logging. Everything after "Password=" is replaced with
                // ***. For example, "...;Password=abc" is logged as "...;Password=***;". If the
                // marker is missing, the string is logged as is.
                var index = connection.LastIndexOf("Password=", StringComparison.InvariantCulture);

                SetupLog.WriteInfo($"Set configuration entry [database.provider=\"{provider}\"]");
                SetupLog.WriteInfo("Set configuration entry [database.connectionString=\"{0}\"]",
                    index > 0 ? connection.Substring(0, index + "Password=".Length) + @"***;" : connection);
                SetupLog.WriteInfo($"Set configuration entry [database.name=\"{DatabaseName}\"]");

                // The same password masking is applied to the reports connection string before it
                // is logged.
                index = reportsConnection.LastIndexOf("Password=", StringComparison.InvariantCulture);

                SetupLog.WriteInfo($"Set configuration entry [target.provider=\"{provider}\"]");
                SetupLog.WriteInfo("Set configuration entry [target.connectionString=\"{0}\"]",
                    index > 0 ? reportsConnection.Substring(0, index + "Password=".Length) + @"***;" : reportsConnection);
                SetupLog.WriteInfo($"Set configuration entry [database.name=\"{ReportsDatabaseName}\"]");

            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }

            return true;
        }
    }
}
