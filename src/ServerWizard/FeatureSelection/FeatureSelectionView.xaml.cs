/*
 * Code-behind for the feature selection page, with a coordinator that reports load and unload to
 * the view model in its DataContext.
 */
using System.Windows.Controls;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection
{
    public partial class FeatureSelectionView : UserControl
    {
        public FeatureSelectionView()
        {
            InitializeComponent();
            // ReSharper disable once ObjectCreationAsStatement
            new ViewModelCoordinator(this);
        }
    }
}
