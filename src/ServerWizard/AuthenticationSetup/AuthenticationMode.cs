/*
 * Two authentication choices the wizard can set up: Windows or ManicTime.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.AuthenticationSetup
{
  public enum AuthenticationMode
  {
    Windows,
    ManicTime,
  }
}
