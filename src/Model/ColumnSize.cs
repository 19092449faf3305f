namespace solbeto.Model
{
    /// <summary>
    /// A named size option: value identifies it, width and height give its dimensions.
    /// </summary>
    public class ColumnSize
    {
        public int value { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public string name { get; set; }
    }
}
