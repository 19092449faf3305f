using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Prism.Ioc;
using Prism.Services.Dialogs;

namespace solbeto
{
    public partial class App
    {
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
        partial void RegisterViews(IContainerRegistry containerRegistry)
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
    }
}
