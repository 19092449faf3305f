// Stand-in for Prism (Prism.Wpf): the view-model location that Prism's ViewModelLocator does for
// views created by navigation and by the dialog service. A view model registered with the view
// (RegisterForNavigation<TView, TViewModel> / RegisterDialog<TView, TViewModel>) wins; otherwise the
// view model is found by name: solbeto.Views.XView -> solbeto.ViewModels.XViewModel. The container
// builds it and it becomes the view's DataContext. A view wired by ViewModelLocator.AutoWireViewModel
// keeps the view model it was wired with.
using System;
using System.Collections.Generic;
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
    internal static class ViewModelBinder
    {
        private static readonly Dictionary<Type, Type> RegisteredViewModels = new Dictionary<Type, Type>();

        /// <summary>The container the views were registered in; it builds the autowired view models.</summary>
        internal static IContainerProvider Container { get; private set; }

        internal static void Register(Type viewType, Type viewModelType, IContainerRegistry registry)
        {
            Container = registry as IContainerProvider;
            lock (RegisteredViewModels)
                RegisteredViewModels[viewType] = viewModelType;
        }

        internal static void Bind(object view, IContainerProvider container)
        {
            if (view is FrameworkElement element && ViewModelLocator.GetAutoWireViewModel(element) == null)
                Wire(element, container);
        }

        internal static void Wire(FrameworkElement element, IContainerProvider container)
        {
            var viewModelType = FindViewModelType(element.GetType());
            if (viewModelType != null)
                element.DataContext = container.Resolve(viewModelType);
        }

        private static Type FindViewModelType(Type viewType)
        {
            lock (RegisteredViewModels)
                if (RegisteredViewModels.TryGetValue(viewType, out var registered))
                    return registered;
            var name = viewType.FullName.Replace(".Views.", ".ViewModels.");
            name += name.EndsWith("View", StringComparison.Ordinal) ? "Model" : "ViewModel";
            return viewType.Assembly.GetType(name);
        }
    }
}
