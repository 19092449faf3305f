// Stand-in for Prism (Prism.Wpf): the registrations of views for navigation and for dialogs, and of
// the dialog window. Views are registered under a name (the view's class name by default) and built
// by the container when navigated to or shown.
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism.Ioc
{
    public static class ContainerRegistryWpfExtensions
    {
        public static IContainerRegistry RegisterForNavigation<TView>(this IContainerRegistry registry, string name = null)
        {
            var viewName = name ?? typeof(TView).Name;
            RegionNavigationTargets.Register(viewName, typeof(TView));
            return registry.Register(typeof(object), typeof(TView), viewName);
        }

        public static IContainerRegistry RegisterForNavigation<TView, TViewModel>(this IContainerRegistry registry, string name = null)
        {
            ViewModelBinder.Register(typeof(TView), typeof(TViewModel), registry);
            return registry.RegisterForNavigation<TView>(name);
        }

        public static IContainerRegistry RegisterDialog<TView>(this IContainerRegistry registry, string name = null)
        {
            return registry.Register(typeof(object), typeof(TView), name ?? typeof(TView).Name);
        }

        public static IContainerRegistry RegisterDialog<TView, TViewModel>(this IContainerRegistry registry, string name = null) where TViewModel : IDialogAware
        {
            ViewModelBinder.Register(typeof(TView), typeof(TViewModel), registry);
            return registry.RegisterDialog<TView>(name);
        }

        /// <summary>The window type that the dialog service puts dialog views in.</summary>
        public static IContainerRegistry RegisterDialogWindow<TWindow>(this IContainerRegistry registry) where TWindow : IDialogWindow
        {
            return registry.Register(typeof(IDialogWindow), typeof(TWindow));
        }
    }
}
