/*
 * Anything with a readable and writable string name.
 */
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  public interface INamed
  {
    string Name { get; set; }
  }
}
