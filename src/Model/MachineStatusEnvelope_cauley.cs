namespace solbeto.Model
{
    public class MachineStatusEnvelope_cauley
    {
        public MachineStatusData_cauley data { get; set; }
        /// <summary>
        /// success defaults to false, so an envelope without that field reads as failed.
        /// </summary>
        public ErrorInfo_cauley error { get; set; }
        public bool success { get; set; }
    }
}
