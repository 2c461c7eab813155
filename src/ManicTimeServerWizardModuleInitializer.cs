/*
 * Module startup step that binds views to view models across this assembly, skipped when no WPF
 * Application exists, since Application.Current is null outside a running WPF app.
 */
using System.Reflection;
using System.Windows;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ioc;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard
{
  public class ManicTimeServerWizardModuleInitializer : IModuleInitializer
  {
    private readonly ViewModelBinder _viewModelBinder;

    public ManicTimeServerWizardModuleInitializer(ViewModelBinder viewModelBinder)
    {
      _viewModelBinder = viewModelBinder;
    }

    public void Initialize()
    {
      if (Application.Current != null)
      {
        _viewModelBinder.BindAll(Assembly.GetExecutingAssembly());
      }
    }
  }
}
