/*
 * Pairs a shop with whether its prices exclude tax.
 */
namespace solbeto.Model
{
    public class ChangeBranchData
    {
        public Shop shop { get; set; }
        public bool isTaxExclusive { get; set; }
    }
}
