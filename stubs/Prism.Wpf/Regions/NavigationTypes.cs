// Stand-in for Prism (Prism.Wpf): Prism.Regions navigation contracts and values: INavigationAware,
// IRegionMemberLifetime, NavigationContext, NavigationParameters, and the region/journal interfaces
// the view models read (Regions[name].Views, .NavigationService.Journal.CurrentEntry.Uri).
using System;
using System.Collections.Generic;
using Prism.Common;

namespace Prism.Regions
{
    /// <summary>A view or view model told about navigation to and from it.</summary>
    public interface INavigationAware
    {
        /// <summary>Whether this existing view (or its view model) should take the navigation instead of a new one.</summary>
        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);

        void OnNavigatedTo(NavigationContext navigationContext);
    }

    /// <summary>A view or view model that says whether its view stays in the region once navigated away from.</summary>
    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }

    public class NavigationParameters : ParametersBase
    {
    }

    public class NavigationContext
    {
        public NavigationContext(IRegionNavigationService navigationService, Uri uri, NavigationParameters navigationParameters)
        {
            NavigationService = navigationService;
            Uri = uri;
            Parameters = navigationParameters ?? new NavigationParameters();
        }

        public IRegionNavigationService NavigationService { get; }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public interface IRegion
    {
        string Name { get; }

        /// <summary>The views the region holds (the active one and those kept alive).</summary>
        IEnumerable<object> Views { get; }

        IRegionNavigationService NavigationService { get; }
    }

    public interface IRegionNavigationService
    {
        IRegion Region { get; }

        IRegionNavigationJournal Journal { get; }
    }

    public interface IRegionNavigationJournal
    {
        /// <summary>The entry of the last navigation; null before the first.</summary>
        IRegionNavigationJournalEntry CurrentEntry { get; }
    }

    public interface IRegionNavigationJournalEntry
    {
        Uri Uri { get; }

        NavigationParameters Parameters { get; }
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }

        void RequestNavigate(string regionName, string source);

        void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters);
    }

    public interface IRegionCollection
    {
        /// <summary>The region of that name (created on first use; it shows its views once a host with that RegionName appears).</summary>
        IRegion this[string regionName] { get; }
    }
}
