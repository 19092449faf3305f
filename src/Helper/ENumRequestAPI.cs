namespace solbeto.Helper
{
    /// <summary>
    /// The server's success flag in its responses (InfoResponse.success): 1 when the request
    /// succeeded, 0 when it did not.
    /// </summary>
    public enum ENumRequestAPI
    {
        Failed = 0,
        Success = 1
    }
}
