using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace solbeto.Helper
{
    /// <summary>
    /// A host found on the local network that accepts connections on the printer port.
    /// </summary>
    public class NetworkPrinterInfo
    {
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string Display => IpAddress + ":" + Port;
    }

    /// <summary>
    /// Finds printers on the local IPv4 networks by trying a TCP connection to the printer port on
    /// every address of each up interface's subnet (at most the 254 hosts of a /24 around the
    /// interface's own address).
    /// </summary>
    public class NetworkPrinterScanner
    {
        /// <summary>
        /// One shared scanner, created on first use of Instance.
        /// </summary>
        private static readonly Lazy<NetworkPrinterScanner> _instance = new Lazy<NetworkPrinterScanner>(() => new NetworkPrinterScanner());
        public static NetworkPrinterScanner Instance => _instance.Value;

        /// <summary>
        /// Each probe gives up after 400 ms, and that host is then reported as not open.
        /// </summary>
        private const int ConnectTimeoutMs = 400;
        /// <summary>
        /// At most 64 connection attempts are in flight at once.
        /// </summary>
        private const int MaxParallel = 64;

        public async Task<List<NetworkPrinterInfo>> ScanAsync(int port, CancellationToken token)
        {
            List<IPAddress> targets = CandidateAddresses();
            List<NetworkPrinterInfo> found = new List<NetworkPrinterInfo>();
            object gate = new object();
            using (SemaphoreSlim slots = new SemaphoreSlim(MaxParallel))
            {
                List<Task> probes = new List<Task>();
                foreach (IPAddress address in targets)
                {
                    // The slot is taken before the probe starts and released in its finally, so a
                    // probe that throws still frees its slot.
                    await slots.WaitAsync(token).ConfigureAwait(false);
                    probes.Add(Task.Run(async () =>
                    {
                        try
                        {
                            if (await IsOpenAsync(address, port, token).ConfigureAwait(false))
                            {
                                // Probes finish on pool threads in any order, so adds to the
                                // shared list go through the lock.
                                lock (gate) found.Add(new NetworkPrinterInfo { IpAddress = address.ToString(), Port = port });
                            }
                        }
                        finally
                        {
                            slots.Release();
                        }
                    }));
                }
                await Task.WhenAll(probes).ConfigureAwait(false);
            }
            // Catches a cancel that lands after the last probe returned, so a cancelled scan never
            // returns a list.
            token.ThrowIfCancellationRequested();
            return found.OrderBy(p => IPAddress.Parse(p.IpAddress).GetAddressBytes(), new ByteOrder()).ToList();
        }

        private static async Task<bool> IsOpenAsync(IPAddress address, int port, CancellationToken token)
        {
            using (TcpClient client = new TcpClient())
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source fires on the caller's cancel or on the 400 ms timeout,
                // whichever comes first.
                timeout.CancelAfter(ConnectTimeoutMs);
                try
                {
                    await client.ConnectAsync(address, port, timeout.Token).ConfigureAwait(false);
                    return client.Connected;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    return false;
                }
                catch (SocketException)
                {
                    return false;
                }
            }
        }

        private static List<IPAddress> CandidateAddresses()
        {
            HashSet<string> seen = new HashSet<string>();
            List<IPAddress> result = new List<IPAddress>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation info in nic.GetIPProperties().UnicastAddresses)
                {
                    if (info.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    byte[] own = info.Address.GetAddressBytes();
                    // 169.254.x.x link-local addresses are skipped.
                    if (own[0] == 169 && own[1] == 254) continue;
                    for (int host = 1; host < 255; host++)
                    {
                        if (host == own[3]) continue;
                        IPAddress candidate = new IPAddress(new byte[] { own[0], own[1], own[2], (byte)host });
                        // Two addresses on the same /24 would yield the same hosts; the set keeps
                        // each one once.
                        if (seen.Add(candidate.ToString())) result.Add(candidate);
                    }
                }
            }
            return result;
        }

        private sealed class ByteOrder : IComparer<byte[]>
        {
            public int Compare(byte[] x, byte[] y)
            {
                for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                {
                    int c = x[i].CompareTo(y[i]);
                    if (c != 0) return c;
                }
                // With equal prefixes the shorter array sorts first.
                return x.Length.CompareTo(y.Length);
            }
        }
    }
}
