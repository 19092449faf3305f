/*
 * Holds a bitmap as one bit per dot, plus its height and width.
 */
namespace solbeto.Model
{
    public class BitmapData
    {
        public System.Collections.BitArray Dots { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }
}
