/*
 * A Realm-stored unit keyed by the _id primary key, holding a name and __v. It implements
 * IPrototype<Unit> by casting the result of MemberwiseClone.
 */
using solbeto.Interface;
using PropertyChanged;
using Realms;
using System.ComponentModel.DataAnnotations;

namespace solbeto.Model
{
    public class Unit : Realms.RealmObject, IPrototype<Unit>
    {
        /// <summary>
        /// Realm uses _id as the primary key, so two stored units cannot share it.
        /// </summary>
        [PrimaryKey]
        [DoNotNotify]
        public string _id { get; set; }
        [DoNotNotify]
        public string name { get; set; }
        [DoNotNotify]
        public int __v { get; set; }

        

        public Unit CreateDeepCopy()
        {
            return (Unit)MemberwiseClone();
        }
    }
}
