/*
 * A view model's display name and the permission it requires, which may be null.
 */
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  public interface IModuleViewModel
  {
    string DisplayName { get; }

    [CanBeNull]
    string RequiredPermission { get; }
  }
}
