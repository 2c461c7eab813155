/*
 * Drives a wizard page that creates the core and reports SQL Server databases plus a SQL login for
 * them, then writes their connection settings into the setup configuration. The user enters a base
 * name, which derives both database names, and a password. The create command checks these inputs,
 * opens an SMO connection to the server chosen earlier in the wizard, and then creates the
 * databases, the login and the users on background tasks, one after another.
 * TristateDatabaseCreationStatus records how that run went and decides which inputs are editable.
 * Moving to the next page is allowed only after a Success state, and it then stores the connection
 * strings in CommonSetupHelper's migration and server configuration.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.SetupLogs;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;


namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew.DatabaseCredentials
{
    public class SqlSetupCredentialsViewModel : WizardPage
    {
        TristateMessageStatus _tristateDatabaseCreationStatus;
        string _databaseName;
        string _reportsDatabaseName;
        /// <summary>
        /// Filled only through SetPassword, which raises no change notification; it stays null
        /// until then, and OnCreateDatabase treats null as too short.
        /// </summary>
        string _password;
        string _username;
        /// <summary>
        /// Base name from which both database names are derived; setting DbName overwrites any
        /// names typed directly into DatabaseName or ReportsDatabaseName.
        /// </summary>
        string _dbName;

        public DelegateCommand CreateDatabaseConnectionCommand { get; private set; }

        public TristateMessageStatus TristateDatabaseCreationStatus
        {
            get { return _tristateDatabaseCreationStatus; }
            set
            {
                if (_tristateDatabaseCreationStatus == value)
                    return;
                _tristateDatabaseCreationStatus = value;
                OnPropertyChanged(nameof(TristateDatabaseCreationStatus));
                // Properties computed from the status are notified here by string name, so
                // renaming any of them means renaming these strings too.
                OnPropertyChanged("DatabaseCreated");
                OnPropertyChanged("AdminCredentialsEnabled");
                OnPropertyChanged("DatabaseCredentialsEnabled");
            }
        }

        public bool DatabaseCredentialsEnabled
        {
            // Inputs are locked while creation runs and after it succeeds, so the names and
            // password that MoveNext writes to the configuration match what was created; Unset and
            // Error leave them editable.
            get { return TristateDatabaseCreationStatus != TristateMessageStatus.Working && TristateDatabaseCreationStatus != TristateMessageStatus.Success; }
        }

        public string DatabaseName
        {
            get { return _databaseName; }
            set
            {
                if (_databaseName == value)
                    return;
                _databaseName = value;
                OnPropertyChanged(nameof(DatabaseName));
            }
        }

        public string ReportsDatabaseName
        {
            get { return _reportsDatabaseName; }
            set
            {
                if (_reportsDatabaseName == value)
                    return;
                _reportsDatabaseName = value;
                OnPropertyChanged(nameof(ReportsDatabaseName));
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                if (_username == value)
                    return;
                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        public string DbName
        {
            get { return _dbName; }
            set
            {
                if (_dbName == value)
                    return;
                _dbName = value;
                OnPropertyChanged(nameof(DbName));
                // Runs after the DbName notification; for example, DbName "Foo" yields
                // DatabaseName "FooCore" and ReportsDatabaseName "FooReports".
                OnDbNameChanged();
            }
        }

        public SqlSetupCredentialsViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            // The wizard calls MoveNext when advancing, and a false result keeps the user on this
            // page.
            Action = MoveNext;
            Title = "MsSql Setup - Credentials";
            // The command can always run; a repeat run after an error reuses databases, logins and
            // users that already exist instead of failing on them.
            CreateDatabaseConnectionCommand = new DelegateCommand(x => OnCreateDatabase()) {CanExecute = true};
        }

        bool MoveNext()
        {
            // Creation must have finished successfully before the configuration is written,
            // because the connection strings point at the new databases and login.
            if (TristateDatabaseCreationStatus != TristateMessageStatus.Success)
            {
                ShowError("Database has not been successfully created yet");
                return false;
            }
            BusyText = "Modifying configuration file";
            // BusyText is cleared on both outcomes; ModifyConfigurationFile has already shown its
            // own error on failure.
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

            // Upgrades continue to the Migration page and new installs continue to
            // DatabaseStructureCreation; the choice is skipped after the user has moved backwards.
            if (!HasMovedBackwards)
                SelectedNextPage = CommonSetupHelper.IsUpgrade ? ServerWizardPages.GetPage(Pages.Migration) : ServerWizardPages.GetPage(Pages.DatabaseStructureCreation);

            if (!isReattached)
            {
                // Defaults are applied only on the first attach, so a reattached view keeps the
                // user's edits; setting DbName also fills both database names.
                DbName = "ManicTime";
                Username = "ManicTimeUser";

                SetupLog.WriteInfo("Loading completed");

                TristateDatabaseCreationStatus = TristateMessageStatus.Unset;
            }

            // The password is not bound like the other fields, so it is pushed back into a
            // reattached view explicitly.
            if (_password != null)
                this.InvokeView<ISqlSetupCredentialsView>(s => s.SetPassword(_password));
        }

        public void SetPassword(string password)
        {
            _password = password;
        }

        void OnDbNameChanged()
        {
            DatabaseName = $"{DbName}Core";
            ReportsDatabaseName = $"{DbName}Reports";
        }

        private async void OnCreateDatabase()
        {
            TristateDatabaseCreationStatus = TristateMessageStatus.Working;
            BusyText = "Creating database";

            // Checks run in order (password of at least 8 characters, core name, reports name,
            // server) and only the first failure is shown; each failing branch turns Working into
            // Error and clears BusyText.
            if (_password == null || _password.Length < 8)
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

            // Declared outside the try so the finally block can disconnect it even when a step
            // fails.
            Server server = null;
            try
            {
                // With NoAutoDisconnect and a non-pooled connection, one physical connection stays
                // open across all the SMO calls below until the explicit Disconnect in finally.
                var serverConnection = new ServerConnection(CommonSetupHelper.Server)
                {
                    AutoDisconnectMode = AutoDisconnectMode.NoAutoDisconnect,
                    NonPooledConnection = true
                };

                server = new Server(serverConnection);

                // With Windows authentication the connection keeps integrated security; otherwise
                // it switches to the SQL credentials entered earlier in the wizard.
                if (!CommonSetupHelper.DatabaseIsWindowsAuthentication)
                {
                    server.ConnectionContext.LoginSecure = false;
                    server.ConnectionContext.Login = CommonSetupHelper.ServerUsername;
                    server.ConnectionContext.Password = CommonSetupHelper.ServerPassword;
                }

                // Each step runs on the thread pool so the page stays responsive. The steps run in
                // sequence and the first false result stops the rest. Each helper has already
                // shown its own error, so only the status is set here, and finally still
                // disconnects and clears BusyText.
                if (await Task.Run(() => CreateSqlDatabase(server, DatabaseName)) == false)
                {
                    TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                    return;
                }

                if (await Task.Run(() => CreateSqlDatabase(server, ReportsDatabaseName)) == false)
                {
                    TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                    return;
                }

                if (await Task.Run(() => CreateSqlLogin(server)) == false)
                {
                    TristateDatabaseCreationStatus = TristateMessageStatus.Error;
                    return;
                }

            }
            finally
            {
                server?.ConnectionContext?.Disconnect();
                BusyText = null;
            }

            // Reached only when all three steps returned true, since every failure path above
            // returns early.
            TristateDatabaseCreationStatus = TristateMessageStatus.Success;
        }

        private bool CreateSqlDatabase(Server server, string dbName)
        {
            try
            {
                // The SMO collection indexer returns null for an unknown name, so an existing
                // database is reused as it is and left unchanged.
                Database db = server.Databases[dbName];
                if (db == null)
                {
                    db = new Database(server, dbName);
                    db.Create();
                    SetupLog.WriteInfo("Created new database '{0}'", db.Name);
                }
                else
                {
                    SetupLog.WriteInfo("Database '{0}' already exists", db.Name);
                }
            }
            catch (Exception exc)
            {
                // Any SMO failure is shown to the user and turned into false; OnCreateDatabase
                // then sets the Error status.
                ShowError(exc);
                return false;
            }

            return true;
        }

        private bool CreateSqlLogin(Server server)
        {
            try
            {
                Login login;
                // An existing login is reused and enabled if it is disabled, but its password is
                // not changed, so the entered password must match it; the second connection below
                // checks that.
                if (server.Logins.Contains(Username))
                {
                    login = server.Logins[Username];
                    if (login.IsDisabled)
                        login.Enable();
                    SetupLog.WriteInfo("Server Login '{0}' exists", login.Name);
                }
                else
                {
                    // A new login uses SQL authentication with master as its default database and
                    // gets the entered password.
                    login = new Login(server, Username) { DefaultDatabase = "master", LoginType = LoginType.SqlLogin };
                    login.Create(_password, LoginCreateOptions.None);
                    login.Enable();
                    SetupLog.WriteInfo("Created new Server Login '{0}'", login.Name);
                }

                // A second connection authenticates as the login itself, both to prove the
                // password and to check database ownership from that login's point of view.
                Server checkPasswordServer = null;
                try
                {
                    var serverConnection = new ServerConnection(CommonSetupHelper.Server)
                    {
                        AutoDisconnectMode = AutoDisconnectMode.NoAutoDisconnect,
                        NonPooledConnection = true
                    };

                    checkPasswordServer = new Server(serverConnection);

                    // using sql login
                    checkPasswordServer.ConnectionContext.LoginSecure = false;
                    checkPasswordServer.ConnectionContext.Login = Username;

                    checkPasswordServer.ConnectionContext.Password = _password;

                    try
                    {
                        // select db using sql login credentials
                        checkPasswordServer.Databases["master"].IsMember("db_owner");
                    }
                    catch (ConnectionFailureException e) when ((e.InnerException as SqlException)?.Number == 18456)
                    {
                        // Only a failure whose inner SqlException has number 18456 is reported as
                        // a wrong password; any other exception reaches the outer catch and is
                        // shown as is, and finally still disconnects.
                        ShowError($"Password for login {Username} is incorrect.");
                        return false;
                    }

                    foreach (string dbName in new[] { DatabaseName, ReportsDatabaseName })
                    {
                        // Looked up through the admin connection; both databases exist at this
                        // point only because OnCreateDatabase runs CreateSqlDatabase for each of
                        // them before this method.
                        Database db = server.Databases[dbName];
                        User user;

                        if (!db.Users.Contains(Username))
                        {
                            // The new user is mapped to the login's name, which ties the
                            // per-database user to the server login created or reused above.
                            user = new User(db, Username)
                            {
                                UserType = UserType.SqlUser,
                                Login = login.Name
                            };
                            user.Create();
                            SetupLog.WriteInfo("Created new Database User '{0}'", user.Name);
                        }
                        else
                        {
                            user = db.Users[Username];
                            SetupLog.WriteInfo("Database User '{0}' already exists", user.Name);
                        }

                        // IsDbOwner is read through the login's own connection, so it reflects
                        // that login's membership; the role is added only when it is missing,
                        // which lets repeated runs pass without duplicates.
                        if (!checkPasswordServer.Databases[dbName].IsDbOwner)
                        {
                            user.AddToRole("db_owner");
                            SetupLog.WriteInfo("Assigned User '{0}' to db_owner role of database '{1}'", user.Name, db.Name);
                        }
                    }
                }
                finally
                {
                    // Closes only the check connection; OnCreateDatabase disconnects the admin
                    // connection.
                    checkPasswordServer?.ConnectionContext.Disconnect();
                }
            }
            catch (Exception exc)
            {
                ShowError(exc);
                return false;
            }

            return true;
        }


        private bool ModifyConfigurationFile(bool isUpgrade)
        {
            // Both strings use SQL authentication with the page's login, however the admin
            // connection signed in, and differ only in InitialCatalog; the builder escapes the
            // values.
            string connectionString = new SqlConnectionStringBuilder { DataSource = CommonSetupHelper.Server, InitialCatalog = DatabaseName, UserID = Username, Password = _password }.ConnectionString;
            string reportsConnectionString = new SqlConnectionStringBuilder { DataSource = CommonSetupHelper.Server, InitialCatalog = ReportsDatabaseName, UserID = Username, Password = _password }.ConnectionString;

            string provider = "MsSql";
            try
            {
                if (isUpgrade)
                {
                    // Update's result is assigned back each time, so dropping the assignment would
                    // lose the change; missing migration settings are created first, with errors
                    // sent to the application log.
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings ?? new DynamicSettings(err => ApplicationLog.WriteError(err));
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.provider", provider);
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.connectionString", connectionString);
                    // For upgrades the migration settings are saved at once, and the provider and
                    // connection string are also kept on CommonSetupHelper.
                    CommonSetupHelper.SaveConfiguration(CommonSetupHelper.MigrationConfigurationPath, CommonSetupHelper.MigrationSettings);

                    CommonSetupHelper.UpgradeProvider = provider;
                    CommonSetupHelper.UpgradeConnectionString = connectionString;
                }


                // save ServerConfiguration so that we are able to connect to correct database
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.provider", provider);
                // Each Update result replaces ServerConfiguration, the same pattern as the
                // migration settings above.
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.connectionString", connectionString);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.name", DatabaseName);

                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.provider", provider);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.connectionString", reportsConnectionString);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.name", ReportsDatabaseName);

                // The server configuration is written to disk only for new installs; for upgrades
                // this method only changes it in memory.
                if (!isUpgrade)
                {
                    CommonSetupHelper.SaveServerConfiguration();
                }

                // The connection string always contains "Password=", so the index is positive and
                // everything after the key is masked as "***;". For example,
                // "...User ID=u;Password=secret123" is logged as "...User ID=u;Password=***;". Keep
                // this masking if the string layout changes, or the password ends up in the setup log.
                int passwordIndex = connectionString.LastIndexOf("Password=", StringComparison.InvariantCulture);
                SetupLog.WriteInfo("Set configuration entry [database.provider=\"MsSql\"]");
                SetupLog.WriteInfo("Set configuration entry [database.connectionString=\"{0}\"]",
                    passwordIndex > 0 ? connectionString.Substring(0, passwordIndex + "Password=".Length) + "***;" : connectionString);
                SetupLog.WriteInfo($"Set configuration entry [database.name=\"{DatabaseName}\"]");

                // The reports connection string gets the same masking before it is logged.
                passwordIndex = reportsConnectionString.LastIndexOf("Password=", StringComparison.InvariantCulture);
                SetupLog.WriteInfo("Set configuration entry [target.provider=\"MsSql\"]");
                SetupLog.WriteInfo("Set configuration entry [target.connectionString=\"{0}\"]",
                    passwordIndex > 0 ? reportsConnectionString.Substring(0, passwordIndex + "Password=".Length) + "***;" : reportsConnectionString);
                SetupLog.WriteInfo($"Set configuration entry [database.name=\"{ReportsDatabaseName}\"]");
            }
            catch (Exception exc)
            {
                // Any failure while updating or saving is shown and returns false, so MoveNext
                // keeps the wizard on this page.
                ShowError(exc);
                return false;
            }

            return true;
        }
    }
}
