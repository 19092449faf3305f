/*
 * Realm-persisted record of two integer counters, balances and max, both starting at 0.
 */
using System;
using Realms;
using System.Net.NetworkInformation;
using PropertyChanged;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    [AddINotifyPropertyChangedInterface]
    public class BalancesData : RealmObject
    {

        /// <summary>
        /// Each new instance gets a fresh GUID string, so objects have distinct primary keys unless
        /// one is assigned. DoNotNotify keeps these properties out of the generated change
        /// notifications.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        [DoNotNotify]
        public string _id {get;set;} = Guid.NewGuid().ToString();

        [Preserve]
        [DoNotNotify]
        public int balances { get; set; } = 0;

        [Preserve]
        [DoNotNotify]
        public int max { get; set; } = 0;


    }
}
