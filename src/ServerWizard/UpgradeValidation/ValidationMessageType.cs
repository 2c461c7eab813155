/*
 * Severity of an upgrade validation message: error or warning.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation
{
  public enum ValidationMessageType
  {
    Error,
    Warning,
  }
}
