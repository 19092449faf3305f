namespace solbeto.Extensions
{
    public static class StringExtenstions
    {
        /// <summary>
        /// Returns the actual param if it is not only whitespace else returns empty string("")
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>System.String.</returns>
        public static string ValueOrDefault(this string text)
        {
            // Null also returns "", so callers never receive null.
            if(string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return text;
        }

        /// <summary>
        /// Translates the specified translation key.
        /// </summary>
        /// <param name="key">Translation key</param>
        /// <returns>System.String.</returns>
        public static string Translate(this string key)
        {
            // Direct cast: a non-string result throws InvalidCastException, and a null result is
            // returned as null.
            return (string)Localization.TranslationManager.Instance.Translate(key);
        }
    }
}
