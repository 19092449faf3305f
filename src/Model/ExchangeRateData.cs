/*
 * Caches one currency's Thai and English names, abbreviation, symbol and rate in Realm, keyed by a
 * generated string Id.
 */
using PropertyChanged;
using Realms;
using System;

namespace solbeto.Model
{
    #region [Realms Cache Object]
    [PreserveAttribute(true, false)]
    public class ExchangeRateData : RealmObject
    {
        /// <summary>
        /// Each new instance gets a fresh GUID, so separately constructed objects added to the
        /// realm get distinct keys unless Id is overwritten first.
        /// </summary>
        [PrimaryKey, DoNotNotify]
        public string Id { get; set; } = Guid.NewGuid().ToString();

        [DoNotNotify]
        public string name_th { get; set; }

        [DoNotNotify]
        public string name_en { get; set; }

        [DoNotNotify]
        public string abbreviation { get; set; }

        [DoNotNotify]
        public string symbol { get; set; }

        [DoNotNotify]
        public double rate { get; set; }

        [DoNotNotify]
        public double exchange_rate_change { get; set; }
    }
    #endregion
}
