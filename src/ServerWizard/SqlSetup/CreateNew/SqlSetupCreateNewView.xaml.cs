/*
 * Code-behind for the SQL Server page. WPF can't data-bind PasswordBox.Password, so each change is
 * pushed into SqlSetupCreateNewViewModel by hand, and SetSqlServerPassword lets that view model
 * refill the box when the page is shown again.
 */
using System.Windows;
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew
{
    public partial class SqlSetupCreateNewView : UserControl, ISqlSetupCreateNewView
    {
        public SqlSetupCreateNewView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }

        private void SqlServerPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null)
                ((SqlSetupCreateNewViewModel) DataContext).SetSqlServerPassword(SQLServerPasswordBox.Password);
        }

        public void SetSqlServerPassword(string password)
        {
            // Called from SqlSetupCreateNewViewModel.OnViewAttached whenever that view model holds
            // a password.
            SQLServerPasswordBox.Password = password;
        }
    }
}
