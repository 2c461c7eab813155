/*
 * Answers each IServiceLocator request by resolving from the Autofac component context passed in.
 * Keyed lookups use keyed registrations, and lists come from resolving IEnumerable of the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ioc
{
  /// <summary>
  /// IServiceLocator over an Autofac container.
  /// </summary>
  public class ServiceLocator : IServiceLocator
  {
    private readonly IComponentContext _context;

    public ServiceLocator(IComponentContext context)
    {
      _context = context;
    }

    public IEnumerable<TService> GetAllInstances<TService>()
    {
      return _context.Resolve<IEnumerable<TService>>();
    }

    public TService GetInstance<TService>()
    {
      return _context.Resolve<TService>();
    }

    public TService GetInstance<TService>(string key)
    {
      return _context.ResolveKeyed<TService>(key);
    }

    public IEnumerable<object> GetAllInstances(Type serviceType)
    {
      // For a runtime type the closed IEnumerable<serviceType> is built by reflection, for example
      // IEnumerable<IModuleInitializer>. The cast to IEnumerable<object> relies on covariance, and
      // ToArray takes a snapshot.
      return ((IEnumerable<object>)_context.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToArray();
    }

    public object GetInstance(Type serviceType)
    {
      return _context.Resolve(serviceType);
    }

    public object GetInstance(Type serviceType, string key)
    {
      return _context.ResolveKeyed(key, serviceType);
    }
  }
}
