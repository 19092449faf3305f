namespace solbeto.Model
{
    /// <summary>
    /// Wraps any value under a lowercase data property.
    /// </summary>
    public class BodyResponse<T>
    {
        public T data { get; set; }

        public BodyResponse(T data)
        {
            this.data = data;
        }
    }
}
