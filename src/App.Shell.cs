using Prism.Ioc;
using Prism.Regions;
using solbeto.ViewModels;
using solbeto.Views;

namespace solbeto
{
    public partial class App
    {
        /// <summary>
        /// Shows the main window with its view model and navigates its ContentRegion to the splash
        /// screen, which loads the settings and goes on to LoginView (or DashboardView).
        /// </summary>
        partial void CreateShell(IContainerProvider containerProvider)
        {
            var window = new MainWindowView
            {
                DataContext = containerProvider.Resolve<MainWindowViewModel>()
            };
            MainWindow = window;
            window.Show();

            containerProvider.Resolve<IRegionManager>().RequestNavigate("ContentRegion", nameof(SplashScreenView));
        }
    }
}
