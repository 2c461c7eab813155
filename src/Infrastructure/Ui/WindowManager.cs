/*
 * Builds a WPF Window around a view model and shows it modally or modeless. The generic overloads
 * first resolve the view model through the service locator, and every overload ends in
 * CreateWindow. An owner may be a window, any element inside one, or a view model whose attached
 * view is inside one. FindWindowOwner turns each of these into a Window, and the Invoke methods
 * run on that window's dispatcher, falling back to the application's.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ioc;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  /// <summary>
  /// Opens a window with the view model as its content; the view comes from the data templates
  /// that ViewModelBinder registered. The IWindowInitializer named after the view model
  /// (ShellViewModel -> ShellWindowInitializer) sets the window up.
  /// </summary>
  public class WindowManager : IWindowManager
  {
    private readonly IServiceLocator _serviceLocator;

    public WindowManager(IServiceLocator serviceLocator)
    {
      _serviceLocator = serviceLocator;
      // Starts empty; CreateWindow passes a null title, so a new window's title is just this name.
      ApplicationName = string.Empty;
    }

    public ImageSource DefaultIcon { get; set; }

    public string ApplicationName { get; set; }

    public bool? ShowDialog<TViewModel>(object owner)
    {
      return ShowDialog<TViewModel>(owner, null);
    }

    public bool? ShowDialog<TViewModel>(object owner, ImageSource icon)
    {
      return ShowDialog(_serviceLocator.GetInstance<TViewModel>(), owner, icon);
    }

    public bool? ShowDialog(object viewModel, object owner)
    {
      return ShowDialog(viewModel, owner, null);
    }

    public bool? ShowDialog(object viewModel, object owner, ImageSource icon)
    {
      return CreateWindow(viewModel, owner, icon).ShowDialog();
    }

    public void Show<TViewModel>(object owner)
    {
      Show<TViewModel>(owner, null);
    }

    public void Show<TViewModel>(object owner, ImageSource icon)
    {
      Show(_serviceLocator.GetInstance<TViewModel>(), owner, icon);
    }

    public void Show(object viewModel, object owner)
    {
      Show(viewModel, owner, null);
    }

    public void Show(object viewModel, object owner, ImageSource icon)
    {
      CreateWindow(viewModel, owner, icon).Show();
    }

    public Window FindWindowOwner(object owner)
    {
      switch (owner)
      {
        case Window window:
          return window;
        case DependencyObject element:
          return Window.GetWindow(element);
        case IViewAware viewAware:
          // Recurses on the attached view; a view model with no view attached falls to the default
          // case and gives null.
          return FindWindowOwner(viewAware.AttachedView);
        default:
          return null;
      }
    }

    public string GetWindowTitle(string title)
    {
      // Title "Setup" with name "Server" gives "Setup - Server"; a null or empty title gives just
      // "Server".
      return string.IsNullOrEmpty(title) ? ApplicationName : $"{title} - {ApplicationName}";
    }

    public void Invoke(object owner, Action action)
    {
      (FindWindowOwner(owner)?.Dispatcher ?? Application.Current.Dispatcher).Invoke(action);
    }

    public T Invoke<T>(object owner, Func<T> func)
    {
      return (FindWindowOwner(owner)?.Dispatcher ?? Application.Current.Dispatcher).Invoke(func);
    }

    private Window CreateWindow(object viewModel, object owner, ImageSource icon)
    {
      var window = new Window
      {
        Content = viewModel,
        Title = GetWindowTitle(null),
        Owner = FindWindowOwner(owner),
        SizeToContent = SizeToContent.WidthAndHeight
      };
      // The per-call icon wins over DefaultIcon; when both are null the window keeps its default
      // icon.
      if ((icon ?? DefaultIcon) != null)
      {
        window.Icon = icon ?? DefaultIcon;
      }

      var viewModelType = viewModel.GetType();
      // Foo.ShellViewModel gives Foo.ShellWindowInitializer, searched only in the view model's own
      // assembly. The type name is expected to end in ViewModel, since that many characters are
      // cut from its end.
      var initializerName = viewModelType.FullName.Substring(0, viewModelType.FullName.Length - "ViewModel".Length) + "WindowInitializer";
      var initializerType = viewModelType.Assembly.GetTypes().FirstOrDefault(t => t.FullName == initializerName);
      // The initializer is resolved from the container, so it must be registered there, and it
      // runs before the window is shown.
      if (initializerType != null)
      {
        ((IWindowInitializer)_serviceLocator.GetInstance(initializerType)).Initialize(window);
      }

      return window;
    }
  }
}
