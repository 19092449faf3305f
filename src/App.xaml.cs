using CefSharp;
using CefSharp.Wpf;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Unity;
using Sentry;
using Serilog;
using Serilog.Events;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Properties;
using solbeto.Services;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace solbeto
{
    /// <summary>
    /// The program's start: logging, language, Realm, the container with the program's services and
    /// screens, then the main window (MainWindowView) whose ContentRegion shows the splash screen
    /// first. The splash screen loads the settings and goes on to login (or the dashboard when the
    /// last user is still logged in).
    ///
    /// The parts that stand on classes not yet in the build are partial methods implemented in
    /// App.*.cs (App.Realm.cs, App.Services.cs, App.Shell.cs, App.Deferred.cs, App.Views.cs); a
    /// part whose file is left out of the build is simply not run.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>Settings, database, logs and the browser cache live under this folder.</summary>
        private static readonly string BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX");

        private static readonly object CefLock = new object();
        private static bool _deferredServicesStarted;

        private IContainerExtension _container;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The static Serilog logger that the views, view models and helpers write to with
            // Log.X, in the program's log folder and format (as MainWindowViewModel and the
            // numpads configure their own loggers; shared, so they can write the same file).
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(BasePath, "Logs", "log.txt"), restrictedToMinimumLevel: LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                        fileSizeLimitBytes: 1073741824, shared: true, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: 14)
                .CreateLogger();

            // The language chosen in the settings, before the first screen asks for its texts.
            TranslationManager.Instance.CurrentLanguage = new CultureInfo(Settings.Default.LanguageTag);

            // The rendering setting (About screen) is read only here, at startup.
            if (Settings.Default.UseSoftwareRendering)
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            InitializeRealm();

            _container = new UnityContainerExtension();
            _container.RegisterSingleton<IEventAggregator, EventAggregator>();
            _container.RegisterSingleton<IRegionManager, RegionManager>();
            // The data repository and the restaurant service (MQTT server and clients), one each.
            _container.RegisterSingleton<IShopsRepository, ShopsRepository>();
            _container.RegisterSingleton<IRestaurantService, RestaurantService>();
            RegisterServices(_container);
            RegisterViews(_container);

            CreateShell(_container);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (Cef.IsInitialized)
                Cef.Shutdown();
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        /// <summary>Realm's start-up: the schema of the default realm (App.Realm.cs).</summary>
        partial void InitializeRealm();

        /// <summary>The program's own services (App.Services.cs).</summary>
        partial void RegisterServices(IContainerRegistry containerRegistry);

        /// <summary>Every screen the code navigates to or opens as a dialog, by the name it uses (App.Views.cs).</summary>
        partial void RegisterViews(IContainerRegistry containerRegistry);

        /// <summary>The main window with its view model, then the first screen (App.Shell.cs).</summary>
        partial void CreateShell(IContainerProvider containerProvider);

        /// <summary>The services that start once the main window is shown (App.Deferred.cs).</summary>
        static partial void StartDeferredServices();

        /// <summary>
        /// Called from MainWindowView's Loaded: starts, once, what waits until the main window shows,
        /// so it does not delay the first paint.
        /// </summary>
        public static void InitializeDeferredServices()
        {
            if (_deferredServicesStarted)
                return;
            _deferredServicesStarted = true;

            // The shared off-screen render thread ("call at app startup").
            OffScreenRenderDispatcher.WarmUp();
            StartDeferredServices();
        }

        /// <summary>
        /// Initialises the browser engine once, before the first browser control is created
        /// (WebviewView) or ahead of time (DashboardView queues it at Background priority).
        /// </summary>
        public static void EnsureCefSharpInitialized()
        {
            lock (CefLock)
            {
                if (Cef.IsInitialized)
                    return;

                var cachePath = Path.Combine(BasePath, "Cache");
                // Clearing the webview cache (LocalWebServerSettingViewModel) only leaves this flag,
                // because the engine locks its cache files while it runs: the cache goes here,
                // before the engine starts again.
                var clearCacheFlag = Path.Combine(BasePath, "clear_cache_flag");
                if (File.Exists(clearCacheFlag))
                {
                    try
                    {
                        if (Directory.Exists(cachePath))
                            Directory.Delete(cachePath, true);
                        File.Delete(clearCacheFlag);
                        Log.Information("Webview cache cleared at start");
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Webview cache could not be cleared");
                    }
                }

                var settings = new CefSettings
                {
                    RootCachePath = cachePath,
                    CachePath = cachePath
                };
                Cef.Initialize(settings);
            }
        }

        /// <summary>
        /// Names the user, shop and staff on the events that Sentry reports from here on (after
        /// login and after a branch change). Sentry only sends once it is initialised with a DSN;
        /// neither the code nor the settings give one, so it is not initialised and this only sets
        /// the scope.
        /// </summary>
        public static void SetSentryUserContext(string email, string dbname, string shopInfo, string staffInfo)
        {
            SentrySdk.ConfigureScope(scope =>
            {
                scope.User = new SentryUser { Email = email };
                if (dbname == null)
                    scope.UnsetTag("dbname");
                else
                    scope.SetTag("dbname", dbname);
                scope.SetExtra("shop", shopInfo);
                scope.SetExtra("staff", staffInfo);
            });
        }
    }
}
