/*
 * Code-behind for the database structure page; the coordinator forwards load and unload to the
 * view model and hands it the window-close callback.
 */
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.DatabaseStructureCreation
{
    public partial class DatabaseStructureCreationView : UserControl
    {
        public DatabaseStructureCreationView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }
    }
}
