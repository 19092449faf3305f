/*
 * Defines two shapes of the same product category. CategoryLite is a plain class whose _id is
 * marked as a key for both data annotations and Dapper.Contrib. Category stores the same fields in
 * Realm and keeps them out of PropertyChanged notification. Both carry a parent_id link and
 * topping rules: whether a topping is required, whether several are allowed, and minimum and
 * maximum counts.
 */
namespace solbeto.Model
{
    public class CategoryLite
    {
        [System.ComponentModel.DataAnnotations.Key]
        [Dapper.Contrib.Extensions.Key]
        public string _id { get; set; }
        public string name { get; set; }
        public string parent_id { get; set; }
        public bool required_select_topping { get; set; }
        public bool select_multiple_topping { get; set; }
        public int minimum_topping { get; set; }
        public int maximum_topping { get; set; }
        public string type { get; set; }
        public bool is_exempt_from_weighting { get; set; }
    }
    public class Category : Realms.RealmObject
    {
        [Realms.PrimaryKey]
        [PropertyChanged.DoNotNotify]
        public string _id { get; set; }
        [PropertyChanged.DoNotNotify]
        public string name { get; set; }
        [PropertyChanged.DoNotNotify]
        public string parent_id { get; set; }
        [PropertyChanged.DoNotNotify]
        public bool required_select_topping { get; set; }
        [PropertyChanged.DoNotNotify]
        public bool select_multiple_topping { get; set; }
        [PropertyChanged.DoNotNotify]
        public int minimum_topping { get; set; }
        [PropertyChanged.DoNotNotify]
        public int maximum_topping { get; set; }
        [PropertyChanged.DoNotNotify]
        public string type { get; set; }
        [PropertyChanged.DoNotNotify]
        public bool is_exempt_from_weighting { get; set; }

        /// <summary>
        /// Only id, name and parent_id are printed. A null parent_id prints as empty, e.g. "id:1,
        /// name:Drinks, parent_id:".
        /// </summary>
        public override string ToString()
        {
            return string.Format("id:{0}, name:{1}, parent_id:{2}", _id, name, parent_id);
        }
    }
   
}
