/*
 * Stores a topping category as a Realm-persisted object, holding its selection limits, sort order
 * and the ProductTopping entries linked through toppings.
 */
using PropertyChanged;
using Realms;
using System.Collections.Generic;

namespace solbeto.Model
{
    [PreserveAttribute(true, false)]
    public class CategoryTopping : RealmObject
    {
        /// <summary>
        /// Unlike the GUID keys in the other cached models, this _id has no PrimaryKey attribute,
        /// so Realm does not enforce its uniqueness.
        /// </summary>
        [DoNotNotify]
        public string _id { get; set; }

        [DoNotNotify]
        public string name { get; set; }

        [DoNotNotify]
        public bool required_select_topping { get; set; }

        [DoNotNotify]
        public bool select_multiple_topping { get; set; }

        /// <summary>
        /// Neither count is checked against the other or against toppings.Count here, so callers
        /// must keep the minimum within the maximum.
        /// </summary>
        [DoNotNotify]
        public int minimum_topping { get; set; }

        [DoNotNotify]
        public int maximum_topping { get; set; }

        [DoNotNotify]
        public int sort_index { get; set; }

        [DoNotNotify]
        public bool status_topping { get; set; }

        /// <summary>
        /// A getter-only IList on a RealmObject is a Realm-managed to-many link, so add to it in
        /// place rather than assigning a new list.
        /// </summary>
        public IList<ProductTopping> toppings { get; }

        public override string ToString() => $"id:{_id}, name:{name}";
    }

}
