// Stand-in for the host application's plug-in registry (Zenlelio.Micro.Reflection): the catalogs
// a plug-in assembly offers, and the provider that records the types the catalogs register and
// lists them by attribute.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.Micro.Reflection
{
    /// <summary>
    /// Marks a view model the host may create as the data context of a function under a key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public partial class DataContextEntryAttribute : Attribute
    {
        public string Key { get; }

        public bool IsOfKey(string key)
        {
            return this.Key == key;
        }
    }

    /// <summary>
    /// A registered plug-in type with one of its plug-in attributes.
    /// </summary>
    public partial class TypeInformation
    {
        public TypeInformation(Type type, Attribute attribute)
        {
            this.Type = type;
            this.Attribute = attribute;
        }

        public Type Type { get; }

        public Attribute Attribute { get; }
    }

    public partial interface IPlugInProvider
    {
        void RegisterPlugInType(Type type);

        IEnumerable<TypeInformation> GetPlugInTypes(Type attributeType);
    }

    public partial interface IPlugInCatalog
    {
        string Id { get; }

        void RegisterPlugIns(IPlugInProvider pluginProvider);
    }

    public partial class PlugInProvider : IPlugInProvider
    {
        private readonly ConcurrentQueue<TypeInformation> entries = new ConcurrentQueue<TypeInformation>();

        /// <summary>
        /// Records the type once for each plug-in attribute it carries.
        /// </summary>
        public void RegisterPlugInType(Type type)
        {
            foreach (Attribute attribute in type.GetCustomAttributes(false))
            {
                if (attribute is PlugInAttribute || attribute is DataContextEntryAttribute)
                {
                    this.entries.Enqueue(new TypeInformation(type, attribute));
                }
            }
        }

        /// <summary>
        /// Lists the registered types whose attribute is of the given kind, in registration order.
        /// </summary>
        public IEnumerable<TypeInformation> GetPlugInTypes(Type attributeType)
        {
            return this.entries.Where(entry => attributeType.IsInstanceOfType(entry.Attribute)).ToList();
        }
    }
}
