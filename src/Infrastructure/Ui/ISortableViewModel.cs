using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  /// <summary>
  /// Implemented by view models that support column sorting.
  /// </summary>
  public interface ISortableViewModel
  {
    /// <summary>
    /// Name of the property we want to use for data sorting.
    /// </summary>
    [NotNull]
    string SortColumn { get; set; }

    /// <summary>
    /// Sort direction (true for ascending).
    /// </summary>
    bool SortAscending { get; set; }
  }
}
