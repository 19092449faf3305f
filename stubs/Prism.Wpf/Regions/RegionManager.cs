// Stand-in for Prism (Prism.Wpf): Prism.Regions.RegionManager. The RegionName attached property marks
// a ContentControl in XAML as the host of the region of that name; RequestNavigate navigates a
// region to the view registered under a name.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace Prism.Regions
{
    public class RegionManager : IRegionManager, IRegionCollection
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        // Hosts named in XAML, and every region created by any manager, so either can come first.
        private static readonly Dictionary<string, ContentControl> Hosts = new Dictionary<string, ContentControl>();
        private static readonly List<Region> AllRegions = new List<Region>();

        private readonly Dictionary<string, Region> _regions = new Dictionary<string, Region>();
        private readonly IContainerProvider _container;

        public RegionManager(IContainerProvider container)
        {
            _container = container;
        }

        public static void SetRegionName(DependencyObject regionTarget, string regionName)
        {
            regionTarget.SetValue(RegionNameProperty, regionName);
        }

        public static string GetRegionName(DependencyObject regionTarget)
        {
            return (string)regionTarget.GetValue(RegionNameProperty);
        }

        public IRegionCollection Regions => this;

        /// <summary>
        /// An unknown name creates the region here; Prism's Regions indexer throws
        /// KeyNotFoundException for a region it does not hold.
        /// </summary>
        IRegion IRegionCollection.this[string regionName] => GetRegion(regionName);

        public void RequestNavigate(string regionName, string source)
        {
            RequestNavigate(regionName, source, null);
        }

        public void RequestNavigate(string regionName, string source, NavigationParameters navigationParameters)
        {
            GetRegion(regionName).RequestNavigate(source, navigationParameters);
        }

        private Region GetRegion(string regionName)
        {
            lock (_regions)
            {
                if (_regions.TryGetValue(regionName, out var region))
                    return region;
                region = new Region(regionName, _container);
                _regions[regionName] = region;
                lock (Hosts)
                {
                    AllRegions.Add(region);
                    if (Hosts.TryGetValue(regionName, out var host))
                        region.AttachHost(host);
                }
                return region;
            }
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ContentControl host))
                throw new NotSupportedException("RegionManager.RegionName is supported on a ContentControl only.");
            if (!(e.NewValue is string name))
                return;
            lock (Hosts)
            {
                Hosts[name] = host;
                foreach (var region in AllRegions)
                    if (region.Name == name)
                        region.AttachHost(host);
            }
        }
    }
}
