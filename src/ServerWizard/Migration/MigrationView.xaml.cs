/*
 * Migration page code-behind: loads the markup, then creates a ViewModelCoordinator for this view
 * and keeps no reference to it.
 */
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.Migration
{
    public partial class MigrationView : UserControl
    {
        public MigrationView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }
    }
}
