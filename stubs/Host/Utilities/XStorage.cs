// Stand-in for the host application's xml property storage (Zenlelio.Micro.Utilities): named
// values kept as elements of one xml element.
using System;
using System.Globalization;
using System.Xml.Linq;

namespace Zenlelio.Micro.Utilities
{
    public partial interface IXStorage
    {
        void SetElementValue(string name, object value);

        /// <summary>
        /// Returns the text stored under the name, or null.
        /// </summary>
        string GetElementValue(string name);
    }

    public partial class XStorage : IXStorage
    {
        private readonly XElement element = new XElement("Storage");

        public void SetElementValue(string name, object value)
        {
            this.element.SetElementValue(name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public string GetElementValue(string name)
        {
            return this.element.Element(name)?.Value;
        }
    }
}
