/*
 * Code-behind with no logic of its own: it loads its XAML and constructs a ViewModelCoordinator
 * for itself without keeping the instance.
 */
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.ServerShutdownNotification
{
    /// <summary>
    /// Interaction logic for ServerShutdownNotificationView.xaml
    /// </summary>
    public partial class ServerShutdownNotificationView : UserControl
    {
        public ServerShutdownNotificationView()
        {
            InitializeComponent();
            new ViewModelCoordinator(this);
        }
    }
}
