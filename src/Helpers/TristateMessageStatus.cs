/*
 * Four message states; Error is numbered 4, so no state has value 3.
 */
namespace Oblatix.ManicTime.ServerWizard.Helpers
{
    public enum TristateMessageStatus
    {
        Unset,
        Working,
        Success,
        Error = 4,
    }
}
