/*
 * Gives a view model a non-null callback that closes its window with a nullable result.
 */
using System;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  public interface ICanCloseWindow
  {
    [NotNull]
    Action<bool?> CloseWindowCallback { set; }
  }
}
