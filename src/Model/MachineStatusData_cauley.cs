namespace solbeto.Model
{
    public class MachineStatusData_cauley
    {
        /// <summary>
        /// Three strings as sent. status is free text, not an enum.
        /// </summary>
        public string status { get; set; }
        public string machineId { get; set; }
        public string model { get; set; }
    }
}
