// Stand-in for the host application's lookup of an optional service.
using Zenlelio.Micro.Interfaces;

namespace Zenlelio.Micro
{
    public static class ServiceProviderExtensions
    {
        /// <summary>
        /// Returns the registered service, or null when none is registered.
        /// </summary>
        public static T TryGetService<T>(this IApplicationServiceProvider provider)
            where T : class
        {
            return provider.GetService<T>();
        }
    }
}
