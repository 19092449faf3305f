/*
 * Payment-method models for EDC terminals: EDCPayment is stored in Realm, while
 * EDCProviderFilterItem and ExtraEDCPaymentOption are plain objects built around the ProviderType
 * enum.
 */
using solbeto.EDCLib.Model.Enum;
using Realms;

namespace solbeto.Model
{
    public class EDCPayment: RealmObject
    {
        /// <summary>
        /// Realm keeps _id unique across stored EDCPayment objects, so adding a second object with
        /// the same _id fails unless it is written as an update.
        /// </summary>
        [PrimaryKey]
        [PropertyChanged.DoNotNotify]
        public string _id { get; set; }
        [PropertyChanged.DoNotNotify]
        public string name_th { get; set; }
        [PropertyChanged.DoNotNotify]
        public string name_en { get; set; }
        [PropertyChanged.DoNotNotify]
        public string image { get; set; }
        [PropertyChanged.DoNotNotify]
        public string type { get; set; }
        [PropertyChanged.DoNotNotify]
        public string provider_name { get; set; }

        [PropertyChanged.DoNotNotify]
        public string edc_model { get; set; }

        /// <summary>
        /// Realm needs a public parameterless constructor to rebuild objects it reads back.
        /// </summary>
        public EDCPayment()
        {
           
        }
    }

    public class EDCProviderFilterItem
    {
        public ProviderType? Provider { get; set; }
        public string DisplayName { get; set; }

        public EDCProviderFilterItem(ProviderType? provider, string displayName)
        {
            Provider = provider;
            DisplayName = displayName;
        }

        /// <summary>
        /// A null Provider means no filter and shows as ALL. Otherwise the enum member name is
        /// shown, not DisplayName.
        /// </summary>
        public override string ToString()
        {
            if (Provider == null)
            {
                return "ALL";
            }

            return Provider.Value.ToString();
        }
    }

    public class ExtraEDCPaymentOption
    {
        public string _id { get; set; }
        public string name_th { get; set; }
        public string name_en { get; set; }
        public string image { get; set; }
        public string type { get; set; }
        public ProviderType provider { get; set; }

        public string display_name { get; set; }
    }
        
}
