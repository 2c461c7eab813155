/*
 * Keeps a password box and its view model in step: each edit is pushed into the view model through
 * SetSqlServerPassword, and the view model can write a stored password back into the box through
 * this view's SetSqlServerPassword.
 */
using System.Windows;
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew
{
    public partial class PostgreSqlSetupCreateNewView : UserControl, IPostgreSqlSetupCreateNewView
    {
        public PostgreSqlSetupCreateNewView()
        {
            InitializeComponent();
            new ViewModelCoordinator(this);
        }

        private void SqlServerPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // While DataContext is still null, the edit is not recorded anywhere.
            if (DataContext != null) ((PostgreSqlSetupCreateNewViewModel)DataContext).SetSqlServerPassword(SQLServerPasswordBox.Password);
        }

        public void SetSqlServerPassword(string password)
        {
            SQLServerPasswordBox.Password = password;
        }
    }
}
