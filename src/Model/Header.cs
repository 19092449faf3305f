namespace solbeto.Model
{
    /// <summary>
    /// One HTTP header the cash-machine configuration adds to every request.
    /// </summary>
    public class Header
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
