/*
 * One untyped read-write property for attaching extra data to an object.
 */
using System.Windows;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  public interface IHaveExtendedProperty
  {
    object ExtendedProperty { get; set; }
  }
}
