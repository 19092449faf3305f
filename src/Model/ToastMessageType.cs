namespace solbeto.Model
{
    /// <summary>
    /// Provides a list of toast message type to display the message box.
    /// </summary>
    public enum ToastMessageType
    {
        /// <summary>
        /// Success is 0, so an unset value reads as Success.
        /// </summary>
        Success,
        Failed,
        Warning,
        Error,
        Info
    }
}
