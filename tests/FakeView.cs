/*
 * A test double that stands in for every page view with password boxes, so one instance can be
 * attached to any of those pages. Each setter only stores what the view model wrote, for the test
 * to read back.
 */
using Oblatix.ManicTime.ServerWizard.ServerWizard.AuthenticationSetup;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.PostgreSetup.CreateNew.DatabaseCredentials;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.AlreadyCreated;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew;
using Oblatix.ManicTime.ServerWizard.ServerWizard.SqlSetup.CreateNew.DatabaseCredentials;

namespace Oblatix.ManicTime.ServerWizard.Tests
{
    /// <summary>
    /// Plays a page view: it records what a view model puts back into its password boxes.
    /// </summary>
    public class FakeView : IAuthenticationSetupView, ISqlSetupCreateNewView, ISqlSetupAlreadyCreatedView, ISqlSetupCredentialsView,
        IPostgreSqlSetupCreateNewView, IPostgreSqlSetupAlreadyCreatedView, IPostgreSqlSetupCredentialsView
    {
        /// <summary>
        /// All three setters write this, so it holds whichever password was written last.
        /// </summary>
        public string Password { get; private set; }
        /// <summary>
        /// Only SetPasswordFields sets this.
        /// </summary>
        public string ConfirmPassword { get; private set; }

        public void SetPasswordFields(string password, string confirmPassword)
        {
            Password = password;
            ConfirmPassword = confirmPassword;
        }

        public void SetSqlServerPassword(string password)
        {
            Password = password;
        }

        public void SetPassword(string password)
        {
            Password = password;
        }
    }
}
