using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation
{
	/// <summary>
	/// Interaction logic for UpgradeValidationView.xaml
	/// </summary>
	public partial class UpgradeValidationView : UserControl
	{
		public UpgradeValidationView()
		{
			InitializeComponent();

			// Creating the coordinator with this view is enough to wire the view to its view
			// model.
			new ViewModelCoordinator(this);
		}
	}
}
