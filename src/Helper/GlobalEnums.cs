/*
 * Declares request-status and scan-emulation enums; none sets explicit values, so each member's
 * number is its position counted from 0, and reordering changes it.
 */
namespace solbeto.Helper
{
    public enum RequestIdSendKind
    {
        Success,
        Failed,
        Unknown,
        Processing
    }

    public enum RequestIdStatus
    {
        Success,
        Failed,
        Unconfirmed
    }

    public enum RequestIdStatusKind
    {
        NotFound,
        Processing,
        Completed,
        Error,
        Unavailable
    }

    public enum ScanEmulationMode
    {
        Normal,
        AltNumpad
    }
}
