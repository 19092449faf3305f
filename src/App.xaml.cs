using CefSharp;
using CefSharp.Wpf;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using Prism.Unity;
using Sentry;
using Serilog;
using Serilog.Events;
using solbeto.Helper;
using solbeto.Localization;
using solbeto.Properties;
using solbeto.Services;
using solbeto.ViewModels;
using solbeto.Views;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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

            // The persisted models are the default realm's schema before the first realm opens.
            RealmModuleInitializer.Initialize();

            _container = new UnityContainerExtension();
            _container.RegisterSingleton<IEventAggregator, EventAggregator>();
            _container.RegisterSingleton<IRegionManager, RegionManager>();
            // The data repository and the restaurant service (MQTT server and clients), one each.
            _container.RegisterSingleton<IShopsRepository, ShopsRepository>();
            _container.RegisterSingleton<IRestaurantService, RestaurantService>();
            // The dialog service that shows the registered dialogs in CustomDialogWindow, one for the
            // whole program. RealmManager is not registered: every class that uses it creates its
            // own (it opens and closes the realm on each call).
            _container.RegisterSingleton<IDialogService, CustomDialogService>();
            _container.RegisterDialogWindow<CustomDialogWindow>();
            RegisterViews(_container);

            // The main window with its view model; its ContentRegion goes to the splash screen,
            // which loads the settings and goes on to LoginView (or DashboardView).
            var window = new MainWindowView
            {
                DataContext = _container.Resolve<MainWindowViewModel>()
            };
            MainWindow = window;
            window.Show();
            _container.Resolve<IRegionManager>().RequestNavigate("ContentRegion", nameof(SplashScreenView));
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (Cef.IsInitialized)
                Cef.Shutdown();
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        /// <summary>View models not named after their view (XView -> XViewModel).</summary>
        static readonly Dictionary<string, string> ViewModelNames = new Dictionary<string, string>
        {
            // Opened from the menu as "WebHookSettings"; its view model is named in the plural.
            ["CashMachineSettingView"] = "CashMachineSettingsViewModel",
            ["ProductSKUSmallView"] = "ProductSKUViewModel",
            ["ProductToppingSmallView"] = "ProductToppingViewModel",
        };

        /// <summary>Screens of the ContentRegion: the splash screen first, then login, branch
        /// choice, cash register opening, the dashboard, time stamping and the shop (sale) tabs.</summary>
        static readonly string[] NavigationViews = { "SplashScreenView", "LoginView", "BranchView", "CashRegisterView", "DashboardView", "TimeStampingView", "ShopTabsView" };

        /// <summary>
        /// Registers every view of solbeto.Views under its class name, the name the code passes to
        /// RequestNavigate, ShowDialog, ShowDialogSafe and Show, with its view model: the screens of
        /// the ContentRegion for navigation, the others as dialogs.
        /// </summary>
        private static void RegisterViews(IContainerRegistry containerRegistry)
        {
            var assembly = typeof(App).Assembly;
            foreach (var view in assembly.GetTypes().Where(t => t.Namespace == "solbeto.Views" && t.Name.EndsWith("View") && typeof(FrameworkElement).IsAssignableFrom(t)))
            {
                var viewModel = assembly.GetType("solbeto.ViewModels." + (ViewModelNames.TryGetValue(view.Name, out var name) ? name : view.Name + "Model"));
                bool dialog = !NavigationViews.Contains(view.Name) && viewModel != null && typeof(IDialogAware).IsAssignableFrom(viewModel);
                var register = typeof(ContainerRegistryWpfExtensions).GetMethods()
                    .Single(m => m.Name == (dialog ? "RegisterDialog" : "RegisterForNavigation") && m.GetGenericArguments().Length == (viewModel == null ? 1 : 2));
                register.MakeGenericMethod(viewModel == null ? new[] { view } : new[] { view, viewModel }).Invoke(null, new object[] { containerRegistry, view.Name });
            }
        }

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
            // Deletes cached images not used for 60 days, in the background.
            ImageCache.PruneOldFiles();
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
