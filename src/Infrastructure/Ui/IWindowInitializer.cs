/*
 * Prepares a given non-null WPF window through a single Initialize call.
 */
using System.Windows;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  public interface IWindowInitializer
  {
    void Initialize([NotNull] Window window);
  }
}
