// Stand-in for the host application's options service: stores option values per category in
// memory.
using System;
using System.Collections.Concurrent;

namespace Zenlelio.Micro.Interfaces
{
    public class OptionsService : IOptionsService
    {
        private readonly ConcurrentDictionary<Tuple<OptionCategory, string>, object> values =
            new ConcurrentDictionary<Tuple<OptionCategory, string>, object>();

        public T GetValue<T>(OptionCategory category, string key, T defaultValue)
        {
            return this.values.TryGetValue(Tuple.Create(category, key), out var value) ? (T)value : defaultValue;
        }

        public T GetValue<T>(string key, T defaultValue)
        {
            return this.GetValue(OptionCategory.General, key, defaultValue);
        }

        public void SetValue<T>(OptionCategory category, string key, T value)
        {
            this.values[Tuple.Create(category, key)] = value;
        }

        public void SetValue<T>(string key, T value)
        {
            this.SetValue(OptionCategory.General, key, value);
        }
    }
}
