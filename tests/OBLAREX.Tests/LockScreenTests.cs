using System.IO;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Xunit;

namespace OBLAREX.Tests
{
    public class LockScreenTests
    {
        // Locking the sale screen with no pass code stored yet: the check lets the lock go on, so
        // the sale screen offers to create the pass code.
        [Fact]
        public async System.Threading.Tasks.Task LockGoesOnToCreateAPassCodeWhenNoneIsStored()
        {
            var saved = Utility.Instance.SolveNorettings;
            try
            {
                Utility.Instance.SolveNorettings = new SolveNorettings { isLogin = true, PassCode = "" };
                Assert.True(await Utility.Instance.ConfirmLoginPasscodeAccess());
            }
            finally
            {
                Utility.Instance.SolveNorettings = saved;
            }
        }

        // A login confirmed offline leaves isLogin false and works as the staff kept in Realm: the
        // screen can be locked. A logout clears that staff: it cannot.
        [Fact]
        public async System.Threading.Tasks.Task LockHoldsAfterAnOfflineLoginAndNotAfterALogout()
        {
            var saved = Utility.Instance.SolveNorettings;
            var dbName = "test-" + System.Guid.NewGuid().ToString("N");
            try
            {
                Utility.Instance.SolveNorettings = new SolveNorettings { DBName = dbName, isLogin = false };
                var realm = new RealmManager();
                realm.SetStaff(new Staff { _id = "st1", code = "01" });
                Assert.True(await Utility.Instance.ConfirmLoginPasscodeAccess());

                realm.ClearDataLogout();
                Assert.False(await Utility.Instance.ConfirmLoginPasscodeAccess());
            }
            finally
            {
                Utility.Instance.SolveNorettings = saved;
                // The store's path as RealmManager builds it (Windows separators).
                var path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + "\\OBLAREX\\" + dbName + ".realm";
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path)))) if (f.Contains(dbName)) File.Delete(f);
            }
        }
    }
}
