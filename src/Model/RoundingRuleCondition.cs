namespace solbeto.Model
{
    public class RoundingRuleCondition
    {
        public int value { get; set; }
        public string description { get; set; }
        public string name { get; set; }

        /// <summary>
        /// The rules as the condition lists number them: 0 none, 1 up, 2 down, 3 auto.
        /// </summary>
        public enum Type
        {
            NoAdjust = 0, ForceUp = 1, ForceDown = 2, ForceAuto = 3
        }
    }
}
