/*
 * Code-behind for the database credentials view. It copies each password change from the box into
 * the view model, and it lets a view model write a password back into the box.
 */
using System.Windows;
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew.DatabaseCredentials
{
    public partial class SqlSetupCredentialsView : UserControl, ISqlSetupCredentialsView
    {
        public SqlSetupCredentialsView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }

        private void DatabasePasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // Changes made before a DataContext is set are dropped. A DataContext of any other
            // type makes the cast throw.
            if (DataContext != null)
                ((SqlSetupCredentialsViewModel) DataContext).SetPassword(DatabasePasswordBox.Password);
        }

        public void SetPassword(string password)
        {
            DatabasePasswordBox.Password = password;
        }
    }
}
