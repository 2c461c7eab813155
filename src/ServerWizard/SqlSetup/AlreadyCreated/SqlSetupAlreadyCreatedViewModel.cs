/*
 * Wizard page for an existing SQL Server database pair, core and reports: it offers server,
 * authentication, credentials and database names, checks that both databases can be reached, then
 * writes the connection settings into shared configuration. On first attach OnViewAttached fills
 * defaults and loads the server list from the SQL preloader, while the view feeds the password in
 * through SetSqlServerPassword. The validate command runs ValidateSqlServerConnection, whose
 * outcome lives in TristateConnectionValidationStatus. MoveNext refuses to continue unless that
 * status is Success, then calls ModifyConfigurationFile, which in upgrade mode also fills
 * migration settings and leaves the server configuration unsaved.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.AlreadyCreated
{
    public class SqlSetupAlreadyCreatedViewModel : WizardPage
    {
        /// <summary>
        /// Chosen from the injected preloaders in the constructor; its AwaitResult supplies the
        /// rows of discovered servers.
        /// </summary>
        private readonly SqlDataPreloader _sqlDataPreloader;
        private ObservableCollection<ServerDisplayItem> _serverList;
        private ServerDisplayItem _selectedServer;
        private string _selectedServerText;
        private string[] _authenticationOptions;
        private string _selectedAuthenticationOption;
        private bool _isServerListLoaded;
        /// <summary>
        /// Kept only as a field, not a bindable property; it is null until the view reports a first
        /// password edit.
        /// </summary>
        private string _sqlServerPassword;
        private string _sqlServerUsername;
        private string _databaseName;
        private string _reportDatabaseName;
        private bool _windowsAuthenticationWarningVisible;
        /// <summary>
        /// Working while a check runs, then Error or Success; MoveNext accepts only Success.
        /// </summary>
        private TristateMessageStatus _tristateConnectionValidationStatus;

        public DelegateCommand ValidateSqlServerConnectionCommand { get; private set; }

        public ObservableCollection<ServerDisplayItem> ServerList
        {
            get { return _serverList; }
            set
            {
                if (_serverList == value) return;
                _serverList = value;
                OnPropertyChanged("ServerList");
            }
        }

        public ServerDisplayItem SelectedServer
        {
            get { return _selectedServer; }
            set
            {
                // Items are compared by Key, so a different instance with an equal Key is ignored
                // and the old instance stays selected; setting null while the current item's Key
                // is null is ignored too.
                if (_selectedServer?.Key == value?.Key) return;
                _selectedServer = value;
                OnPropertyChanged("SelectedServer");
            }
        }

        public string SelectedServerText
        {
            get { return _selectedServerText; }
            set
            {
                if (_selectedServerText == value) return;
                _selectedServerText = value;
                OnPropertyChanged("SelectedServerText");
            }
        }

        /// <summary>
        /// The selected item's Key wins over typed text. For example, the item ".\SQLEXPRESS
        /// (local, sql name SQLEXPRESS)" yields ".\SQLEXPRESS", while the "(Loading)" placeholder
        /// yields an empty string because its Key is empty, not null.
        /// </summary>
        public string ServerChoice => SelectedServer?.Key ?? SelectedServerText;

        public string[] AuthenticationOptions
        {
            get { return _authenticationOptions; }
            set
            {
                if (_authenticationOptions == value) return;
                _authenticationOptions = value;
                OnPropertyChanged("AuthenticationOptions");
            }
        }

        public string SelectedAuthenticationOption
        {
            get { return _selectedAuthenticationOption; }
            set
            {
                if (_selectedAuthenticationOption == value) return;
                _selectedAuthenticationOption = value;
                OnPropertyChanged("SelectedAuthenticationOption");
                // IsWindowsAuthentication is derived from this value, so bindings on it must be
                // told as well.
                OnPropertyChanged("IsWindowsAuthentication");
            }
        }

        /// <summary>
        /// Exact match with the first entry of AuthenticationOptions; null or any other text means
        /// SQL Server authentication.
        /// </summary>
        public bool IsWindowsAuthentication => SelectedAuthenticationOption == "Windows Authentication";

        public bool IsServerListLoaded
        {
            get { return _isServerListLoaded; }
            set
            {
                if (_isServerListLoaded == value) return;
                _isServerListLoaded = value;
                OnPropertyChanged("IsServerListLoaded");
            }
        }

        public string SqlServerUsername
        {
            get { return _sqlServerUsername; }
            set
            {
                if (_sqlServerUsername == value) return;
                _sqlServerUsername = value;
                OnPropertyChanged("SqlServerUsername");
            }
        }

        public string DatabaseName
        {
            get { return _databaseName; }
            set
            {
                if (_databaseName == value) return;
                _databaseName = value;
                OnPropertyChanged("DatabaseName");
            }
        }

        public string ReportDatabaseName
        {
            get { return _reportDatabaseName; }
            set
            {
                if (_reportDatabaseName == value) return;
                _reportDatabaseName = value;
                OnPropertyChanged("ReportDatabaseName");
            }
        }

        public bool WindowsAuthenticationWarningVisible
        {
            get { return _windowsAuthenticationWarningVisible; }
            set
            {
                if (_windowsAuthenticationWarningVisible == value) return;
                _windowsAuthenticationWarningVisible = value;
                OnPropertyChanged("WindowsAuthenticationWarningVisible");
            }
        }

        public TristateMessageStatus TristateConnectionValidationStatus
        {
            get { return _tristateConnectionValidationStatus; }
            set
            {
                if (_tristateConnectionValidationStatus == value) return;
                _tristateConnectionValidationStatus = value;
                OnPropertyChanged("TristateConnectionValidationStatus");
            }
        }

        public SqlSetupAlreadyCreatedViewModel(SetupLogs.SetupLog setupLog, IDataPreloader[] preloaders)
        {
            // Single throws unless exactly one preloader has this exact runtime type; a subclass
            // of SqlDataPreloader would not match.
            _sqlDataPreloader = preloaders.Single(x => x.GetType() == typeof(SqlDataPreloader)) as SqlDataPreloader;
            SetupLog = setupLog;

            Action = MoveNext;
            Title = "MsSql Setup - Database already created";

            // CanExecute is fixed to true, so the command can always run; all input checks happen
            // inside ValidateSqlServerConnection.
            ValidateSqlServerConnectionCommand = new DelegateCommand(x => ValidateSqlServerConnection()) { CanExecute = true };
        }

        private bool MoveNext()
        {
            // make a configuration file
            if (TristateConnectionValidationStatus != TristateMessageStatus.Success)
            {
                ShowError("Server connection has not been successfully validated yet");
                return false;
            }

            // BusyText is set around the synchronous configuration write and cleared on both
            // outcomes, so the busy state never outlives this call.
            BusyText = "Modifying configuration file";
            if (!ModifyConfigurationFile(CommonSetupHelper.IsUpgrade))
            {
                BusyText = null;
                return false;
            }
            BusyText = null;
            return true;
        }

        protected override async void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);
            
            // Upgrades go on to migration, new installs to structure creation; this is skipped
            // when moving backwards, which keeps the previous choice.
            if (!HasMovedBackwards) SelectedNextPage = CommonSetupHelper.IsUpgrade ? ServerWizardPages.GetPage(Pages.Migration) : ServerWizardPages.GetPage(Pages.DatabaseStructureCreation);

            // Defaults and the server list are set only when not moving backwards, so values
            // entered earlier remain when returning to this page.
            if (!HasMovedBackwards)
            {
                AuthenticationOptions = new[] { "Windows Authentication", "SQL Server Authentication" };
                SelectedAuthenticationOption = "SQL Server Authentication";
                DatabaseName = "ManicTimeCore";
                ReportDatabaseName = "ManicTimeReports";
                SqlServerUsername = "ManicTimeUser";

                IsServerListLoaded = false;
                SetupLog.WriteInfo("Loading available server list ...");
                // A placeholder entry is shown and selected while the preloader's result is
                // awaited.
                ServerList = new ObservableCollection<ServerDisplayItem>(new[] { new ServerDisplayItem("(Loading)", string.Empty) });
                SelectedServer = ServerList.LastOrDefault();

                EnumerableRowCollection<DataRow> enumServers;
                try
                {
                    // If the preloader fails, the error is shown and the page keeps the
                    // placeholder with IsServerListLoaded false, and the password refill below is
                    // skipped.
                    enumServers = (EnumerableRowCollection<DataRow>)await _sqlDataPreloader.AwaitResult();
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                    return;
                }

                // With no rows found, two local choices are offered instead and the last one,
                // ".\SQLEXPRESS", is selected; the validation status is left as it was.
                if (enumServers == null || !enumServers.Any())
                {
                    ServerList.Clear();
                    ServerList.Add(new ServerDisplayItem(". (local, SQL default instance)", "."));
                    ServerList.Add(new ServerDisplayItem(@".\SQLEXPRESS (local, sql name SQLEXPRESS)", @".\SQLEXPRESS"));
                    SelectedServer = ServerList.LastOrDefault();
                    IsServerListLoaded = true;
                    SetupLog.WriteInfo("Loading servers found no matches");
                    return;
                }

                // The first column of each row is taken as the server name; a non-string value
                // becomes null through "as". The query is lazy and runs inside Each, after the
                // list is cleared.
                var names = enumServers.Select(s => s[0] as string);
                ServerList.Clear();
                names.Each(s => ServerList.Add(new ServerDisplayItem(s, s)));
                SelectedServer = ServerList.LastOrDefault();
                IsServerListLoaded = true;
                SetupLog.WriteInfo("Loading completed");

                // Only this path resets the status to Unset; the fallback and failure paths above
                // return before reaching it.
                TristateConnectionValidationStatus = TristateMessageStatus.Unset;
            }

            // Runs on every attach, including after moving backwards, writing the remembered
            // password into the view's password box when one has been reported.
            if (_sqlServerPassword != null)
            {
                this.InvokeView<ISqlSetupAlreadyCreatedView>((s) =>
                {
                    if (s != null) s.SetSqlServerPassword(_sqlServerPassword);
                });
            }
        }

        public void SetSqlServerPassword(string sqlServerPassword)
        {
            _sqlServerPassword = sqlServerPassword;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure; each failure shows a message,
        /// sets Error and clears BusyText before returning.
        /// </summary>
        private async void ValidateSqlServerConnection()
        {
            WindowsAuthenticationWarningVisible = false;
            TristateConnectionValidationStatus = TristateMessageStatus.Working;

            BusyText = "Validating connection";

            if (!IsWindowsAuthentication)
            {
                // Applies only to SQL Server authentication: "abc12345" (8 characters) passes,
                // while "abc1234" (7) or a null password fails.
                if (string.IsNullOrEmpty(_sqlServerPassword) || _sqlServerPassword.Length < 8)
                {
                    ShowError("Password is too short.");
                    TristateConnectionValidationStatus = TristateMessageStatus.Error;
                    BusyText = null;
                    return;
                }

                if (string.IsNullOrEmpty(SqlServerUsername))
                {
                    ShowError("Username can't be empty.");
                    TristateConnectionValidationStatus = TristateMessageStatus.Error;
                    BusyText = null;
                    return;
                }
            }

            // The typed text is checked even when a list item is selected, because ServerChoice
            // prefers the selected item's key.
            if (string.IsNullOrEmpty(SelectedServerText) || SelectedServerText == "(Loading)")
            {
                ShowError("Pick server.");
                TristateConnectionValidationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            if (string.IsNullOrEmpty(DatabaseName))
            {
                ShowError("Enter core database name.");
                TristateConnectionValidationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            // Both database names are required because both databases are opened during the check
            // below.
            if (string.IsNullOrEmpty(ReportDatabaseName))
            {
                ShowError("Enter report database name.");
                TristateConnectionValidationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            // Declared outside the try so the finally block can disconnect whatever was created.
            Server server = null;
            try
            {
                // A non-pooled connection that is not dropped automatically stays open across both
                // database checks and is closed explicitly in the finally block.
                ServerConnection smoCon = new ServerConnection(ServerChoice)
                {
                    NonPooledConnection = true,
                    AutoDisconnectMode = AutoDisconnectMode.NoAutoDisconnect
                };
                server = new Server(smoCon);

                // Turning LoginSecure off makes SMO use the given login and password; for Windows
                // authentication the connection keeps its default integrated login.
                if (!IsWindowsAuthentication)
                {
                    server.ConnectionContext.LoginSecure = false;
                    server.ConnectionContext.Login = SqlServerUsername;
                    server.ConnectionContext.Password = _sqlServerPassword;
                }

                SetupLog.WriteInfo("Validating connection to server '{0}' ...", server.ConnectionContext.ServerInstance);
                SetupLog.WriteInfo("Validating connection to database '{0}' ...", DatabaseName);

                // VerifyDatabase runs on the thread pool so the UI stays responsive; an early
                // return still runs the finally block, so the connection closes and BusyText
                // clears.
                if (await Task.Run(() => !VerifyDatabase(server, DatabaseName)))
                {
                    TristateConnectionValidationStatus = TristateMessageStatus.Error;
                    return;
                }

                SetupLog.WriteInfo("Validating connection to database '{0}' ...", ReportDatabaseName);

                // The report database is checked over the same open connection, and only after the
                // core database passed.
                if (await Task.Run(() => !VerifyDatabase(server, ReportDatabaseName)))
                {
                    TristateConnectionValidationStatus = TristateMessageStatus.Error;
                    return;
                }

                // The Windows authentication warning appears only after both checks succeed with
                // Windows authentication.
                if (IsWindowsAuthentication) { WindowsAuthenticationWarningVisible = true; }
                TristateConnectionValidationStatus = TristateMessageStatus.Success;
            }
            finally
            {
                server?.ConnectionContext.Disconnect();
                BusyText = null;
            }
            // Reached only after both checks succeeded, because every failure path returns inside
            // the try.
            SetupLog.WriteInfo("Validation successful", DatabaseName);
        }

        /// <summary>
        /// A missing database gives a null entry rather than an exception; running a trivial query
        /// then confirms that the login can actually use the database. Any exception is shown and
        /// reported as false.
        /// </summary>
        private bool VerifyDatabase(Server server, string dbName)
        {
            try
            {
                var databaseToCheck = server.Databases[dbName];
                if (databaseToCheck == null)
                {
                    ShowError("Database does not exist");
                    return false;
                }
                databaseToCheck.ExecuteWithResults("select db_name()");
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return false;
            }
            return true;
        }

        private bool ModifyConfigurationFile(bool isUpgrade)
        {
            // For Windows authentication, ".\SQLEXPRESS" and "ManicTimeCore" give
            // "Server=.\SQLEXPRESS; Database=ManicTimeCore; Trusted_Connection=True;". Otherwise
            // SqlConnectionStringBuilder builds the string with Data Source, Initial Catalog, User
            // ID and Password keys, quoting values where needed.
            string connectionString = IsWindowsAuthentication
                ? $"Server={ServerChoice}; Database={DatabaseName}; Trusted_Connection=True;"
                : new SqlConnectionStringBuilder { DataSource = ServerChoice, InitialCatalog = DatabaseName, UserID = SqlServerUsername, Password = _sqlServerPassword }.ConnectionString;

            // Same server and credentials as the core database; only the database name differs.
            string reportConnectionString = IsWindowsAuthentication
                ? $"Server={ServerChoice}; Database={ReportDatabaseName}; Trusted_Connection=True;"
                : new SqlConnectionStringBuilder { DataSource = ServerChoice, InitialCatalog = ReportDatabaseName, UserID = SqlServerUsername, Password = _sqlServerPassword }.ConnectionString;

            // One provider value is written for the core database, the reporting database and the
            // migration target alike.
            const string provider = "MsSql";

            try
            {
                if (isUpgrade)
                {
                    // set migration-settings
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings ?? new DynamicSettings(err => ApplicationLog.WriteError(err));
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.provider", provider);
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.connectionString", connectionString);
                    // The migration file is saved right away, and the provider and connection
                    // string are also kept on CommonSetupHelper for the later upgrade pages.
                    CommonSetupHelper.SaveConfiguration(CommonSetupHelper.MigrationConfigurationPath, CommonSetupHelper.MigrationSettings);
                    CommonSetupHelper.UpgradeProvider = provider;
                    CommonSetupHelper.UpgradeConnectionString = connectionString;
                }

                // Each Update result is assigned back to ServerConfiguration, so every entry must
                // be written this way to take effect.
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.provider", provider);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.connectionString", connectionString);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.name", DatabaseName);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.provider", provider);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.connectionString", reportConnectionString);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.name", ReportDatabaseName);

                //IMPORTANT: We DON'T save server-configuration here, because in case where we have update StructureCreation-page needs to start the update process
                if (!isUpgrade) CommonSetupHelper.SaveServerConfiguration();


                // The log masks everything after "Password="; for example "...;Password=abc" is
                // logged as "...;Password=***;". Windows strings contain no "Password=", so they
                // are logged unchanged.
                var passwordIndex = connectionString.LastIndexOf("Password=", System.StringComparison.InvariantCulture);
                SetupLog.WriteInfo("Set configuration entry [database.provider=\"MsSql\"]");
                SetupLog.WriteInfo("Set configuration entry [database.connectionString=\"{0}\"]", passwordIndex > 0 ? connectionString.Substring(0, passwordIndex + "Password=".Length) + "***;" : connectionString);
                SetupLog.WriteInfo($"Set configuration entry [database.name=\"{DatabaseName}\"]");

                // The report connection string is masked the same way before it is logged.
                passwordIndex = reportConnectionString.LastIndexOf("Password=", System.StringComparison.InvariantCulture);
                SetupLog.WriteInfo("Set configuration entry [target.provider=\"MsSql\"]");
                SetupLog.WriteInfo("Set configuration entry [target.connectionString=\"{0}\"]", passwordIndex > 0 ? reportConnectionString.Substring(0, passwordIndex + "Password=".Length) + "***;" : reportConnectionString);
                SetupLog.WriteInfo($"Set configuration entry [database.name=\"{ReportDatabaseName}\"]");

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
