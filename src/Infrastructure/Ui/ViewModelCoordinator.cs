using System.Windows;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  /// <summary>
  /// Tells the view model in a view's DataContext when the view is loaded and unloaded, and lets
  /// it close the window that holds the view.
  /// </summary>
  public class ViewModelCoordinator
  {
    private readonly FrameworkElement _view;

    public ViewModelCoordinator(FrameworkElement view)
    {
      _view = view;
      _view.Loaded += (sender, args) => OnLoaded();
      _view.Unloaded += (sender, args) => OnUnloaded();
    }

    private void OnLoaded()
    {
      if (_view.DataContext is ICanCloseWindow canCloseWindow)
      {
        canCloseWindow.CloseWindowCallback = result => Window.GetWindow(_view)?.Close();
      }

      (_view.DataContext as IViewAware)?.ViewAttached(_view);
    }

    private void OnUnloaded()
    {
      (_view.DataContext as IViewAware)?.ViewDetached();
    }
  }
}
