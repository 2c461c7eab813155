/*
 * Collects a PostgreSQL server address and a login, checks that a connection to the server's
 * postgres database opens, and on moving on stores these values on CommonSetupHelper for the
 * credentials page. Validation runs from a command and sets a three-state status, and MoveNext
 * continues only when that status is Success. The field setters never reset the status. The
 * password is held in a field set through SetSqlServerPassword and is handed back to the view on
 * every attach.
 */
using System;
using System.Threading.Tasks;
using Npgsql;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew
{
    /// <summary>
    /// Wizard page for a new PostgreSQL database: the user enters the server and an administrator
    /// login, validates the connection, and the login is handed on to the credentials page.
    /// </summary>
    public class PostgreSqlSetupCreateNewViewModel : WizardPage
    {
        private string _host;
        private int _port;
        private string _selectedAuthenticationOption;
        /// <summary>
        /// A plain field with no change notice; it is set only through SetSqlServerPassword.
        /// </summary>
        private string _sqlServerPassword;
        private string _sqlServerUsername;
        private TristateMessageStatus _tristateConnectionValidationStatus;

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
        /// IsWindowsAuthentication compares against the exact text of the first entry.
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

        public PostgreSqlSetupCreateNewViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            Action = MoveNext;
            Title = "PostgreSql Setup - Server";
            // Fixed in the constructor; this page never changes it on attach.
            SelectedNextPage = ServerWizardPages.GetPage(Pages.PostgreSqlSetupCredentials);

            ValidateSqlServerConnectionCommand = new DelegateCommand(x => ValidateSqlServerConnection()) { CanExecute = true };
        }

        /// <summary>
        /// Only a validated connection is handed on to the credentials page.
        /// </summary>
        private bool MoveNext()
        {
            if (TristateConnectionValidationStatus != TristateMessageStatus.Success)
            {
                ShowError("Server connection has not been successfully validated yet");
                return false;
            }

            CommonSetupHelper.Server = Host;
            CommonSetupHelper.ServerPort = Port;
            CommonSetupHelper.DatabaseIsWindowsAuthentication = IsWindowsAuthentication;
            // With Windows authentication the username and password are stored as null, so
            // anything typed into them is not carried over.
            CommonSetupHelper.ServerUsername = IsWindowsAuthentication ? null : SqlServerUsername;
            CommonSetupHelper.ServerPassword = IsWindowsAuthentication ? null : _sqlServerPassword;
            return true;
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // Defaults are applied on the first attach only, so values typed before leaving the
            // page survive a return.
            if (!isReattached)
            {
                Host = "localhost";
                Port = 5432;
                SelectedAuthenticationOption = "PostgreSQL Authentication";
                SqlServerUsername = "postgres";
                TristateConnectionValidationStatus = TristateMessageStatus.Unset;
            }

            // A password stored earlier is pushed back into the view on every attach.
            if (_sqlServerPassword != null)
            {
                InvokeView<IPostgreSqlSetupCreateNewView>(s => s.SetSqlServerPassword(_sqlServerPassword));
            }
        }

        public void SetSqlServerPassword(string sqlServerPassword)
        {
            _sqlServerPassword = sqlServerPassword;
        }

        /// <summary>
        /// async void because it is started by the command. Connection errors are caught below, and
        /// the status ends as Success or Error.
        /// </summary>
        private async void ValidateSqlServerConnection()
        {
            TristateConnectionValidationStatus = TristateMessageStatus.Working;
            BusyText = "Validating connection";

            // The username and password are checked only for PostgreSQL authentication, and the
            // password check comes first.
            if (!IsWindowsAuthentication)
            {
                if (string.IsNullOrEmpty(_sqlServerPassword))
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

            // Each early exit clears BusyText itself, because it lies outside the finally below.
            if (string.IsNullOrEmpty(Host))
            {
                ShowError("Pick server.");
                TristateConnectionValidationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            // Connects to the database named postgres, so no user database has to exist yet. For
            // Windows authentication the username and password are passed along, and
            // PostgreSetupHelper decides how to use them.
            var connectionString = PostgreSetupHelper.BuildConnectionString(Host, Port, "postgres", SqlServerUsername, _sqlServerPassword, IsWindowsAuthentication);
            SetupLog.WriteInfo("Validating connection to server '{0}:{1}' ...", Host, Port);
            try
            {
                // Open blocks, so it runs on a pool thread; a failure resurfaces at the await.
                await Task.Run(() =>
                {
                    using (var connection = new NpgsqlConnection(connectionString))
                    {
                        connection.Open();
                    }
                });
                // Success here means only that the connection opened; no query is run.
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
    }
}
