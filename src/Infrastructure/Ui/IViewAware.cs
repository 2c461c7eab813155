/*
 * Tracks a view model's attached view, null when none, through attach and detach calls.
 */
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  public interface IViewAware
  {
    [CanBeNull]
    object AttachedView { get; }

    void ViewAttached(object view);

    void ViewDetached();
  }
}
