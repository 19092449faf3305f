namespace solbeto.Model
{
    public class LanguageOption
    {
        /// <summary>
        /// Three strings; none is checked, and any may be null.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        public string Flag { get; set; }
    }
}
