namespace solbeto.Model
{
    /// <summary>
    /// The cash machine's answer to get_status_path + "/change_status": whether it can give change.
    /// </summary>
    public class ChangeStatusEnvelope_tigerstandalone
    {
        public bool? data { get; set; }
    }
}
