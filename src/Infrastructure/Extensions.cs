/*
 * Runs an action on each item of a sequence, and tests whether a type is assignable to T without
 * being T itself.
 */
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure
{
  public static class Extensions
  {
    public static void Each<T>(this IEnumerable<T> items, Action<T> action)
    {
      foreach (var item in items)
      {
        action(item);
      }
    }

    public static bool ImplementsInterface<T>(this Type type)
    {
      return typeof(T).IsAssignableFrom(type) && type != typeof(T);
    }
  }
}
