namespace solbeto.Model
{
    public class ShoppingCartTotalSales
    {
        /// <summary>
        /// int count, so it holds at most int.MaxValue.
        /// </summary>
        public int total_sales { get; set; }
    }
}
