/*
 * Collects a PostgreSQL server, a login and the names of two existing databases, checks that each
 * database can be opened and queried, and on moving on writes connection settings for both.
 * Validation runs from a command and sets a three-state status. MoveNext refuses to continue until
 * that status is Success, and the field setters never reset it. The password is kept by
 * SetSqlServerPassword and handed to the view through InvokeView on every attach. The next page
 * depends on CommonSetupHelper.IsUpgrade: migration on an upgrade, database structure creation
 * otherwise.
 */
using System;
using System.Threading.Tasks;
using Npgsql;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Settings;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.AlreadyCreated
{
    /// <summary>
    /// Wizard page for PostgreSQL databases that already exist: the user enters the server, a
    /// login and two database names, validates both databases, and only then can move on to
    /// write the connection settings.
    /// </summary>
    public class PostgreSqlSetupAlreadyCreatedViewModel : WizardPage
    {
        private string _host;
        private int _port;
        /// <summary>
        /// Holds one of the AuthenticationOptions strings; IsWindowsAuthentication tests it against
        /// the first one.
        /// </summary>
        private string _selectedAuthenticationOption;
        /// <summary>
        /// A plain field with no change notice; it is set only through SetSqlServerPassword.
        /// </summary>
        private string _sqlServerPassword;
        private string _sqlServerUsername;
        private string _databaseName;
        private string _reportDatabaseName;
        /// <summary>
        /// Set to Working while a check runs, then to Success or Error; only Success lets MoveNext
        /// proceed.
        /// </summary>
        private TristateMessageStatus _tristateConnectionValidationStatus;

        /// <summary>
        /// Always executable; ValidateSqlServerConnection rejects incomplete input itself.
        /// </summary>
        public DelegateCommand ValidateSqlServerConnectionCommand { get; private set; }

        public string Host
        {
            get { return _host; }
            set
            {
                if (_host == value) return;
                _host = value;
                OnPropertyChanged(nameof(Host));
            }
        }

        public int Port
        {
            get { return _port; }
            set
            {
                if (_port == value) return;
                _port = value;
                OnPropertyChanged(nameof(Port));
            }
        }

        /// <summary>
        /// IsWindowsAuthentication compares against the exact text of the first entry, so renaming
        /// that entry changes the test.
        /// </summary>
        public string[] AuthenticationOptions { get; } = { "Windows Authentication", "PostgreSQL Authentication" };

        public string SelectedAuthenticationOption
        {
            get { return _selectedAuthenticationOption; }
            set
            {
                if (_selectedAuthenticationOption == value) return;
                _selectedAuthenticationOption = value;
                OnPropertyChanged(nameof(SelectedAuthenticationOption));
                // IsWindowsAuthentication is derived from this value, so its change notice is
                // raised here too.
                OnPropertyChanged(nameof(IsWindowsAuthentication));
            }
        }

        public bool IsWindowsAuthentication => SelectedAuthenticationOption == "Windows Authentication";

        public string SqlServerUsername
        {
            get { return _sqlServerUsername; }
            set
            {
                if (_sqlServerUsername == value) return;
                _sqlServerUsername = value;
                OnPropertyChanged(nameof(SqlServerUsername));
            }
        }

        public string DatabaseName
        {
            get { return _databaseName; }
            set
            {
                if (_databaseName == value) return;
                _databaseName = value;
                OnPropertyChanged(nameof(DatabaseName));
            }
        }

        public string ReportDatabaseName
        {
            get { return _reportDatabaseName; }
            set
            {
                if (_reportDatabaseName == value) return;
                _reportDatabaseName = value;
                OnPropertyChanged(nameof(ReportDatabaseName));
            }
        }

        public TristateMessageStatus TristateConnectionValidationStatus
        {
            get { return _tristateConnectionValidationStatus; }
            set
            {
                if (_tristateConnectionValidationStatus == value) return;
                _tristateConnectionValidationStatus = value;
                OnPropertyChanged(nameof(TristateConnectionValidationStatus));
            }
        }

        public PostgreSqlSetupAlreadyCreatedViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            Action = MoveNext;
            Title = "PostgreSql Setup - Database already created";

            ValidateSqlServerConnectionCommand = new DelegateCommand(x => ValidateSqlServerConnection()) { CanExecute = true };
        }

        private bool MoveNext()
        {
            // Stops the user moving on when the check has not run, is still running or failed.
            if (TristateConnectionValidationStatus != TristateMessageStatus.Success)
            {
                ShowError("Server connection has not been successfully validated yet");
                return false;
            }

            // ModifyConfigurationFile catches its own exceptions, so BusyText is cleared even
            // though this is not in a finally block.
            BusyText = "Modifying configuration file";
            var result = ModifyConfigurationFile(CommonSetupHelper.IsUpgrade);
            BusyText = null;
            return result;
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // When HasMovedBackwards is set, the next page is left unchanged. Otherwise it is
            // chosen by install type.
            if (!HasMovedBackwards)
            {
                SelectedNextPage = ServerWizardPages.GetPage(CommonSetupHelper.IsUpgrade ? Pages.Migration : Pages.DatabaseStructureCreation);
            }

            // Defaults are applied on the first attach only, so values typed before leaving the
            // page are still there on return. The validation status is reset together with them.
            if (!isReattached)
            {
                Host = "localhost";
                Port = 5432;
                SelectedAuthenticationOption = "PostgreSQL Authentication";
                SqlServerUsername = "ManicTimeUser";
                DatabaseName = "ManicTimeCore";
                ReportDatabaseName = "ManicTimeReports";
                TristateConnectionValidationStatus = TristateMessageStatus.Unset;
            }

            // A password stored earlier is pushed back into the view on every attach, first or
            // later.
            if (_sqlServerPassword != null)
            {
                InvokeView<IPostgreSqlSetupAlreadyCreatedView>(s => s.SetSqlServerPassword(_sqlServerPassword));
            }
        }

        /// <summary>
        /// Stores the password without a change notice and without resetting the validation status.
        /// </summary>
        public void SetSqlServerPassword(string sqlServerPassword)
        {
            _sqlServerPassword = sqlServerPassword;
        }

        /// <summary>
        /// async void because it is started by the command. Exceptions raised during the database
        /// checks are caught below, and the status ends as Success or Error.
        /// </summary>
        private async void ValidateSqlServerConnection()
        {
            TristateConnectionValidationStatus = TristateMessageStatus.Working;
            BusyText = "Validating connection";

            string error = null;
            // The checks run in this order and only the first failure is reported. For example, a
            // PostgreSQL login with an empty password and an empty username reports only the
            // password. Windows authentication skips both login checks.
            if (!IsWindowsAuthentication && string.IsNullOrEmpty(_sqlServerPassword)) error = "Password is too short.";
            else if (!IsWindowsAuthentication && string.IsNullOrEmpty(SqlServerUsername)) error = "Username can't be empty.";
            else if (string.IsNullOrEmpty(Host)) error = "Pick server.";
            else if (string.IsNullOrEmpty(DatabaseName)) error = "Enter core database name.";
            else if (string.IsNullOrEmpty(ReportDatabaseName)) error = "Enter report database name.";
            // Each early exit clears BusyText itself, because it lies outside the finally below.
            if (error != null)
            {
                ShowError(error);
                TristateConnectionValidationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            try
            {
                // The report database is checked only after the core database passes.
                foreach (var databaseName in new[] { DatabaseName, ReportDatabaseName })
                {
                    SetupLog.WriteInfo("Validating connection to database '{0}' ...", databaseName);
                    // Task.Run keeps the blocking Npgsql calls off the UI thread. An exception
                    // resurfaces at the await and ends the loop before the remaining database is
                    // tried.
                    await Task.Run(() => VerifyDatabase(databaseName));
                }

                // Reached only after both databases have opened and answered the query.
                TristateConnectionValidationStatus = TristateMessageStatus.Success;
                SetupLog.WriteInfo("Validation successful");
            }
            catch (Exception ex)
            {
                ShowError(ex);
                TristateConnectionValidationStatus = TristateMessageStatus.Error;
            }
            finally
            {
                BusyText = null;
            }
        }

        /// <summary>
        /// Opening proves the login can reach this database, and the scalar query proves a command
        /// runs there. The returned name is not used.
        /// </summary>
        private void VerifyDatabase(string databaseName)
        {
            using (var connection = new NpgsqlConnection(BuildConnectionString(databaseName)))
            {
                connection.Open();
                using (var command = new NpgsqlCommand("select current_database()", connection))
                {
                    command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Used both for validation and for the saved settings, so both are built from the same
        /// fields and password.
        /// </summary>
        private string BuildConnectionString(string databaseName)
        {
            return PostgreSetupHelper.BuildConnectionString(Host, Port, databaseName, SqlServerUsername, _sqlServerPassword, IsWindowsAuthentication);
        }

        /// <summary>
        /// Writes both connections into the server configuration (saved only for a new install)
        /// and, on an upgrade, the core one as the migration target. The password is masked in
        /// the setup log.
        /// </summary>
        private bool ModifyConfigurationFile(bool isUpgrade)
        {
            // Both strings contain the password; only their masked forms are written to the setup
            // log.
            var connectionString = BuildConnectionString(DatabaseName);
            var reportConnectionString = BuildConnectionString(ReportDatabaseName);
            const string provider = "PostgreSql";

            try
            {
                if (isUpgrade)
                {
                    // When no migration settings exist yet, new ones are created, with their
                    // errors sent to the application log.
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings ?? new DynamicSettings(err => ApplicationLog.WriteError(err));
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.provider", provider);
                    CommonSetupHelper.MigrationSettings = CommonSetupHelper.MigrationSettings.Update("target.connectionString", connectionString);
                    // On an upgrade the migration settings are saved to their own file here,
                    // before the server configuration is touched.
                    CommonSetupHelper.SaveConfiguration(CommonSetupHelper.MigrationConfigurationPath, CommonSetupHelper.MigrationSettings);
                    CommonSetupHelper.UpgradeProvider = provider;
                    CommonSetupHelper.UpgradeConnectionString = connectionString;
                }

                // Each Update result is assigned back to ServerConfiguration, six entries in all:
                // provider, connection string and name for the core and report databases.
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.provider", provider);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.connectionString", connectionString);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("database.name", DatabaseName);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.provider", provider);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.connectionString", reportConnectionString);
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("reporting.database.name", ReportDatabaseName);

                // On an upgrade the server configuration is changed in memory only; this method
                // does not save it.
                if (!isUpgrade) CommonSetupHelper.SaveServerConfiguration();

                // Logging runs only after the updates and any save succeed, because an exception
                // skips to the catch.
                SetupLog.WriteInfo($"Set configuration entry [database.provider=\"{provider}\"]");
                SetupLog.WriteInfo("Set configuration entry [database.connectionString=\"{0}\"]", MaskPassword(connectionString));
                SetupLog.WriteInfo($"Set configuration entry [database.name=\"{DatabaseName}\"]");
                SetupLog.WriteInfo("Set configuration entry [reporting.database.connectionString=\"{0}\"]", MaskPassword(reportConnectionString));
                SetupLog.WriteInfo($"Set configuration entry [reporting.database.name=\"{ReportDatabaseName}\"]");
            }
            catch (Exception ex)
            {
                // Any failure returns false and keeps the user on this page. Entries updated
                // before the failure remain in memory.
                ShowError(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Everything after "Password=" is logged as ***.
        /// </summary>
        private static string MaskPassword(string connectionString)
        {
            // For example, "Host=h;Password=secret;Timeout=5" becomes "Host=h;Password=***;", so
            // text after the password is dropped too. Without the key, or with it at position 0,
            // the string is returned as is.
            var index = connectionString.LastIndexOf("Password=", StringComparison.InvariantCulture);
            return index > 0 ? connectionString.Substring(0, index + "Password=".Length) + "***;" : connectionString;
        }
    }
}
