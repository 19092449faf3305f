using System.Threading;
using System.Threading.Tasks;
using solbeto.Services;
using Xunit;

namespace OBLAREX.Tests
{
    public class SchedulerServiceTests
    {
        [Fact]
        public void ScheduleTask_RunsAtOnce()
        {
            var ran = new ManualResetEventSlim();
            // Stopping first keeps a schedule left on the shared instance from firing this test's
            // flag.
            SchedulerService.Instance.StopScheduleTask();
            SchedulerService.Instance.ScheduleTask(1, () => { ran.Set(); return Task.CompletedTask; });
            try
            {
                Assert.True(ran.Wait(5000));
            }
            finally
            {
                // Stopping in finally keeps the shared instance from running on after the test.
                SchedulerService.Instance.StopScheduleTask();
            }
        }
    }
}
