namespace solbeto.Model
{
    public class ImageClassifierClass
    {
        public string product_id { get; set; }
        public string name { get; set; }
        public int image_samples { get; set; }
        public string imageUrl { get; set; }
        /// <summary>
        /// A plain bool with no change notification, so bound views do not see changes made in
        /// code.
        /// </summary>
        public bool ToggleDelete { get; set; }
    }
}
