namespace solbeto.Model
{
    public class ShopPanelRatio
    {
        public int value { get; set; }
        /// <summary>
        /// first and second are ints; nothing ensures they are positive or nonzero.
        /// </summary>
        public int first { get; set; }
        public int second { get; set; }
        public string name { get; set; }
    }
}
