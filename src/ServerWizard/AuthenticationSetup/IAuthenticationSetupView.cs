/*
 * Lets the authentication page push password and confirmation values into its view.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.AuthenticationSetup
{
  public interface IAuthenticationSetupView
  {
    void SetPasswordFields(string password, string confirmPassword);
  }
}
