/*
 * Kinds of timeline problem that upgrade validation can report.
 */
namespace Oblatix.ManicTime.ServerWizard.ServerWizard.UpgradeValidation
{
  public enum ValidationType
  {
    DuplicateTimeline,
    TimelineWithoutKey,
    TimelineWithInvalidType,
    TimelineWithInvalidClientVersion,
  }
}
