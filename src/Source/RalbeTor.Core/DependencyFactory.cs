/*
 * Keeps a process-wide map from a type to a factory. Register replaces any earlier factory for the
 * same type, and Resolve runs the factory on every call, so Program's lambdas yield a fresh object
 * each time.
 */
using System;
using System.Collections.Concurrent;

namespace RalbeTor.Core
{
    public static class DependencyFactory
    {
        private static readonly ConcurrentDictionary<Type, Func<object>> factories = new ConcurrentDictionary<Type, Func<object>>();

        public static void Register<T>(Func<T> factory) where T : class
        {
            factories[typeof(T)] = factory;
        }

        public static T Resolve<T>(bool required = false)
        {
            Func<object> factory;

            if (factories.TryGetValue(typeof(T), out factory))
            {
                return (T)factory();
            }
            if (required)
            {
                throw new InvalidOperationException("DependencyFactory: no service is registered for " + typeof(T).FullName + ".");
            }
            // Without a registration, Resolve returns default(T), which is null for classes,
            // unless required is true.
            return default(T);
        }
    }
}
