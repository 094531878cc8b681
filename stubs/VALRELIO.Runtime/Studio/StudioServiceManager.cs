/*
 * Stand-in for the studio's service manager (VALRELIO.Studio.Extensibility.Service), which is the
 * host's and can't be had here: the host registers its services, and GetService answers what was
 * registered for a type, or null.
 */
using System;
using System.Collections.Generic;

namespace VALRELIO.Studio.Extensibility.Service
{
    public static class StudioServiceManager
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static void RegisterService<T>(T service)
        {
            _services[typeof(T)] = service;
        }

        public static T GetService<T>()
        {
            object service;
            return _services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}
