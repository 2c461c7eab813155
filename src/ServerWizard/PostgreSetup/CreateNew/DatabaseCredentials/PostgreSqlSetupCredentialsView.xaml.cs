/*
 * Code-behind for the credentials page. It passes each password box change to its view model
 * through SetPassword. Its own SetPassword lets the view model fill the box.
 */
using System.Windows;
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew.DatabaseCredentials
{
    public partial class PostgreSqlSetupCredentialsView : UserControl, IPostgreSqlSetupCredentialsView
    {
        public PostgreSqlSetupCredentialsView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }

        private void DatabasePasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // A change while DataContext is null is dropped. Any other DataContext type throws at
            // the cast.
            if (DataContext != null)
                ((PostgreSqlSetupCredentialsViewModel) DataContext).SetPassword(DatabasePasswordBox.Password);
        }

        public void SetPassword(string password)
        {
            // Setting Password raises PasswordChanged, so the handler above passes the same value
            // back to the view model.
            DatabasePasswordBox.Password = password;
        }
    }
}
