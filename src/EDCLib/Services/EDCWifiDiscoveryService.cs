/*
 * Finds EDC terminals on the local network by broadcasting a UDP hello and collecting replies
 * until the timeout passes or cancellation is requested. DiscoverTerminals binds a socket through
 * OpenSocket, then loops. Every 1.5 s, SendHello sends the probe twice, with and without a 2-byte
 * length prefix, to the global broadcast address and to the subnet broadcast of each active IPv4
 * interface. Between probes, Receive waits up to 500 ms for a reply. A reply whose text after its
 * first two bytes starts with the response prefix is split on colons and recorded once per sender
 * IP. Once the bind succeeds, the socket is closed in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Serilog;

namespace solbeto.EDCLib.Services
{
    /// <summary>
    /// TCP/Wi-Fi Terminal Auto-Discovery Service
    /// </summary>
    public class EDCWifiDiscoveryService
    {
        /// <summary>
        /// Lazy creates one shared instance on first access, and the private constructor stops
        /// callers from making others.
        /// </summary>
        private static readonly Lazy<EDCWifiDiscoveryService> lazy = new Lazy<EDCWifiDiscoveryService>(() => new EDCWifiDiscoveryService());
        public static EDCWifiDiscoveryService Instance => lazy.Value;

        /// <summary>
        /// The socket binds this port locally and also sends every probe to it on each broadcast
        /// target.
        /// </summary>
        public const int DiscoveryPort = 30001;
        private const string DiscoveryHello = "DiscoveryHello";
        private const string DiscoveryResponsePrefix = "DiscoveryResponse";

        private const int ReceiveTimeoutMs = 500;   // Receive window per loop — balances readiness with latency
        private const int HelloIntervalMs = 1500;    // Re-send Hello every 1.5s within timeout

        private EDCWifiDiscoveryService() { }

        /// <summary>
        /// Silent LAN Scan to automatically find ECR Terminals
        /// </summary>
        public List<EDCTerminalInfo> DiscoverTerminals(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Keyed by sender IP, so a terminal that answers several probes is recorded only once.
            // The first reply from that IP wins.
            var found = new Dictionary<string, EDCTerminalInfo>();

            var udp = OpenSocket();
            if (udp == null)
            {
                Log("discovery ABORTED - could not bind UDP :{0}", DiscoveryPort);
                return new List<EDCTerminalInfo>();
            }

            try
            {
                var deadline = DateTime.UtcNow + timeout;
                // After 500 ms without data, Receive throws a SocketException that the inner catch
                // swallows. The loop then rechecks the deadline, cancellation and the hello
                // interval.
                udp.Client.ReceiveTimeout = ReceiveTimeoutMs;

                // MinValue makes the first pass send a hello immediately.
                DateTime lastHello = DateTime.MinValue;
                while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
                {
                    // Send Hello probe every HelloIntervalMs.
                    // Note: Must NOT resend on every Receive timeout, as it creates a
                    // Broadcast Storm hitting every host on the subnet.
                    if ((DateTime.UtcNow - lastHello).TotalMilliseconds >= HelloIntervalMs)
                    {
                        lastHello = DateTime.UtcNow;
                        SendHello(udp);
                    }

                    try
                    {
                        var remoteEp = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref remoteEp);
                        // Drops the first two bytes as the length prefix. For a reply shorter than
                        // two bytes, Min and Max keep the offset and count in range and give an
                        // empty string, which fails the prefix check.
                        string response = Encoding.UTF8.GetString(data, Math.Min(2, data.Length), Math.Max(0, data.Length - 2));
                        if (!response.StartsWith(DiscoveryResponsePrefix, StringComparison.OrdinalIgnoreCase)) continue;

                        // Example: reply text "DiscoveryResponse:T1:M1" splits into three parts,
                        // giving TerminalId "T1" and MerchantId "M1". A missing field stays null.
                        string[] parts = response.Split(':');
                        string senderIp = remoteEp.Address.ToString();
                        if (found.ContainsKey(senderIp)) continue;

                        found[senderIp] = new EDCTerminalInfo
                        {
                            IpAddress = senderIp,
                            TerminalId = parts.Length > 1 ? parts[1] : null,
                            MerchantId = parts.Length > 2 ? parts[2] : null
                        };
                        Log("discovery FOUND ip={0} tid={1} mid={2}", senderIp, found[senderIp].TerminalId, found[senderIp].MerchantId);
                    }
                    catch (SocketException) { /* no response this window */ }
                }
            }
            catch (Exception ex) { Log("discovery ERROR {0}", ex.Message); }
            finally
            {
                try { udp.Close(); } catch { }
            }

            Log("discovery DONE count={0}", found.Count);
            return new List<EDCTerminalInfo>(found.Values);
        }

        private UdpClient OpenSocket()
        {
            try
            {
                var udp = new UdpClient();
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                // ReuseAddress is set before Bind so binding can share the port with another
                // socket. Any failure returns null, and the caller then returns an empty list.
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                udp.EnableBroadcast = true;
                return udp;
            }
            catch (Exception ex)
            {
                Log("bind UDP :{0} failed - {1}", DiscoveryPort, ex.Message);
                return null;
            }
        }

        private void SendHello(UdpClient udp)
        {
            byte[] probe = Encoding.UTF8.GetBytes(DiscoveryHello);
            byte[] prefixedProbe = PrependLengthPrefix(probe);

            foreach (var target in GetBroadcastTargets())
            {
                var ep = new IPEndPoint(target, DiscoveryPort);
                // Dual-format send (Length-Prefixed for KBank V2.2 requirements; plain for legacy EDCs)
                try { udp.Send(prefixedProbe, prefixedProbe.Length, ep); } catch { }
                try { udp.Send(probe, probe.Length, ep); } catch { }
            }
        }

        /// Scan network interfaces for UP NICs with IPv4 and compute dynamic Subnet Broadcast — works across all subnets, not just 10.x.
        private static List<IPAddress> GetBroadcastTargets()
        {
            var targets = new List<IPAddress> { IPAddress.Broadcast };
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation uip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (uip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte[] ipBytes = uip.Address.GetAddressBytes();
                        byte[] maskBytes = uip.IPv4Mask == null ? null : uip.IPv4Mask.GetAddressBytes();
                        if (maskBytes == null || maskBytes.Length != 4) continue;
                        var bcast = new byte[4];
                        for (int i = 0; i < 4; i++) bcast[i] = (byte)(ipBytes[i] | (~maskBytes[i] & 0xFF));
                        var ipBroadcast = new IPAddress(bcast);
                        if (!targets.Contains(ipBroadcast)) targets.Add(ipBroadcast);
                    }
                }
            }
            catch (Exception ex) { Log("enumerate interfaces failed - {0}", ex.Message); }
            return targets;
        }

        /// <summary>
        /// Add 2-byte Big-Endian Length prefix to the payload.
        /// </summary>
        private static byte[] PrependLengthPrefix(byte[] payload)
        {
            var packet = new byte[payload.Length + 2];
            // Example: the 14-byte hello gets the prefix bytes 0x00 0x0E.
            packet[0] = (byte)((payload.Length >> 8) & 0xFF);
            packet[1] = (byte)(payload.Length & 0xFF);
            Array.Copy(payload, 0, packet, 2, payload.Length);
            return packet;
        }

        private static void Log(string template, params object[] args)
        {
            // Logger exceptions are swallowed so logging can never break discovery.
            try { Serilog.Log.Information("[EDCWifiDiscovery] " + template, args); } catch { }
        }
    }
}
