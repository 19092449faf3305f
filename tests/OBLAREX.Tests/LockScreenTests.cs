using solbeto.Helper;
using solbeto.Model;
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
    }
}
