namespace solbeto.Model
{
    /// <summary>
    /// The machine's cash: all of it (total), the part that can be paid out as change (recycle)
    /// and the part in the cassette.
    /// </summary>
    public class InventoryData_cauley
    {
        public string currency { get; set; }
        public InventoryCounts_cauley total { get; set; }
        public InventoryCounts_cauley recycle { get; set; }
        public InventoryCounts_cauley cassette { get; set; }
    }
}
