/*
 * Starts and stops the wizard UI: Run hooks the application's Exit event, names the window
 * manager's application and shows the shell view model, while Exit shuts the WPF application down,
 * which raises that event.
 */
using System.Windows;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard
{
  public class ApplicationController
  {
    private readonly IWindowManager _windowManager;

    public ApplicationController(IWindowManager windowManager)
    {
      _windowManager = windowManager;
    }

    public void Run()
    {
      Application.Current.Exit += (sender, args) => OnExit();

      _windowManager.ApplicationName = "ManicTime Server Setup";
      _windowManager.Show<ShellViewModel>();
    }

    public void Exit()
    {
      Application.Current.Shutdown();
    }

    private void OnExit()
    {
    }
  }
}
