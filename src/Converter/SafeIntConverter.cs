using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace solbeto.Converter
{
    /// <summary>
    /// Reads an int from a JSON integer, a float (rounded) or a numeric string. Null, an empty
    /// string or anything that is not a number reads as 0 instead of failing the message.
    /// </summary>
    public class SafeIntConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int) || objectType == typeof(int?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            switch (token.Type)
            {
                case JTokenType.Integer:
                    // Clamped to int's range: 3000000000 reads as 2147483647.
                    long l = token.Value<long>();
                    return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, l));
                case JTokenType.Float:
                    double d = token.Value<double>();
                    // NaN and infinities read as 0 instead of overflowing the cast.
                    if (double.IsNaN(d) || double.IsInfinity(d)) return 0;
                    // Math.Round rounds halves to even: 2.5 gives 2, 3.5 gives 4.
                    return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(d)));
                case JTokenType.Boolean:
                    // true reads as 1, false as 0.
                    return token.Value<bool>() ? 1 : 0;
                case JTokenType.String:
                    string s = token.Value<string>()?.Trim();
                    // Trimmed and read with the invariant culture: " 42 " gives 42, "1,5" is not a
                    // number and gives 0.
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) return i;
                    // A decimal string is rounded like a float: "12.6" gives 13.
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double ds) && !double.IsNaN(ds) && !double.IsInfinity(ds))
                        return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Round(ds)));
                    return 0;
                default:
                    return 0;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null int? is written as 0, never as JSON null.
            writer.WriteValue(value == null ? 0 : (int)value);
        }
    }
}
