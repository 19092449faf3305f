namespace solbeto.Model
{
    /// <summary>
    /// Rounding applied to a discount: the rule (a RoundingRuleCondition value) and its step.
    /// </summary>
    public class DiscountRoundingSettings
    {
        public int rule { get; set; }
        public double ruleValue { get; set; }
    }
}
