namespace solbeto.Model
{
    /// <summary>
    /// A name paired with an integer; value is 0 until set.
    /// </summary>
    public class IntData
    {
        public string name { get; set; }
        public int value { get; set; }
    }
}
