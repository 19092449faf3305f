// Stand-in for Prism (Prism.Wpf): a single-active-view region shown in a ContentControl (the host that
// carries RegionManager.RegionName in XAML), with its navigation: RequestNavigate reuses a held view
// of the target type whose IsNavigationTarget agrees, else builds the view registered under the
// name with its view model; calls OnNavigatedFrom on the view left and OnNavigatedTo on the view
// reached (view and view model); drops the view left when it or its view model says KeepAlive false.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Regions
{
    internal sealed class Region : IRegion, IRegionNavigationService, IRegionNavigationJournal
    {
        private readonly List<object> _views = new List<object>();
        private readonly IContainerProvider _container;
        private object _activeView;
        private ContentControl _host;

        internal Region(string name, IContainerProvider container)
        {
            Name = name;
            _container = container;
        }

        public string Name { get; }

        public IEnumerable<object> Views => _views.AsReadOnly();

        public IRegionNavigationService NavigationService => this;

        IRegion IRegionNavigationService.Region => this;

        IRegionNavigationJournal IRegionNavigationService.Journal => this;

        public IRegionNavigationJournalEntry CurrentEntry { get; private set; }

        internal void AttachHost(ContentControl host)
        {
            _host = host;
            _host.Content = _activeView;
        }

        /// <summary>Navigates to the view registered under source. A failure leaves the region as it was and is only traced, as in Prism.</summary>
        internal void RequestNavigate(string source, NavigationParameters navigationParameters)
        {
            try
            {
                Navigate(source, navigationParameters);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Navigation of region '{0}' to '{1}' failed: {2}", Name, source, ex);
            }
        }

        private void Navigate(string source, NavigationParameters navigationParameters)
        {
            var uri = new Uri(source, UriKind.RelativeOrAbsolute);
            var context = new NavigationContext(this, uri, navigationParameters);
            var previous = _activeView;

            if (previous != null)
                ViewAndViewModel<INavigationAware>(previous, n => n.OnNavigatedFrom(context));

            var view = FindView(source, context);
            if (view == null)
            {
                view = _container.Resolve(typeof(object), source);
                ViewModelBinder.Bind(view, _container);
                _views.Add(view);
            }

            _activeView = view;
            if (_host != null)
                _host.Content = view;
            if (previous != null && !ReferenceEquals(previous, view) && !KeepAlive(previous))
                _views.Remove(previous);

            CurrentEntry = new JournalEntry(uri, context.Parameters);

            ViewAndViewModel<INavigationAware>(view, n => n.OnNavigatedTo(context));
        }

        private object FindView(string source, NavigationContext context)
        {
            var registeredType = RegionNavigationTargets.Find(source);
            foreach (var view in _views.ToList())
            {
                var type = view.GetType();
                if (type != registeredType && type.Name != source && type.FullName != source)
                    continue;
                if (view is INavigationAware awareView)
                {
                    if (awareView.IsNavigationTarget(context))
                        return view;
                }
                else if (view is FrameworkElement element && element.DataContext is INavigationAware awareViewModel)
                {
                    if (awareViewModel.IsNavigationTarget(context))
                        return view;
                }
                else
                {
                    return view;
                }
            }
            return null;
        }

        private static bool KeepAlive(object view)
        {
            if (view is IRegionMemberLifetime viewLifetime && !viewLifetime.KeepAlive)
                return false;
            if (view is FrameworkElement element && element.DataContext is IRegionMemberLifetime viewModelLifetime && !viewModelLifetime.KeepAlive)
                return false;
            return true;
        }

        private static void ViewAndViewModel<T>(object view, Action<T> action) where T : class
        {
            if (view is T onView)
                action(onView);
            if (view is FrameworkElement element && element.DataContext is T onViewModel)
                action(onViewModel);
        }

        private sealed class JournalEntry : IRegionNavigationJournalEntry
        {
            public JournalEntry(Uri uri, NavigationParameters parameters)
            {
                Uri = uri;
                Parameters = parameters;
            }

            public Uri Uri { get; }

            public NavigationParameters Parameters { get; }
        }
    }

    /// <summary>The view type registered for navigation under each name (RegisterForNavigation).</summary>
    internal static class RegionNavigationTargets
    {
        private static readonly Dictionary<string, Type> Targets = new Dictionary<string, Type>();

        internal static void Register(string name, Type viewType)
        {
            lock (Targets)
                Targets[name] = viewType;
        }

        internal static Type Find(string name)
        {
            lock (Targets)
                return Targets.TryGetValue(name, out var type) ? type : null;
        }
    }
}
