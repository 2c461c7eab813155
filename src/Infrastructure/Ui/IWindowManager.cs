using System;
using System.Windows;
using System.Windows.Media;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  /// <summary>
  /// Opens windows for view models and runs actions on their owners.
  /// </summary>
  public interface IWindowManager
  {
    ImageSource DefaultIcon { get; set; }

    [NotNull]
    string ApplicationName { get; set; }

    /// <summary>
    /// Shows a modal window bound to the viewmodel using registered view model matching rules.
    /// </summary>
    bool? ShowDialog<TViewModel>([CanBeNull] object owner);
    /// <summary>
    /// Same as above, with an optional icon.
    /// </summary>
    bool? ShowDialog<TViewModel>([CanBeNull] object owner, [CanBeNull] ImageSource icon);

    /// <summary>
    /// Shows a modal window bound to the viewmodel using registered view model matching rules.
    /// </summary>
    bool? ShowDialog(object viewModel, object owner);
    /// <summary>
    /// Same as above, with an icon.
    /// </summary>
    bool? ShowDialog(object viewModel, object owner, ImageSource icon);

    /// <summary>
    /// Shows a non-modal window bound to a viewmodel using registered view model matching rules.
    /// </summary>
    void Show<TViewModel>([CanBeNull] object owner = null);
    /// <summary>
    /// Same as above, with an icon.
    /// </summary>
    void Show<TViewModel>(object owner, ImageSource icon);

    /// <summary>
    /// Shows a non-modal window bound to a viewmodel using registered view model matching rules.
    /// </summary>
    void Show(object viewModel, object owner);
    /// <summary>
    /// Same as above, with an icon.
    /// </summary>
    void Show(object viewModel, object owner, ImageSource icon);

    /// <summary>
    /// Returns null when no owning window is found.
    /// </summary>
    [CanBeNull]
    Window FindWindowOwner(object owner);

    string GetWindowTitle(string title);

    /// <summary>
    /// Runs an action through the owner's window.
    /// </summary>
    void Invoke(object owner, Action action);

    T Invoke<T>(object owner, Func<T> func);
  }
}
