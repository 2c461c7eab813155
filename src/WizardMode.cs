/*
 * Two run modes for the wizard: regular, or as an MSI upgrade.
 */
namespace Oblatix.ManicTime.ServerWizard
{
    public enum WizardMode
    {
        Regular,
        MsiUpgrade
    }
}
