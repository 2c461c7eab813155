/*
 * Code-behind for the shell: loads its XAML, creates a ViewModelCoordinator, and scrolls the setup
 * log box to the end on each text change.
 */
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard
{
  public partial class ShellView : UserControl
  {
    public ShellView()
    {
      InitializeComponent();
      new ViewModelCoordinator(this);
    }

    private void SetupLogBox_OnTextChanged(object sender, TextChangedEventArgs e)
    {
      SetupLogBox.ScrollToEnd();
    }
  }
}
