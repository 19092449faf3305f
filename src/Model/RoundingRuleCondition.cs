namespace solbeto.Model
{
    public class RoundingRuleCondition
    {
        public int value { get; set; }
        public string description { get; set; }
        public string name { get; set; }
    }
}
