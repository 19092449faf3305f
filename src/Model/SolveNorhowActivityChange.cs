namespace solbeto.Model
{
    public class SolveNorhowActivityChange : ISolveNorhowActivity
    {
        public int version { get; set; }
        public bool interactive { get; set; }
        public string activity { get; set; }
        /// <summary>
        /// change is a double, so sums can carry binary rounding error.
        /// </summary>
        public double change { get; set; }
        public string currency { get; set; }
        public string shopName { get; set; }
        public string posOS { get; set; }
    }
}
