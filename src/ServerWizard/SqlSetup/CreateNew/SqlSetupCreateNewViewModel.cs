/*
 * Drives the SQL Server page of the setup wizard. When the view attaches, it fills the server list
 * from the background SqlDataPreloader, or with two local instances if none is listed, and
 * defaults to SQL Server Authentication as sa. The validate command checks the inputs, opens and
 * closes a test connection through SMO, and records the outcome in
 * TristateConnectionValidationStatus. MoveNext lets the wizard go on only after a successful
 * validation, and then copies the server, authentication mode and login into CommonSetupHelper.
 * The password arrives only through SetSqlServerPassword, called by the view, and is pushed back
 * to the view on each attach.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew
{
    /// <summary>
    /// Wizard page for a new SQL Server database: the user picks a server and an administrator
    /// login, validates the connection, and the login is handed on to the credentials page.
    /// </summary>
    public class SqlSetupCreateNewViewModel : WizardPage
    {
        private readonly SqlDataPreloader _sqlDataPreloader;
        private ObservableCollection<ServerDisplayItem> _serverList;
        private ServerDisplayItem _selectedServer;
        private string _selectedServerText;
        private string _selectedAuthenticationOption;
        private bool _isServerListLoaded;
        /// <summary>
        /// This is not a bound property. The view sets it through SetSqlServerPassword, and it is
        /// read for the test connection and handed on to CommonSetupHelper.
        /// </summary>
        private string _sqlServerPassword;
        private string _sqlServerUsername;
        private TristateMessageStatus _tristateConnectionValidationStatus;

        public DelegateCommand ValidateSqlServerConnectionCommand { get; private set; }

        public ObservableCollection<ServerDisplayItem> ServerList
        {
            get { return _serverList; }
            set
            {
                if (_serverList == value) return;
                _serverList = value;
                OnPropertyChanged(nameof(ServerList));
            }
        }

        public ServerDisplayItem SelectedServer
        {
            get { return _selectedServer; }
            set
            {
                // Items are compared by Key. An item with the same Key as the current one raises
                // no change and the current instance is kept, and null to null also returns early.
                if (_selectedServer?.Key == value?.Key) return;
                _selectedServer = value;
                OnPropertyChanged(nameof(SelectedServer));
            }
        }

        public string SelectedServerText
        {
            get { return _selectedServerText; }
            set
            {
                if (_selectedServerText == value) return;
                _selectedServerText = value;
                OnPropertyChanged(nameof(SelectedServerText));
            }
        }

        /// <summary>
        /// The selected item's Key wins, and SelectedServerText is used only when no item is
        /// selected. For example, with ".\SQLEXPRESS (local, sql name SQLEXPRESS)" selected this
        /// gives ".\SQLEXPRESS". While "(Loading)" is selected it gives that item's empty Key,
        /// because ?? falls back only on null.
        /// </summary>
        public string ServerChoice => SelectedServer?.Key ?? SelectedServerText;

        public string[] AuthenticationOptions { get; } = { "Windows Authentication", "SQL Server Authentication" };

        public string SelectedAuthenticationOption
        {
            get { return _selectedAuthenticationOption; }
            set
            {
                if (_selectedAuthenticationOption == value) return;
                _selectedAuthenticationOption = value;
                OnPropertyChanged(nameof(SelectedAuthenticationOption));
                OnPropertyChanged(nameof(IsWindowsAuthentication));
            }
        }

        /// <summary>
        /// This is an exact match with the first entry of AuthenticationOptions. A null option is
        /// treated like SQL Server Authentication everywhere this is read.
        /// </summary>
        public bool IsWindowsAuthentication => SelectedAuthenticationOption == "Windows Authentication";

        public bool IsServerListLoaded
        {
            get { return _isServerListLoaded; }
            set
            {
                if (_isServerListLoaded == value) return;
                _isServerListLoaded = value;
                OnPropertyChanged(nameof(IsServerListLoaded));
            }
        }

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

        public SqlSetupCreateNewViewModel(SetupLog setupLog, IDataPreloader[] preloaders)
        {
            // Single throws unless exactly one SqlDataPreloader is among the injected preloaders.
            _sqlDataPreloader = preloaders.OfType<SqlDataPreloader>().Single();
            SetupLog = setupLog;

            Action = MoveNext;
            Title = "MsSql Setup - Server";
            SelectedNextPage = ServerWizardPages.GetPage(Pages.SqlSetupCredentials);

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

            CommonSetupHelper.Server = ServerChoice;
            CommonSetupHelper.DatabaseIsWindowsAuthentication = IsWindowsAuthentication;
            // With Windows Authentication the login is cleared, so a username or password typed
            // earlier is not passed on.
            CommonSetupHelper.ServerUsername = IsWindowsAuthentication ? null : SqlServerUsername;
            CommonSetupHelper.ServerPassword = IsWindowsAuthentication ? null : _sqlServerPassword;
            return true;
        }

        protected override async void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            // When the user comes back from a later page, the earlier choices and server list are
            // kept and only the password is put back below.
            if (!HasMovedBackwards)
            {
                SelectedAuthenticationOption = "SQL Server Authentication";
                SqlServerUsername = "sa";
                TristateConnectionValidationStatus = TristateMessageStatus.Unset;

                IsServerListLoaded = false;
                SetupLog.WriteInfo("Loading available server list ...");
                // A one-item placeholder list is shown and selected while the preloader's result
                // is awaited.
                ServerList = new ObservableCollection<ServerDisplayItem>(new[] { new ServerDisplayItem("(Loading)", string.Empty) });
                SelectedServer = ServerList.LastOrDefault();

                EnumerableRowCollection<DataRow> servers;
                try
                {
                    // The preloader returns its result untyped, and a null result passes the cast.
                    // Any exception here, including a failed cast, is shown and ends the method,
                    // leaving the placeholder list and IsServerListLoaded false.
                    servers = (EnumerableRowCollection<DataRow>)await _sqlDataPreloader.AwaitResult();
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                    return;
                }

                // Where no server is listed, the two local instances are offered instead.
                ServerList = servers == null || !servers.Any()
                    ? new ObservableCollection<ServerDisplayItem>(new[]
                    {
                        new ServerDisplayItem(". (local, SQL default instance)", "."),
                        new ServerDisplayItem(@".\SQLEXPRESS (local, sql name SQLEXPRESS)", @".\SQLEXPRESS")
                    })
                    : new ObservableCollection<ServerDisplayItem>(servers.Select(s => s[0] as string).Select(s => new ServerDisplayItem(s, s)));
                // The last entry is preselected, which for the fallback list is .\SQLEXPRESS. Each
                // listed server's first column serves as both text and key.
                SelectedServer = ServerList.LastOrDefault();
                IsServerListLoaded = true;
                SetupLog.WriteInfo("Loading completed");
            }

            // A kept password is written back into the view on every attach, including the first
            // one once the list has loaded.
            if (_sqlServerPassword != null)
            {
                InvokeView<ISqlSetupCreateNewView>(s => s.SetSqlServerPassword(_sqlServerPassword));
            }
        }

        public void SetSqlServerPassword(string sqlServerPassword)
        {
            _sqlServerPassword = sqlServerPassword;
        }

        /// <summary>
        /// This runs from ValidateSqlServerConnectionCommand as async void, and the catch below
        /// keeps connection failures inside it. Each failed input check sets Error, clears BusyText
        /// and returns before any connection is tried.
        /// </summary>
        private async void ValidateSqlServerConnection()
        {
            TristateConnectionValidationStatus = TristateMessageStatus.Working;
            BusyText = "Validating connection";

            if (!IsWindowsAuthentication)
            {
                // SQL logins need at least 8 characters here: "secret1" (7) fails and "secret12"
                // (8) passes.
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

            // This checks SelectedServerText, not ServerChoice, and the "(Loading)" placeholder
            // text is rejected too.
            if (string.IsNullOrEmpty(SelectedServerText) || SelectedServerText == "(Loading)")
            {
                ShowError("Pick server.");
                TristateConnectionValidationStatus = TristateMessageStatus.Error;
                BusyText = null;
                return;
            }

            // The connection is non-pooled and never disconnects on its own, so the test opens a
            // fresh connection and holds it until the Disconnect in finally.
            var server = new Server(new ServerConnection(ServerChoice)
            {
                NonPooledConnection = true,
                AutoDisconnectMode = AutoDisconnectMode.NoAutoDisconnect
            });
            if (!IsWindowsAuthentication)
            {
                // Setting LoginSecure to false switches to a SQL login. With Windows
                // Authentication it is left as it is.
                server.ConnectionContext.LoginSecure = false;
                server.ConnectionContext.Login = SqlServerUsername;
                server.ConnectionContext.Password = _sqlServerPassword;
            }

            SetupLog.WriteInfo("Validating connection to server '{0}' ...", server.ConnectionContext.ServerInstance);
            try
            {
                // Connect blocks, so it runs on the thread pool. The await returns to the UI
                // context before the status is set.
                await Task.Run(() => server.ConnectionContext.Connect());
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
                // This runs after success and failure alike, so the test connection is closed and
                // the busy text is cleared either way.
                server.ConnectionContext.Disconnect();
                BusyText = null;
            }
        }
    }
}
