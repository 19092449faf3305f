/*
 * Defines a Realm-persisted district record. Each of its four string properties keeps a private
 * backing field while the object is unmanaged, and reads or writes Realm storage once IsManaged is
 * true. Unmanaged setters also raise PropertyChanged. The nested RealmHelper is what constructs
 * instances, copies the backing-field values into storage and reports the primary key.
 */
using PropertyChanged;
using Realms;
using Realms.Weaving;

namespace solbeto.Model
{
    [Realms.Preserve(AllMembers = true)]
    [Woven(typeof(RealmHelper))]
    public class
    DistrictLatest : RealmObject
    {
        /// <summary>
        /// These fields hold values only while the object is unmanaged. Once it is managed the
        /// getters ignore them, although CopyToRealm still reads them directly.
        /// </summary>
        private string idValue;
        private string districtNameThValue;
        private string districtNameEnValue;
        private string provinceIdValue;
        #region PROPERTIES
        /// <summary>
        /// _id is the primary key, so a managed write goes through SetValueUnique, while the other
        /// three properties use SetValue.
        /// </summary>
        [PrimaryKey]
        [DoNotNotify]
        [Preserve]
        [WovenProperty]
        public string _id
        {
            get
            {
                if (IsManaged)
                    return (string)GetValue (nameof (_id));
                return this.idValue;
            }

            set
            {
                // An unmanaged write stores the value locally and raises PropertyChanged
                // explicitly. A managed write skips that call and goes straight to Realm storage.
                if (!IsManaged)
                {
                    this.idValue = value;
                    this.RaisePropertyChanged (nameof (_id));
                    return;
                }

                SetValueUnique (nameof (_id), value);
            }
        }
        [DoNotNotify]
        [Preserve]
        [WovenProperty]
        public string DISTRICT_NAME_TH
        {
            get
            {
                if (IsManaged)
                    return (string)GetValue (nameof (DISTRICT_NAME_TH));
                return this.districtNameThValue;
            }

            set
            {
                if (!IsManaged)
                {
                    this.districtNameThValue = value;
                    this.RaisePropertyChanged (nameof (DISTRICT_NAME_TH));
                    return;
                }

                SetValue (nameof (DISTRICT_NAME_TH), value);
            }
        }
        [DoNotNotify]
        [Preserve]
        [WovenProperty]
        public string DISTRICT_NAME_EN
        {
            get
            {
                if (IsManaged)
                    return (string)GetValue (nameof (DISTRICT_NAME_EN));
                return this.districtNameEnValue;
            }

            set
            {
                if (!IsManaged)
                {
                    this.districtNameEnValue = value;
                    this.RaisePropertyChanged (nameof (DISTRICT_NAME_EN));
                    return;
                }

                SetValue (nameof (DISTRICT_NAME_EN), value);
            }
        }
        [DoNotNotify]
        [Preserve]
        [WovenProperty]
        public string PROVINCE_ID
        {
            get
            {
                if (IsManaged)
                    return (string)GetValue (nameof (PROVINCE_ID));
                return this.provinceIdValue;
            }

            set
            {
                if (!IsManaged)
                {
                    this.provinceIdValue = value;
                    this.RaisePropertyChanged (nameof (PROVINCE_ID));
                    return;
                }

                SetValue (nameof (PROVINCE_ID), value);
            }
        }
        #endregion
        #region CONSTRUCTORS
        [Preserve]
        public DistrictLatest ()
        {
            // Defaults are _id "0" and empty names, while PROVINCE_ID is left null. These setters
            // run while the object is unmanaged, so they fill the backing fields. That means the
            // empty names are non-null and get copied even when skipDefaults is true.
            this._id = "0";
            this.DISTRICT_NAME_TH = "";
            this.DISTRICT_NAME_EN = "";
        }
        #endregion
        #region HELPER
        private class RealmHelper : IRealmObjectHelper
        {
            [Preserve]
            public RealmHelper ()
            {
            }

            public IRealmObjectBase CreateInstance ()
            {
                return new DistrictLatest ();
            }

            [Preserve]
            public void CopyToRealm (IRealmObjectBase instance, bool update, bool skipDefaults)
            {
                // This reads the backing fields rather than the properties, because once IsManaged
                // is true the getters return Realm storage instead. With skipDefaults true, a null
                // field is skipped. For example, a fresh object has districtNameThValue "" and
                // provinceIdValue null, so DISTRICT_NAME_TH is written and PROVINCE_ID is not. _id
                // is not copied here; TryGetPrimaryKeyValue reports it instead.
                var district = (DistrictLatest)instance;
                if (!skipDefaults || district.districtNameThValue != null)
                    district.DISTRICT_NAME_TH = district.districtNameThValue;
                if (!skipDefaults || district.districtNameEnValue != null)
                    district.DISTRICT_NAME_EN = district.districtNameEnValue;
                if (!skipDefaults || district.provinceIdValue != null)
                    district.PROVINCE_ID = district.provinceIdValue;
            }

            [Preserve]
            public bool TryGetPrimaryKeyValue (IRealmObjectBase instance, out object value)
            {
                // This always returns true with the current _id, which is "0" unless a caller
                // assigned another value.
                var district = (DistrictLatest)instance;
                value = district._id;
                return true;
            }
        }
        #endregion
    }
}
