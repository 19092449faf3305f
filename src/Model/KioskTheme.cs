namespace solbeto.Model
{
    public class KioskTheme
    {
        /// <summary>
        /// A string, not a colour type; it is null until set.
        /// </summary>
        public string BrandColor { get; set; }
    }
}
