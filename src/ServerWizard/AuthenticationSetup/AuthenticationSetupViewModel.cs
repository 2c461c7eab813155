/*
 * Wizard page that validates the chosen login mode. On leaving forward it writes the mode to the
 * server configuration, and in AuthenticationMode.ManicTime it runs the server program's adduser
 * command. MoveNext is installed as the page's async action. It returns false to keep the user on
 * the page after a validation error, a non-zero exit code or an exception. Passwords are not bound
 * properties: the view sets them through SetPassword and SetConfirmPassword, and gets them back
 * through IAuthenticationSetupView on reattach.
 */
using System;
using System.Threading.Tasks;
using Oblatix.ManicTime.ServerWizard.CommonSettings;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.AuthenticationSetup
{
    /// <summary>
    /// Chooses how users log in to the server: with their Windows account, or with ManicTime
    /// accounts, for which an administrator account is created here.
    /// </summary>
    public class AuthenticationSetupViewModel : WizardPage
    {
        private AuthenticationMode _authenticationMode;
        private string _administratorName;
        private string _password;
        private string _confirmPassword;

        public AuthenticationMode AuthenticationMode
        {
            get { return _authenticationMode; }
            set
            {
                if (_authenticationMode == value) return;

                _authenticationMode = value;
                OnPropertyChanged(nameof(AuthenticationMode));
                // IsManicTimeAuthentication is derived from the mode, so its change is announced
                // too for bindings on it.
                OnPropertyChanged(nameof(IsManicTimeAuthentication));
            }
        }

        public bool IsManicTimeAuthentication => AuthenticationMode == AuthenticationMode.ManicTime;

        public string AdministratorName
        {
            get { return _administratorName; }
            set
            {
                if (_administratorName == value) return;

                _administratorName = value;
                OnPropertyChanged(nameof(AdministratorName));
            }
        }

        public AuthenticationSetupViewModel(SetupLog setupLog)
        {
            SetupLog = setupLog;
            ActionAsync = MoveNext;
            Title = "Authentication Setup";
            // This page always leads to firewall setup.
            SelectedNextPage = ServerWizardPages.GetPage(Pages.FirewallSetup);
        }

        protected override void OnViewAttached(bool isReattached)
        {
            base.OnViewAttached(isReattached);

            if (!isReattached)
            {
                // Only on the first attach: the mode is parsed case-insensitively from the stored
                // web.authentication.type value, and the name defaults to admin. A reattach keeps
                // the user's edits. A value naming no mode makes Enum.Parse throw.
                AuthenticationMode = (AuthenticationMode)Enum.Parse(typeof(AuthenticationMode), CommonSetupHelper.GetServerConfigurationValue("web.authentication.type"), true);
                AdministratorName = "admin";
            }

            // A new view instance starts with empty password boxes, so values typed earlier are
            // restored into it.
            if (_password != null || _confirmPassword != null)
            {
                InvokeView<IAuthenticationSetupView>(v => v.SetPasswordFields(_password, _confirmPassword));
            }
        }

        public void SetPassword(string password)
        {
            _password = password;
        }

        public void SetConfirmPassword(string confirmPassword)
        {
            _confirmPassword = confirmPassword;
        }

        private async Task<bool> MoveNext()
        {
            // Validation applies only to the ManicTime mode; Windows mode creates no account.
            if (IsManicTimeAuthentication)
            {
                if (string.IsNullOrEmpty(AdministratorName))
                {
                    ShowError("Username can't be empty.");
                    return false;
                }
                if (string.IsNullOrEmpty(_password))
                {
                    ShowError("Password can't be empty.");
                    return false;
                }
                // A null confirmation never equals the non-empty password checked just above.
                if (_password != _confirmPassword)
                {
                    ShowError("Passwords do not match.");
                    return false;
                }
            }

            BusyText = "Saving authentication settings";
            try
            {
                // Update returns a new settings object, so the result is stored back into
                // ServerConfiguration before it is saved.
                CommonSetupHelper.ServerConfiguration = CommonSetupHelper.ServerConfiguration.Update("web.authentication.type", AuthenticationMode.ToString());
                CommonSetupHelper.SaveServerConfiguration();
                CommonSetupHelper.IsWindowsAuthentication = !IsManicTimeAuthentication;
                SetupLog.WriteInfo($"Set configuration entry [web.authentication.type=\"{AuthenticationMode}\"]");

                if (IsManicTimeAuthentication)
                {
                    // Name and password are quoted inside the command line; exit code 0 means the
                    // account was created.
                    var exitCode = await CommonSetupHelper.ExecuteManicTimeServerCommand(CommonSetupHelper.TargetManicTimeServerDirectory,
                        AspNetCoreProcessInfoHelper.AppendDisableConsoleLoggingParameter($"adduser \"{AdministratorName}\" \"{_password}\""));
                    if (exitCode != 0)
                    {
                        ShowError($"Creating the administrator account failed (exit code {exitCode})");
                        return false;
                    }
                    SetupLog.WriteInfo("Created administrator account '{0}'", AdministratorName);
                }
            }
            catch (Exception e)
            {
                ShowError(e);
                return false;
            }
            finally
            {
                // Cleared on every path, including the early returns and the exception path.
                BusyText = null;
            }

            return true;
        }
    }
}
