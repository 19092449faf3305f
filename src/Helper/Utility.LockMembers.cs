using System.Threading.Tasks;

namespace solbeto.Helper
{
    /// <summary>
    /// The checks and warnings of the sale screen's lock: locking needs the login passcode that
    /// the lock screen unlocks with.
    /// </summary>
    public partial class Utility
    {
        /// <summary>
        /// True when a login passcode is stored in the settings, so the lock screen can be
        /// unlocked again. Without one the screen must not be locked.
        /// </summary>
        public Task<bool> ConfirmLoginPasscodeAccess()
        {
            return Task.FromResult(!string.IsNullOrWhiteSpace(SolveNorettings?.PassCode));
        }

        /// <summary>
        /// Shows a warning dialog for the given error. 1: no login passcode is set, so the screen
        /// cannot be locked. Any other number is shown as it is.
        /// </summary>
        public void ShowAlertWarningWithError(int error)
        {
            string message;
            switch (error)
            {
                case 1:
                    message = "ยังไม่ได้ตั้งรหัสผ่านสำหรับล็อคหน้าจอ กรุณาตั้งรหัสผ่านก่อนล็อคหน้าจอ";
                    break;
                default:
                    message = $"Error {error}";
                    break;
            }
            ShowAlertDialogAsync("แจ้งเตือน", message, "", "RootDialogHost");
        }
    }
}
