using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Persisted Realm type with no properties of its own.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductSKUShop : RealmObject
    {
    }
}
