using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace solbeto.Helper
{
    /// <summary>
    /// Clone copies only what Json.NET serializes, and it rebuilds the object as the declared T
    /// rather than the runtime type.
    /// </summary>
    public static class ObjectCopier
    {
        /// <summary>
        /// Perform a deep Copy of the object using Json.
        /// The result is a Copy of the original, it does not contain reference to the original
        /// object for which the function is called
        /// </summary>
        /// <typeparam name="T">The type of object being copied.</typeparam>
        /// <param name="source">The object instance to copy.</param>
        /// <returns>The Copied object.</returns>
        public static T Clone<T>(this T source)
        {
            // Null gives default(T); for non-nullable value types this check never matches.
            if (source == null)
            {
                return default(T);
            }

            // Serialize to JSON string
            var serialized = JsonConvert.SerializeObject(source, new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                ContractResolver = AppSettings.jsonClone
            });

            // Deserialize to T
            return JsonConvert.DeserializeObject<T>(serialized);
        }

        private static class AppSettings
        {
            /// <summary>
            /// A single shared resolver, so Json.NET's cached type contracts are reused across
            /// calls.
            /// </summary>
            public static readonly IContractResolver jsonClone = new DefaultContractResolver();
        }
    }
}
