using System;
using System.Threading;
using System.Threading.Tasks;

namespace solbeto.Services
{
    /// <summary>
    /// Runs one background task every period (minutes). Scheduling a task replaces the one that
    /// was running; StopScheduleTask stops it. A run still going when the next is due is not
    /// started twice.
    /// </summary>
    public class SchedulerService
    {
        private static readonly Lazy<SchedulerService> lazy = new Lazy<SchedulerService>(() => new SchedulerService());
        public static SchedulerService Instance => lazy.Value;

        private readonly object _lock = new object();
        private Timer _timer;
        private int _running;

        private SchedulerService() { }

        public void ScheduleTask(int periodMinutes, Func<Task> task)
        {
            var period = TimeSpan.FromMinutes(periodMinutes);
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = new Timer(async _ =>
                {
                    if (Interlocked.Exchange(ref _running, 1) == 1) return;
                    try
                    {
                        await task();
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "SchedulerService: task failed");
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _running, 0);
                    }
                }, null, TimeSpan.Zero, period);
            }
        }

        public void StopScheduleTask()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
