namespace solbeto.Model
{
    /// <summary>
    /// A SOLVENORhow device found on the local network: its advertised name and address.
    /// </summary>
    public class ServiceInfo
    {
        public string ServiceName { get; set; }
        public string IPAddress { get; set; }
    }
}
