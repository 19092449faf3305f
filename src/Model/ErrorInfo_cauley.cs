namespace solbeto.Model
{
    public class ErrorInfo_cauley
    {
        public string code { get; set; }
        public string message { get; set; }
        /// <summary>
        /// Nullable, so an error without an id leaves it null.
        /// </summary>
        public long? id { get; set; }
    }
}
