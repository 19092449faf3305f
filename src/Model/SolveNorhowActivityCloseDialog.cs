namespace solbeto.Model
{
    /// <summary>
    /// Carries only version, interactive and activity, with no extra data.
    /// </summary>
    public class SolveNorhowActivityCloseDialog : ISolveNorhowActivity
    {
        public int version { get; set; }
        public bool interactive { get; set; }
        public string activity { get; set; }
    }
}
