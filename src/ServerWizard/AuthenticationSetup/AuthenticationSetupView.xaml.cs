/*
 * Code-behind for the authentication page. The PasswordChanged handlers push each change to the
 * view model, and SetPasswordFields lets the view model push stored values back when the view is
 * shown again.
 */
using System.Windows;
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.AuthenticationSetup
{
    public partial class AuthenticationSetupView : UserControl, IAuthenticationSetupView
    {
        public AuthenticationSetupView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }

        private void AdministratorPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // DataContext is null before the view model is assigned; the cast expects this page's
            // view model.
            if (DataContext != null)
                ((AuthenticationSetupViewModel) DataContext).SetPassword(AdministratorPasswordBox.Password);
        }

        private void ConfirmPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
                ((AuthenticationSetupViewModel) DataContext).SetConfirmPassword(ConfirmPasswordBox.Password);
        }

        public void SetPasswordFields(string password, string confirmPassword)
        {
            // Setting Password raises PasswordChanged, so the handlers write the same values back
            // to the view model; null becomes empty text.
            AdministratorPasswordBox.Password = password ?? string.Empty;
            ConfirmPasswordBox.Password = confirmPassword ?? string.Empty;
        }
    }
}
