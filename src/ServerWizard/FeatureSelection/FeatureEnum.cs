/*
 * Wizard feature choices with fixed numbers; IsUpgrade treats every value except CreateNew as an
 * upgrade.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.FeatureSelection
{
    public enum FeatureEnum
    {
        Upgrade = 0,
        ServiceUpgrade = 1,
        CreateNew = 2,
        UseExisting = 3,
    }
}
