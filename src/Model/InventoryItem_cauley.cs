namespace solbeto.Model
{
    public class InventoryItem_cauley
    {
        public double value { get; set; }
        /// <summary>
        /// Like value, qty is a double, so it is not limited to whole numbers.
        /// </summary>
        public double qty { get; set; }
    }
}
