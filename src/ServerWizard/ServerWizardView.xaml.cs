/*
 * Code-behind for the wizard view: loads its XAML, then creates a ViewModelCoordinator for this
 * control.
 */
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard
{
  public partial class ServerWizardView : UserControl
  {
    public ServerWizardView()
    {
      InitializeComponent();
      new ViewModelCoordinator(this);
    }
  }
}
