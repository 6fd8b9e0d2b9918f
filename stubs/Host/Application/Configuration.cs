// Stand-in for the host application's configuration (Zenlelio.Micro.Application.Configuration):
// the configured processing methods and the initialization settings, kept in memory.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zenlelio.Micro.Application.Configuration
{
    public partial class ConfigurationManager
    {
        public static ConfigurationManager Instance { get; } = new ConfigurationManager();

        public UIConfiguration UIConfiguration { get; } = new UIConfiguration();
    }

    public partial class UIConfiguration
    {
        public List<UIProcessingMethodsItem> ProcessingMethods { get; } = new List<UIProcessingMethodsItem>();
    }

    /// <summary>
    /// A configured processing method, or a group of them when it names no function, source or
    /// data context.
    /// </summary>
    public partial class UIProcessingMethodsItem
    {
        public string Name { get; set; }

        public string Function { get; set; }

        public string Source { get; set; }

        public string DataContext { get; set; }

        public string VisibilityBinding { get; set; }

        public string IconSource { get; set; }

        public string HelpID { get; set; }

        public bool IsEnabled { get; set; } = true;

        public List<UIProcessingMethodsItem> Items { get; } = new List<UIProcessingMethodsItem>();
    }

    public partial interface IInitializationSettings
    {
        string GetValue(string section, string key, string defaultValue);

        void SetValue(string section, string key, string value);

        void ClearAllValuesStartingFromIndex(string section, int index);
    }

    public partial class InitializationSettings : IInitializationSettings
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> sections =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();

        public static IInitializationSettings Instance { get; } = new InitializationSettings();

        public string GetValue(string section, string key, string defaultValue)
        {
            return this.Section(section).TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void SetValue(string section, string key, string value)
        {
            this.Section(section)[key] = value;
        }

        /// <summary>
        /// Removes the numbered values of the section ("Function3") whose number is the index or
        /// higher.
        /// </summary>
        public void ClearAllValuesStartingFromIndex(string section, int index)
        {
            var values = this.Section(section);
            foreach (var key in values.Keys)
            {
                var digits = new string(key.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                if (digits.Length > 0 && int.Parse(digits) >= index)
                {
                    values.TryRemove(key, out _);
                }
            }
        }

        private ConcurrentDictionary<string, string> Section(string section)
        {
            return this.sections.GetOrAdd(section, s => new ConcurrentDictionary<string, string>());
        }
    }
}
