namespace solbeto.Model
{
    /// <summary>
    /// A row of the TruckWeightingPauses table: a truck weighing parked between the in and out
    /// weighings.
    /// </summary>
    public class TruckWeightingPause
    {
        public int? id { get; set; }
        public string productId { get; set; }
        public string productName { get; set; }
        public string driverName { get; set; }
        public string vehicleRegisteredNumber { get; set; }
        public double weightIn { get; set; }
        public double weightOut { get; set; }
        public string weightInAt { get; set; }
        public string weightOutAt { get; set; }
        public double weightDeduct { get; set; }
        public string weightDeductType { get; set; }
        public double weightNet { get; set; }
    }
}
