// Stand-in for Zeroconf (the mDNS/DNS-SD client): the discovery calls the program makes. It hands
// on to Makaretu.Dns.Multicast, which sends the multicast DNS queries and hears the answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Makaretu.Dns;

namespace Zeroconf
{
    /// <summary>
    /// A host that answered for a service.
    /// </summary>
    public interface IZeroconfHost
    {
        string DisplayName { get; }

        string IPAddress { get; }
    }

    public static class ZeroconfResolver
    {
        private static readonly TimeSpan DefaultScanTime = TimeSpan.FromSeconds(2);

        private class ZeroconfHost : IZeroconfHost
        {
            public string DisplayName { get; set; }

            public string IPAddress { get; set; }
        }

        // Service discovery adds the ".local" domain to the service type it is given.
        private static DomainName WithoutLocal(string serviceType)
        {
            var name = serviceType.TrimEnd('.');
            if (name.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - ".local".Length);
            }
            return new DomainName(name);
        }

        /// <summary>
        /// Lists the service types that answer on the local network during the scan time, each with
        /// the names of the service instances heard for it.
        /// </summary>
        public static async Task<ILookup<string, string>> BrowseDomainsAsync(TimeSpan scanTime = default(TimeSpan))
        {
            var found = new List<KeyValuePair<string, string>>();
            var types = new HashSet<string>();
            using (var mdns = new MulticastService())
            using (var sd = new ServiceDiscovery(mdns))
            {
                sd.ServiceDiscovered += (s, serviceName) =>
                {
                    lock (found)
                    {
                        if (!types.Add(serviceName.ToString()))
                        {
                            return;
                        }
                    }
                    sd.QueryServiceInstances(WithoutLocal(serviceName.ToString()));
                };
                sd.ServiceInstanceDiscovered += (s, e) =>
                {
                    var labels = e.ServiceInstanceName.Labels;
                    if (labels.Count < 2)
                    {
                        return;
                    }
                    var type = string.Join(".", labels.Skip(1));
                    lock (found)
                    {
                        found.Add(new KeyValuePair<string, string>(type, labels[0]));
                    }
                };
                // The queries go out once the network interfaces are known.
                mdns.NetworkInterfaceDiscovered += (s, e) => sd.QueryAllServices();
                mdns.Start();
                await Task.Delay(scanTime == default(TimeSpan) ? DefaultScanTime : scanTime).ConfigureAwait(false);
                mdns.Stop();
            }
            lock (found)
            {
                // A service type that answered but named no instance is listed with no host.
                var pairs = found.Concat(types.Where(t => !found.Any(f => f.Key == t)).Select(t => new KeyValuePair<string, string>(t, null)));
                return pairs.ToLookup(p => p.Key, p => p.Value);
            }
        }

        /// <summary>
        /// Asks for the instances of each given service type and returns the hosts that answered
        /// during the scan time, each with its instance name and its address.
        /// </summary>
        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(IEnumerable<string> protocols, TimeSpan scanTime = default(TimeSpan))
        {
            var gate = new object();
            // instance name -> SRV target host; host name -> addresses
            var instances = new Dictionary<DomainName, DomainName>();
            var addresses = new Dictionary<DomainName, List<IPAddress>>();
            var asked = new HashSet<DomainName>();

            using (var mdns = new MulticastService())
            using (var sd = new ServiceDiscovery(mdns))
            {
                Action<Message> take = message =>
                {
                    var targets = new List<DomainName>();
                    lock (gate)
                    {
                        foreach (var record in message.Answers.Concat(message.AdditionalRecords))
                        {
                            var srv = record as SRVRecord;
                            if (srv != null && instances.ContainsKey(srv.Name))
                            {
                                instances[srv.Name] = srv.Target;
                                targets.Add(srv.Target);
                            }
                            var address = record as AddressRecord;
                            if (address != null)
                            {
                                List<IPAddress> list;
                                if (!addresses.TryGetValue(address.Name, out list))
                                {
                                    list = new List<IPAddress>();
                                    addresses[address.Name] = list;
                                }
                                if (!list.Contains(address.Address))
                                {
                                    list.Add(address.Address);
                                }
                            }
                        }
                        targets = targets.Where(t => !addresses.ContainsKey(t) && asked.Add(t)).ToList();
                    }
                    // A host whose address did not come with the answer is asked for it.
                    foreach (var target in targets)
                    {
                        mdns.SendQuery(target, DnsClass.IN, DnsType.A);
                    }
                };
                sd.ServiceInstanceDiscovered += (s, e) =>
                {
                    lock (gate)
                    {
                        if (!instances.ContainsKey(e.ServiceInstanceName))
                        {
                            instances[e.ServiceInstanceName] = null;
                        }
                    }
                    take(e.Message);
                };
                mdns.AnswerReceived += (s, e) => take(e.Message);
                var names = protocols.Select(WithoutLocal).ToList();
                // The queries go out once the network interfaces are known.
                mdns.NetworkInterfaceDiscovered += (s, e) =>
                {
                    foreach (var name in names)
                    {
                        sd.QueryServiceInstances(name);
                    }
                };
                mdns.Start();
                await Task.Delay(scanTime == default(TimeSpan) ? DefaultScanTime : scanTime).ConfigureAwait(false);
                mdns.Stop();
            }

            var hosts = new List<IZeroconfHost>();
            lock (gate)
            {
                foreach (var instance in instances)
                {
                    List<IPAddress> list = null;
                    if (instance.Value != null)
                    {
                        addresses.TryGetValue(instance.Value, out list);
                    }
                    var address = list == null ? null
                        : list.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? list.FirstOrDefault();
                    if (address == null)
                    {
                        // No address was heard for this instance, so it cannot be reached.
                        continue;
                    }
                    hosts.Add(new ZeroconfHost
                    {
                        DisplayName = instance.Key.Labels[0],
                        IPAddress = address.ToString()
                    });
                }
            }
            return hosts;
        }
    }
}
