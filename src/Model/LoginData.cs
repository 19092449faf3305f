/*
 * Realm-persisted record holding an email and a pwd string; each property reads and writes through
 * the Realm store once the object is managed, and through private backing fields before that.
 */
using Realms;
using PropertyChanged;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class LoginData : RealmObject
    {
#pragma warning disable CS0169, IDE0044
        private string _email;

        /// <summary>
        /// Before Realm manages the object, setters raise the change notification themselves; once
        /// managed, SetValue handles storage.
        /// </summary>
        [DoNotNotify]
        [Preserve]
        [WovenProperty]
        public string email { get => IsManaged ? (string)GetValue(nameof(email)) : _email; set { if (IsManaged) SetValue(nameof(email), value); else { _email = value; RaisePropertyChanged(nameof(email)); } } }

        private string _pwd;
        [DoNotNotify]
        [Preserve]
        [WovenProperty]
        public string pwd { get => IsManaged ? (string)GetValue(nameof(pwd)) : _pwd; set { if (IsManaged) SetValue(nameof(pwd), value); else { _pwd = value; RaisePropertyChanged(nameof(pwd)); } } }
#pragma warning restore CS0169, IDE0044

        [Preserve]
        public LoginData()
        {
        }
    }
}
