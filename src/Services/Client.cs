namespace solbeto.Services
{
    /// <summary>
    /// The value of a server response's success field when the request succeeded.
    /// </summary>
    public static class Client
    {
        public const int HttpSuccess = 1;
    }
}
