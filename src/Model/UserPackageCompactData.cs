using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// An empty RealmObject: the UserPackageCompactData type is in the schema with no stored
    /// fields.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class UserPackageCompactData : RealmObject
    {
    }
}
