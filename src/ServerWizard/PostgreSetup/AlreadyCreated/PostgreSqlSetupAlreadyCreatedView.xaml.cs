/*
 * Keeps a password box and its view model in step by hand, because PasswordBox.Password cannot be
 * data-bound. Typed changes go to the view model, and SetSqlServerPassword fills the box from
 * outside.
 */
using System.Windows;
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.AlreadyCreated
{
    public partial class PostgreSqlSetupAlreadyCreatedView : UserControl, IPostgreSqlSetupAlreadyCreatedView
    {
        public PostgreSqlSetupAlreadyCreatedView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }

        private void SqlServerPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The handler can fire before a DataContext is assigned, so a null check skips it. Any
            // non-null DataContext of another type makes the cast throw.
            if (DataContext != null)
                ((PostgreSqlSetupAlreadyCreatedViewModel) DataContext).SetSqlServerPassword(SQLServerPasswordBox.Password);
        }

        /// <summary>
        /// Setting Password raises PasswordChanged, so this value also reaches the view model
        /// through the handler above.
        /// </summary>
        public void SetSqlServerPassword(string password)
        {
            SQLServerPasswordBox.Password = password;
        }
    }
}
