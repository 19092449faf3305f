// Stand-in for Prism (Prism.Wpf): the view-model location that Prism's ViewModelLocator does for
// views created by navigation and by the dialog service. A view model registered with the view
// (RegisterForNavigation<TView, TViewModel> / RegisterDialog<TView, TViewModel>) wins; otherwise the
// view model is found by name: solbeto.Views.XView -> solbeto.ViewModels.XViewModel. The container
// builds it and it becomes the view's DataContext.
using System;
using System.Collections.Generic;
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm
{
    internal static class ViewModelBinder
    {
        private static readonly Dictionary<Type, Type> RegisteredViewModels = new Dictionary<Type, Type>();

        internal static void Register(Type viewType, Type viewModelType)
        {
            lock (RegisteredViewModels)
                RegisteredViewModels[viewType] = viewModelType;
        }

        internal static void Bind(object view, IContainerProvider container)
        {
            if (!(view is FrameworkElement element))
                return;
            var viewModelType = FindViewModelType(view.GetType());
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
