/*
 * Resolves services by generic type or by Type, optionally with a string key, either as one
 * instance or as a sequence.
 */
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ioc
{
    public interface IServiceLocator
    {
        IEnumerable<TService> GetAllInstances<TService>();

        TService GetInstance<TService>();

        TService GetInstance<TService>(string key);

        IEnumerable<object> GetAllInstances(Type serviceType);

        object GetInstance(Type serviceType);

        object GetInstance(Type serviceType, string key);
    }
}
