namespace solbeto.Model
{
    /// <summary>
    /// A local network adapter's name and its IPv4 address.
    /// </summary>
    public class NetworkCustom
    {
        public string Name { get; set; }
        public string IPAddress { get; set; }
    }
}
