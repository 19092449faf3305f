using System.Threading.Tasks;

namespace solbeto.Helper
{
    /// <summary>
    /// The checks and warnings of the sale screen's lock: the lock screen's pass code belongs to
    /// the login (logging out clears it).
    /// </summary>
    public partial class Utility
    {
        /// <summary>
        /// True while a login is held, so the pass code is in reach: OnLockScreenProcess then offers
        /// to create one when none is stored, else locks the screen with it. A login confirmed
        /// offline leaves isLogin false (every attempt runs ClearDataLogoutAsync first) and works
        /// as the staff kept in Realm, which the logout commands clear (RealmManager.ClearDataLogout).
        /// </summary>
        public Task<bool> ConfirmLoginPasscodeAccess()
        {
            return Task.FromResult(SolveNorettings != null && (SolveNorettings.isLogin || new solbeto.Services.RealmManager().GetStaff() != null));
        }

        /// <summary>
        /// Shows a warning dialog for the given error. 1: no login is held, so the screen cannot
        /// be locked. Any other number is shown as it is.
        /// </summary>
        public void ShowAlertWarningWithError(int error)
        {
            string message;
            switch (error)
            {
                case 1:
                    message = "ยังไม่ได้เข้าสู่ระบบ กรุณาเข้าสู่ระบบก่อนล็อคหน้าจอ";
                    break;
                default:
                    message = $"Error {error}";
                    break;
            }
            ShowAlertDialogAsync("แจ้งเตือน", message, "", "RootDialogHost");
        }
    }
}
