// Stand-in for the host application's persistence storage: an element of named attributes and
// child elements over System.Xml.Linq, and the interfaces and attribute that go with it.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Zenlelio.Micro
{
    public partial interface IXStorage
    {
        string Name { get; }

        IXStorage GetElement(string name);

        IXStorage[] GetElements(string name);

        T GetAttributeValue<T>(string name, T defaultValue);

        void SetAttributeValue(string name, object value);

        /// <summary>
        /// Adds the element in place of any child element of the same name.
        /// </summary>
        void SetElement(IXStorage element);

        void AddElement(IXStorage element);
    }

    public interface IXPersistable
    {
        void LoadFromXml(IXStorage st);

        void SaveToXml(IXStorage st);
    }

    /// <summary>
    /// Marks a member that is not stored.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class PersistenceIgnoreAttribute : Attribute
    {
    }

    public partial class XStorage : IXStorage
    {
        public XStorage(string name)
            : this(new XElement(name))
        {
        }

        public XStorage(XElement element)
        {
            this.Element = element;
        }

        public XElement Element { get; }

        public string Name => this.Element.Name.LocalName;

        public IXStorage GetElement(string name)
        {
            var child = this.Element.Element(name);
            return child == null ? null : new XStorage(child);
        }

        public IXStorage[] GetElements(string name)
        {
            return this.Element.Elements(name).Select(e => (IXStorage)new XStorage(e)).ToArray();
        }

        /// <summary>
        /// Reads the attribute as T in the invariant culture; a missing attribute gives the default.
        /// </summary>
        public T GetAttributeValue<T>(string name, T defaultValue)
        {
            var attribute = this.Element.Attribute(name);
            if (attribute == null)
            {
                return defaultValue;
            }

            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(attribute.Value);
        }

        public void SetAttributeValue(string name, object value)
        {
            this.Element.SetAttributeValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public void SetElement(IXStorage element)
        {
            this.Element.Elements(element.Name).Remove();
            this.AddElement(element);
        }

        public void AddElement(IXStorage element)
        {
            this.Element.Add(((XStorage)element).Element);
        }
    }
}
