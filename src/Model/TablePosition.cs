namespace solbeto.Converter
{
    /// <summary>
    /// Declared in namespace solbeto.Converter, not solbeto.Model, so import that namespace.
    /// </summary>
    public class TablePosition
    {
        public bool IsHidden { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
