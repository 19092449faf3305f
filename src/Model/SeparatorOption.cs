namespace solbeto.Model
{
    /// <summary>
    /// A separator choice: the text put between names and the label shown for it.
    /// </summary>
    public class SeparatorOption
    {
        public SeparatorOption(string value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public string Value { get; set; }
        public string DisplayName { get; set; }
    }
}
