// Stand-in for the host application's plug-in attribute and code annotations
// (Zenlelio.Micro.Reflection).
using System;

namespace Zenlelio.Micro.Reflection
{
    /// <summary>
    /// Marks a class as a plug-in of the given type, under a key.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PlugInAttribute : Attribute
    {
        public PlugInAttribute(Type plugInType, string key = null)
        {
            this.PlugInType = plugInType;
            this.Key = key;
        }

        /// <summary>
        /// A type as key stands for its full name.
        /// </summary>
        public PlugInAttribute(Type plugInType, Type key)
            : this(plugInType, key.FullName)
        {
        }

        public Type PlugInType { get; }

        public string Key { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PublicAPIAttribute : Attribute
    {
    }
}
