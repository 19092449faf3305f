namespace solbeto.Model
{
    public class TablePosition
    {
        public bool IsHidden { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
