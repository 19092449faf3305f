// Stand-in for Prism (Prism.Wpf): Prism.Common.ParametersBase, the key/value store behind
// DialogParameters and NavigationParameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> _entries = new List<KeyValuePair<string, object>>();

        public object this[string key]
        {
            get
            {
                foreach (var entry in _entries)
                    if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                        return entry.Value;
                return null;
            }
        }

        public void Add(string key, object value)
        {
            _entries.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool ContainsKey(string key)
        {
            return _entries.Any(e => string.Equals(e.Key, key, StringComparison.Ordinal));
        }

        /// <summary>The first value stored under the key, converted to T; default(T) when the key is absent.</summary>
        public T GetValue<T>(string key)
        {
            foreach (var entry in _entries)
                if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                    return Convert<T>(entry.Value);
            return default(T);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return _entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static T Convert<T>(object value)
        {
            if (value == null)
                return default(T);
            if (value is T typed)
                return typed;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
                return (T)(value is string text ? Enum.Parse(target, text) : Enum.ToObject(target, value));
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return (T)System.Convert.ChangeType(value, target, CultureInfo.CurrentCulture);
            var converter = TypeDescriptor.GetConverter(target);
            if (converter.CanConvertFrom(value.GetType()))
                return (T)converter.ConvertFrom(null, CultureInfo.CurrentCulture, value);
            return (T)value;
        }
    }
}
