using Realms;

namespace solbeto.Model
{
    [Preserve(AllMembers = true)]
    public class WeightInfo : RealmObject
    {
        public double weight_net { get; set; }
    }
}
