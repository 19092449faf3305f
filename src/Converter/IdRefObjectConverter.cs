using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace solbeto.Converter
{
    /// <summary>
    /// The server sends a reference either as the referenced object or as its id alone. For model
    /// classes with a string _id, a plain id string becomes an object with only _id set; an object
    /// reads as usual. Writing is left to the default serializer.
    /// </summary>
    public class IdRefObjectConverter : JsonConverter
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfo> IdProperties = new ConcurrentDictionary<Type, PropertyInfo>();

        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return GetIdProperty(objectType) != null;
        }

        private static PropertyInfo GetIdProperty(Type objectType)
        {
            return IdProperties.GetOrAdd(objectType, t =>
            {
                if (!t.IsClass || t == typeof(string) || t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null) return null;
                PropertyInfo p = t.GetProperty("_id", BindingFlags.Public | BindingFlags.Instance);
                return p != null && p.PropertyType == typeof(string) && p.CanWrite ? p : null;
            });
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.TokenType == JsonToken.String)
            {
                object reference = Activator.CreateInstance(objectType);
                GetIdProperty(objectType).SetValue(reference, (string)reader.Value);
                return reference;
            }
            if (reader.TokenType == JsonToken.StartObject)
            {
                object target = existingValue ?? Activator.CreateInstance(objectType);
                serializer.Populate(reader, target);
                return target;
            }
            // Any other token (number, array...) is skipped and the member keeps no value.
            JToken.Load(reader);
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
