using System.Collections.Generic;
using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Has no key of its own. Its options are the child list, which is get-only.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductAttribute : RealmObject
    {
        public IList<ProductAttributeChild> child { get; } = new List<ProductAttributeChild>();
    }
}
