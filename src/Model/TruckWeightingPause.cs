namespace solbeto.Model
{
    public class TruckWeightingPause
    {
        public string id { get; set; }
        public string weightIn { get; set; }
        public string weightOut { get; set; }
        public string weightNet { get; set; }
        public string driverName { get; set; }
        public int vehicleRegisteredNumber { get; set; }
        public string weightInAt { get; set; }
        public string weightOutAt { get; set; }
        public string weightDeduct { get; set; }
        public string weightDeductType { get; set; }
        public string productName { get; set; }
        public string productId { get; set; }
    }
}
