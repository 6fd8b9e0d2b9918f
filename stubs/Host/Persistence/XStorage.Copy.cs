// Stand-in for the host application's persistence storage, continued: copying an element, listing
// and removing its children, and child elements that hold a value.
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Zenlelio.Micro
{
    public partial interface IXStorage
    {
        IXStorage Clone();

        IXStorage[] GetElements();

        void RemoveNodes();

        /// <summary>
        /// Sets the value of the child element of the name, adding it when missing.
        /// </summary>
        void SetElementValue(string name, object value);
    }

    public partial class XStorage
    {
        public IXStorage Clone()
        {
            return new XStorage(new XElement(this.Element));
        }

        public IXStorage[] GetElements()
        {
            return this.Element.Elements().Select(e => (IXStorage)new XStorage(e)).ToArray();
        }

        public void RemoveNodes()
        {
            this.Element.RemoveNodes();
        }

        public void SetElementValue(string name, object value)
        {
            this.Element.SetElementValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
