using System.Collections.Generic;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Ui;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ioc
{
  /// <summary>
  /// Builds the container: the Autofac modules of the given assemblies, the window infrastructure
  /// and every IModuleInitializer, which all run once the container is built.
  /// </summary>
  public class ApplicationConfigurator
  {
    private readonly List<Assembly> _assemblies = new List<Assembly>();

    public ApplicationConfigurator WithAssembly(Assembly assembly)
    {
      _assemblies.Add(assembly);
      return this;
    }

    public IServiceLocator Configure()
    {
      var builder = new ContainerBuilder();
      var assemblies = _assemblies.ToArray();

      builder.RegisterAssemblyModules(assemblies);
      builder.RegisterType<WindowManager>().As<IWindowManager>().SingleInstance();
      builder.RegisterType<ViewModelBinder>().SingleInstance();
      builder.RegisterType<ServiceLocator>().As<IServiceLocator>().SingleInstance();
      builder.RegisterAssemblyTypes(assemblies).Where(t => t.ImplementsInterface<IModuleInitializer>()).As<IModuleInitializer>();

      var container = builder.Build();
      container.Resolve<IEnumerable<IModuleInitializer>>().Each(i => i.Initialize());

      return container.Resolve<IServiceLocator>();
    }
  }
}
