namespace solbeto.Model
{
    public class ReportSaleProduct
    {
        /// <summary>
        /// no is text, so a string sort puts "10" before "2".
        /// </summary>
        public string no { get; set; }
        public string name { get; set; }
        public int count { get; set; }
    }
}
