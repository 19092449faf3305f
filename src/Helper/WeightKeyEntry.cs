namespace solbeto.Helper
{
    /// <summary>
    /// The weight deduction numpad: applies one key ("0"-"9", ".", "back", "clear") to the text
    /// typed so far and returns the new text.
    /// </summary>
    public static class WeightKeyEntry
    {
        public static string Apply(string current, string key)
        {
            string text = string.IsNullOrEmpty(current) ? "0" : current;
            switch (key)
            {
                case "clear":
                    return "0";
                case "back":
                    // Removing the last character of a single digit leaves "0", never an empty input.
                    return text.Length > 1 ? text.Substring(0, text.Length - 1) : "0";
                case ".":
                    // One decimal point at most.
                    return text.Contains(".") ? text : text + ".";
                default:
                    if (key == null || key.Length != 1 || !char.IsDigit(key[0]))
                    {
                        return text;
                    }
                    // A leading zero is replaced by the first digit: "0" then "5" gives "5".
                    return text == "0" ? key : text + key;
            }
        }
    }
}
