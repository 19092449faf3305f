using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Serilog;

namespace solbeto.Helper
{
    /// <summary>
    /// Single shared background STA thread running its own WPF Dispatcher, used for off-screen rendering work.
    /// Unhandled exceptions on this dispatcher are logged and marked handled.
    /// </summary>
    public sealed class OffScreenRenderDispatcher
    {
        public const int SLOW_RENDER_WARN_MS = 2000;

        /// <summary>
        /// Lazy in its default thread-safe mode runs the constructor once, so only one render
        /// thread and dispatcher ever exist even if Instance is first read from several threads at
        /// once.
        /// </summary>
        private static readonly Lazy<OffScreenRenderDispatcher> _instance =
            new Lazy<OffScreenRenderDispatcher>(() => new OffScreenRenderDispatcher());

        public static OffScreenRenderDispatcher Instance => _instance.Value;

        public Dispatcher Dispatcher { get; private set; }

        private OffScreenRenderDispatcher()
        {
            var sw = Stopwatch.StartNew();
            // Dispatcher is assigned on the new thread. The constructor blocks on this event until
            // then, so Instance never hands out a null Dispatcher.
            var ready = new ManualResetEventSlim(false);
            var thread = new Thread(() =>
            {
                // Applied once at thread start. Every delegate applies it again, because the
                // setting can change while the thread lives.
                ApplyAppCulture();
                Dispatcher = Dispatcher.CurrentDispatcher;
                // Marking exceptions handled keeps a failing render delegate from escaping
                // Dispatcher.Run, which would stop this thread and strand every later InvokeAsync.
                Dispatcher.UnhandledException += (sender, e) =>
                {
                    // A failing logger is swallowed so the handler itself can never throw.
                    try { Log.Error(e.Exception, "[OffScreenRender] dispatcher unhandled exception"); } catch { }
                    e.Handled = true;
                };
                ready.Set();
                Dispatcher.Run();
            })
            {
                // A background thread does not keep the process alive at shutdown.
                IsBackground = true,
                Name = "OffScreenRender"
            };
            // WPF objects can only be created on an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            ready.Wait();
            sw.Stop();

            try { Log.Information("[OffScreenRender] dispatcher ready in {Ms}ms (thread '{Name}')", sw.ElapsedMilliseconds, thread.Name); } catch { }
        }

        /// <summary>Creates the shared thread ahead of first use (call at app startup).</summary>
        public static void WarmUp()
        {
            // Reading Instance is enough to start the thread and wait until its dispatcher is
            // running.
            var _ = Instance;
        }

        /// <summary>Runs the given function on the shared thread.</summary>
        public Task<T> InvokeAsync<T>(Func<T> action, DispatcherPriority priority = DispatcherPriority.Normal)
            => Dispatcher.InvokeAsync<T>(() => { ApplyAppCulture(); return action(); }, priority).Task;

        /// <summary>Runs the given action on the shared thread.</summary>
        public Task InvokeAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
            => Dispatcher.InvokeAsync(() => { ApplyAppCulture(); action(); }, priority).Task;

        /// <summary>Like <see cref="InvokeAsync{T}(Func{T}, DispatcherPriority)"/> but the given function is itself async.</summary>
        public Task<T> InvokeAsync<T>(Func<Task<T>> asyncAction, DispatcherPriority priority = DispatcherPriority.Normal)
            => Dispatcher.InvokeAsync<Task<T>>(() => { ApplyAppCulture(); return asyncAction(); }, priority).Task.Unwrap();

        /// <summary>Like <see cref="InvokeAsync{T}(Func{T}, DispatcherPriority)"/> but the given action must itself be async — mirrors Dispatcher.InvokeAsync(Func&lt;Task&gt;).</summary>
        public Task InvokeAsync(Func<Task> asyncAction, DispatcherPriority priority = DispatcherPriority.Normal)
            => Dispatcher.InvokeAsync<Task>(() => { ApplyAppCulture(); return asyncAction(); }, priority).Task.Unwrap();

        /// <summary>Applies the app's configured language as this thread's UI culture before running a render delegate.</summary>
        private static void ApplyAppCulture()
        {
            try
            {
                // An empty tag leaves the thread's current culture untouched.
                var tag = solbeto.Properties.Settings.Default.LanguageTag;
                if (string.IsNullOrEmpty(tag)) return;
                // A new CultureInfo is built only when the name differs, not on every delegate. An
                // invalid tag lands in the catch, and rendering goes on in the existing culture.
                if (Thread.CurrentThread.CurrentUICulture.Name != tag)
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(tag);
            }
            catch { }
        }
    }
}
