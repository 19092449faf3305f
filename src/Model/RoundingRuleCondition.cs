namespace solbeto.Model
{
    public class RoundingRuleCondition
    {
    }
}
