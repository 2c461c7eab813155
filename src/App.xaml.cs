/*
 * On startup, builds the container from this assembly's registrations, resolves the
 * ApplicationController and runs it to show the shell.
 */
using System.Windows;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ioc;

namespace Oblatix.ManicTime.ServerWizard
{
  public partial class App
  {
    private void App_OnStartup(object sender, StartupEventArgs e)
    {
      new ApplicationConfigurator()
        .WithAssembly(GetType().Assembly)
        .Configure()
        .GetInstance<ApplicationController>()
        .Run();
    }
  }
}
