// Stand-in for the host application's service provider: holds the services the host registers
// and hands them out by type.
using System;
using System.Collections.Concurrent;
using Zenlelio.Micro.Interfaces;

namespace Zenlelio.Micro
{
    public class ApplicationServiceProvider : IApplicationServiceProvider
    {
        private static readonly Lazy<ApplicationServiceProvider> Lazy =
            new Lazy<ApplicationServiceProvider>(() => new ApplicationServiceProvider());

        private readonly ConcurrentDictionary<Type, object> services = new ConcurrentDictionary<Type, object>();

        public static IApplicationServiceProvider Instance => Lazy.Value;

        public T GetService<T>()
        {
            return this.services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
        }

        public void RegisterService<T>(T service)
        {
            this.services[typeof(T)] = service;
        }
    }
}
