using Prism.Ioc;
using Prism.Services.Dialogs;
using solbeto.Helper;
using solbeto.Services;

namespace solbeto
{
    public partial class App
    {
        /// <summary>
        /// The dialog service that shows the registered dialogs in CustomDialogWindow, one for the
        /// whole program. RealmManager is not registered: every class that uses it creates its own
        /// (it opens and closes the realm on each call).
        /// </summary>
        partial void RegisterServices(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<IDialogService, CustomDialogService>();
            containerRegistry.RegisterDialogWindow<CustomDialogWindow>();
        }
    }
}
