/*
 * Payloads for scale readings, with every value as a string, weight included; the truck variant
 * has weightInfo instead of weightAdjustment.
 */
namespace solbeto.Model
{
    public class DigitalScaleCallback
    {
        public string product { get; set; }
        public string weight { get; set; }
        public string weightAdjustment { get; set; }
    }

    public class DigitalScaleTruckCallback
    {
        public string product { get; set; }
        public string weight { get; set; }
        public string weightInfo { get; set; }
    }
}
