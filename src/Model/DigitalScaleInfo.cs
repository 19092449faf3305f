/*
 * Display state of a digital scale: product text fields, the numeric weight and total, and flags
 * for open, edited, over-weight and under-weight.
 */
namespace solbeto.Model
{
    public class DigitalScaleInfo
    {
        public string productName { get; set; }
        public string productPrice { get; set; }
        public string productUnit { get; set; }
        public double weight { get; set; }
        public string unit { get; set; }
        public string total { get; set; }
        public bool isOpen { get; set; }
        public bool isEditWeight { get; set; }
        public bool isOverWeight { get; set; }

        public bool isUnderWeight { get; set; }
    }
}
