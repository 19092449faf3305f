using Prism.Ioc;
using Prism.Services.Dialogs;
using solbeto.Helper;
using solbeto.Services;

namespace solbeto
{
    public partial class App
    {
        /// <summary>
        /// The program's own services, one each for the whole program: the dialog service that
        /// shows the registered dialogs in CustomDialogWindow, the data repository, and the
        /// restaurant service (MQTT server and clients). RealmManager is not registered: every
        /// class that uses it creates its own (it opens and closes the realm on each call).
        /// </summary>
        partial void RegisterServices(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<IDialogService, CustomDialogService>();
            containerRegistry.RegisterDialogWindow<CustomDialogWindow>();
            containerRegistry.RegisterSingleton<IShopsRepository, ShopsRepository>();
            containerRegistry.RegisterSingleton<IRestaurantService, RestaurantService>();
        }
    }
}
