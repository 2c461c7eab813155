/*
 * Code-behind for the HTTPS setup view: it loads the XAML, creates a ViewModelCoordinator for the
 * view, and sends clicked hyperlinks to the browser.
 */
using System.Windows.Controls;
using System.Windows.Navigation;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.HttpsSetup
{
    public partial class HttpsSetupView
    {
        public HttpsSetupView()
        {
            InitializeComponent();

            new ViewModelCoordinator(this);
        }

        private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            UrlHelper.OpenUrlInBrowser(e.Uri.AbsoluteUri);
            // Marks the event handled so it stops routing once the browser has been asked to open
            // the link.
            e.Handled = true;
        }
    }
}
