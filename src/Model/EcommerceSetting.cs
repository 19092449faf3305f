using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class EcommerceSetting : RealmObject
    {
        /// <summary>
        /// The e-commerce address, held as a single string.
        /// </summary>
        public string ecommerce_url { get; set; }
    }
}
