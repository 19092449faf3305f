using Realms;

namespace solbeto.Model
{
    /// <summary>
    /// Same fields as ProductTopping but a distinct Realm class, so its objects and primary keys
    /// are kept apart.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class ProductToppingForTransaction : RealmObject
    {
        [PrimaryKey]
        public string _id { get; set; }
        public CategoryTopping category { get; set; }
        public double cost { get; set; }
        public bool is_select_multiple_topping { get; set; }
        public bool is_text_decoration { get; set; }
        public string name { get; set; }
        public double price { get; set; }
        public double stock { get; set; }
    }
}
