/*
 * Code-behind for the initial wizard view: it loads the XAML, creates a ViewModelCoordinator for
 * the view, and opens clicked hyperlinks in the browser.
 */
using System;
using System.Windows.Controls;
using System.Windows.Navigation;
using Oblatix.ManicTime.ServerWizard.Helpers;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard.Initial
{
    public partial class InitialView
    {
        public InitialView()
        {
            InitializeComponent();

            new ViewModelCoordinator(this);
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            UrlHelper.OpenUrlInBrowser(e.Uri.AbsoluteUri);
            // Marks the navigation handled so it stops routing after the URL has been passed to
            // the browser.
            e.Handled = true;
        }
    }
}
