/*
 * Keeps the view it is shown in and the callback that closes its window, both handed in from the
 * view side. It gives subclasses attach and detach hooks plus typed access to the view.
 */
using System;
using System.ComponentModel;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  /// <summary>
  /// Base of every view model: change notification, the attached view, and closing the window
  /// that shows it. It holds no WPF type.
  /// </summary>
  public abstract class ViewModel : INotifyPropertyChanged, IViewAware, ICanCloseWindow
  {
    private bool _wasAttached;
    private Action<bool?> _closeWindowCallback;

    public event PropertyChangedEventHandler PropertyChanged;

    public object AttachedView { get; private set; }

    public Action<bool?> CloseWindowCallback
    {
      set { _closeWindowCallback = value; }
    }

    public void ViewAttached(object view)
    {
      // Read before it is set, so the first attach passes false and every later one true, letting
      // subclasses run one-time setup once.
      var isReattached = _wasAttached;
      _wasAttached = true;
      AttachedView = view;
      OnViewAttached(isReattached);
    }

    public void ViewDetached()
    {
      AttachedView = null;
      OnViewDetached();
    }

    protected virtual void OnViewAttached(bool isReattached)
    {
    }

    protected virtual void OnViewDetached()
    {
    }

    protected void InvokeView<TView>(Action<TView> action)
    {
      // Does nothing when no view is attached or the view is not a TView.
      if (AttachedView is TView view)
      {
        action(view);
      }
    }

    protected void CloseWindow(bool? result)
    {
      // A no-op until a callback has been set.
      _closeWindowCallback?.Invoke(result);
    }

    protected void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }
}
