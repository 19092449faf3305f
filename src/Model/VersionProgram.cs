namespace solbeto.Model
{
    /// <summary>
    /// One release note, with its timestamp kept as a string.
    /// </summary>
    public class VersionProgram
    {
        public string title { get; set; }
        public string content { get; set; }
        public string timestamp { get; set; }
    }
}
