/*
 * Relays each edit of the password box to the view model's SetSqlServerPassword, and exposes
 * SetSqlServerPassword so the view model can refill the box when it is attached; edits made while
 * DataContext is null are dropped.
 */
using System.Windows;
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.AlreadyCreated
{
    public partial class SqlSetupAlreadyCreatedView : UserControl, ISqlSetupAlreadyCreatedView
    {
        public SqlSetupAlreadyCreatedView()
        {
            InitializeComponent();
            new ViewModelCoordinator(this);
        }

        private void SqlServerPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext != null) ((SqlSetupAlreadyCreatedViewModel)DataContext).SetSqlServerPassword(SQLServerPasswordBox.Password);
        }

        public void SetSqlServerPassword(string password)
        {
            SQLServerPasswordBox.Password = password;
        }
    }
}
