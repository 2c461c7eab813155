/*
 * Autofac registrations for the wizard assembly. Each concrete class whose full type name ends in
 * "ViewModel" is registered per resolution with property injection that keeps values already set,
 * and window initializers are found by scanning.
 */
using System;
using System.Linq;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.ServerWizard.Infrastructure;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;
using Oblatix.ManicTime.ServerWizard.ServerWizard;
using Oblatix.ManicTime.ServerWizard.SetupLogs;

namespace Oblatix.ManicTime.ServerWizard
{
  public class ManicTimeServerWizardModule : Autofac.Module
  {
    protected override void Load(ContainerBuilder builder)
    {
      builder.RegisterType<ApplicationController>().SingleInstance();

      foreach (var type in Assembly.GetExecutingAssembly()
        .GetTypes()
        .Where(t => t.IsClass && !t.IsAbstract && t.ToString().EndsWith("ViewModel")))
      {
        builder.RegisterType(type).PropertiesAutowired(PropertyWiringOptions.PreserveSetValues);
      }

      builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly())
        .Where(t => t.ImplementsInterface<IWindowInitializer>());

      // ServerWizardViewModel also matched the loop above; Autofac uses the last registration as
      // the default, so this single-instance one wins and every consumer shares one wizard and one
      // SetupLog.
      builder.RegisterType<ServerWizardViewModel>().SingleInstance();
      builder.RegisterType<SetupLog>().SingleInstance();

      // One shared instance of each preloader, so a page awaits the load that ShellViewModel
      // started.
      builder.RegisterAssemblyTypes(Assembly.GetExecutingAssembly())
        .Where(t => t.ImplementsInterface<IDataPreloader>())
        .As<IDataPreloader>()
        .SingleInstance();
    }
  }
}
