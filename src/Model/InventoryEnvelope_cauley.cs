namespace solbeto.Model
{
    public class InventoryEnvelope_cauley
    {
        public InventoryData_cauley data { get; set; }
        /// <summary>
        /// Defaults to false, so an envelope without this field reads as unsuccessful.
        /// </summary>
        public bool success { get; set; }
        public ErrorInfo_cauley error { get; set; }
    }
}
