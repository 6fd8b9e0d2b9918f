// Stand-in for the host application's object helpers (Zenlelio.Micro.Reflection): creating an
// object from an "assembly;type" source string, and the dictionary of named data contexts.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace Zenlelio.Micro.Reflection
{
    public static partial class Helpers
    {
        /// <summary>
        /// Creates an instance of the type named by "assembly;type", or null when the text names
        /// no loadable type.
        /// </summary>
        public static object ObjectFromSource(string source)
        {
            var parts = source?.Split(';');
            if (parts == null || parts.Length != 2)
            {
                return null;
            }

            var type = Assembly.Load(parts[0]).GetType(parts[1]);
            return type == null ? null : Activator.CreateInstance(type, true);
        }
    }

    public partial class ObjectNamespaceDictionary
    {
        private readonly ConcurrentDictionary<string, object> dataContexts = new ConcurrentDictionary<string, object>();

        public static ObjectNamespaceDictionary Instance { get; } = new ObjectNamespaceDictionary();

        public void RegisterDataContext(string key, object dataContext)
        {
            this.dataContexts[key] = dataContext;
        }

        /// <summary>
        /// Returns the data context registered under the key, or null.
        /// </summary>
        public object GetDataContext(string key)
        {
            return this.dataContexts.TryGetValue(key, out var dataContext) ? dataContext : null;
        }
    }
}
