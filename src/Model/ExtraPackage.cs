using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class ExtraPackage : RealmObject
    {
        /// <summary>
        /// A single flag for whether the e-commerce package is enabled.
        /// </summary>
        public bool enable_ecommerce { get; set; }
    }
}
