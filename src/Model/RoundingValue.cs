namespace solbeto.Model
{
    public class RoundingValue
    {
        /// <summary>
        /// value is a double with no range check here.
        /// </summary>
        public double value { get; set; }
        public string name { get; set; }
        public string description { get; set; }
    }
}
