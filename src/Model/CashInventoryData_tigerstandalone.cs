namespace solbeto.Model
{
    /// <summary>
    /// One denomination in the machine: its value, how many it holds, and "Coin" or a note type.
    /// </summary>
    public class CashInventoryData_tigerstandalone
    {
        public double value { get; set; }
        public double amount { get; set; }
        public string type { get; set; }
    }
}
