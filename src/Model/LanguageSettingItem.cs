namespace solbeto.Model
{
    public class LanguageSettingItem
    {
        /// <summary>
        /// The four-argument constructor removes the implicit parameterless one, so this one is
        /// declared to keep creating instances with no arguments possible.
        /// </summary>
        public LanguageSettingItem()
        {
        }

        public LanguageSettingItem(string languageCode, string languageName, int displayOrder, bool isVisible)
        {
            LanguageCode = languageCode;
            LanguageName = languageName;
            DisplayOrder = displayOrder;
            IsVisible = isVisible;
        }

        public string LanguageCode { get; set; }
        public string LanguageName { get; set; }
        public int DisplayOrder { get; set; }
        public bool IsVisible { get; set; }
    }
}
