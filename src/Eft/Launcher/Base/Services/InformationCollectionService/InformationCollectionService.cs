/*
 * Gathers three kinds of data for the launcher: a SHA-1 hex fingerprint of the machine, a system
 * summary that carries its own checksum, and a ping plus a hop-by-hop route for each server of the
 * selected branch. The server list comes from the selected branch's game backend through the
 * settings service, which also supplies the timeout used for every echo request. Servers are
 * checked one after another. A ping or socket failure on one server is logged and recorded on that
 * server's entry, so the run goes on to the next server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Eft.Launcher.Services.BackendService;
using Eft.Launcher.Services.InformationCollectionService;
using Eft.Launcher.Services.SettingsService;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Eft.Launcher.Base.Services.InformationCollectionService
{
    /// <summary>
    /// Hardware id, system info, and the availability of the selected branch's servers (ping and route).
    /// </summary>
    public class InformationCollectionService : IInformationCollectionService
    {
        /// <summary>
        /// Upper bound on the TTL values Tracert tries, so a host that never answers within 30 hops
        /// yields exactly 30 entries.
        /// </summary>
        private const int MaxHops = 30;

        private readonly ISettingsService _settingsService;
        private readonly ILogger _logger;

        public InformationCollectionService(ISettingsService settingsService, ILogger<InformationCollectionService> logger)
        {
            _settingsService = settingsService;
            _logger = logger;
        }

        /// <summary>
        /// A hash of the machine name, the processor count and the hardware addresses of the network adapters.
        /// </summary>
        public string GetHwIdV1()
        {
            // Loopback adapters and adapters with an empty hardware address are left out. The rest
            // are sorted ordinally, so the hash does not depend on the order in which the system
            // lists its adapters.
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(a => a.Length > 0)
                .OrderBy(a => a, StringComparer.Ordinal);
            // Example: machine "PC" with 8 processors and addresses "AABB" and "CCDD" hashes the
            // text "PC|8|AABB|CCDD".
            return Hash(string.Join("|", new[] { Environment.MachineName, Environment.ProcessorCount.ToString() }.Concat(macs)));
        }

        public SystemInfo GetSystemInfo()
        {
            var systemInfo = new SystemInfo
            {
                OperatingSystem = Environment.OSVersion.VersionString,
                Is64BitOperatingSystem = Environment.Is64BitOperatingSystem,
                ProcessorCount = Environment.ProcessorCount,
                RuntimeVersion = Environment.Version.ToString(),
                TotalMemory = GetTotalMemory(),
            };
            // Computed before Checksum is assigned, so it covers the other fields as they
            // serialize to JSON.
            systemInfo.Checksum = Hash(JsonConvert.SerializeObject(systemInfo));
            return systemInfo;
        }

        public async Task<IReadOnlyCollection<ServerAvailabilityInfo>> GetServersAvailabilityInfo(Action<int> onProgress)
        {
            var servers = (await _settingsService.SelectedBranch.GameBackendService.GetListOfServers()).Servers.ToList();
            var result = new List<ServerAvailabilityInfo>();
            // Progress is an integer percentage: 0 before the first server, then (i + 1) * 100 /
            // Count after each one. With 3 servers that gives 33, 66 and 100. With no servers only
            // 0 is reported.
            onProgress?.Invoke(0);
            for (var i = 0; i < servers.Count; i++)
            {
                // Awaited in turn, so the servers are probed sequentially and the results keep the
                // backend's order.
                result.Add(await GetServerAvailabilityInfo(servers[i]));
                onProgress?.Invoke((i + 1) * 100 / servers.Count);
            }
            return result;
        }

        private async Task<ServerAvailabilityInfo> GetServerAvailabilityInfo(IServerData server)
        {
            var info = new ServerAvailabilityInfo
            {
                HostNameOrIpAddress = server.HostNameOrIpAddress,
                Port = server.Port,
                ServerType = server.ServerType,
            };
            // A PingException or SocketException from either the ping or the route marks the entry
            // Unknown, and Tracert stays unassigned when the route failed. Other exceptions
            // propagate to the caller.
            try
            {
                using (var ping = new Ping())
                {
                    var reply = await ping.SendPingAsync(server.HostNameOrIpAddress, _settingsService.PingTimeout);
                    info.PingStatus = reply.Status;
                    info.PingTime = reply.RoundtripTime;
                }
                info.Tracert = await Tracert(server.HostNameOrIpAddress);
            }
            catch (Exception e) when (e is PingException || e is System.Net.Sockets.SocketException)
            {
                _logger.LogWarning(e, "Failed to check {Server}", server.HostNameOrIpAddress);
                info.PingStatus = IPStatus.Unknown;
            }
            return info;
        }

        private async Task<IReadOnlyCollection<TracertEntry>> Tracert(string hostNameOrIpAddress)
        {
            var entries = new List<TracertEntry>();
            // A 32-byte zero payload, sent with the don't-fragment flag set in PingOptions.
            var buffer = new byte[32];
            using (var ping = new Ping())
            {
                // Each round raises the TTL by one, so each router along the path can answer for
                // its hop. The loop ends at the first Success, that is when the destination itself
                // replies.
                for (var ttl = 1; ttl <= MaxHops; ttl++)
                {
                    var reply = await ping.SendPingAsync(hostNameOrIpAddress, _settingsService.PingTimeout, buffer, new PingOptions(ttl, true));
                    var address = reply.Address?.ToString();
                    entries.Add(new TracertEntry
                    {
                        HopID = ttl,
                        Address = address,
                        Hostname = GetHostName(reply.Address),
                        ReplyTime = reply.RoundtripTime,
                        ReplyStatus = reply.Status,
                    });
                    if (reply.Status == IPStatus.Success)
                        break;
                }
            }
            return entries;
        }

        /// <summary>
        /// Reverse DNS lookup. A null address or a SocketException gives a null host name instead
        /// of an error.
        /// </summary>
        private static string GetHostName(IPAddress address)
        {
            if (address == null)
                return null;
            try
            {
                return Dns.GetHostEntry(address).HostName;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Physical memory in bytes: from /proc/meminfo where there is one, otherwise from the Windows memory status.
        /// </summary>
        private static long GetTotalMemory()
        {
            // Where this file exists, its MemTotal line is used: "MemTotal: 16384000 kB" splits
            // into "MemTotal:", "16384000" and "kB", which gives 16384000 * 1024 bytes. A missing
            // or unparsable line falls through to the Windows call.
            const string memInfo = "/proc/meminfo";
            if (File.Exists(memInfo))
            {
                var line = File.ReadLines(memInfo).FirstOrDefault(l => l.StartsWith("MemTotal:"));
                if (line != null && long.TryParse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], out var kb))
                    return kb * 1024;
            }
            // The native call requires Length to hold the structure's size before the call. A
            // failed call yields 0.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhys : 0;
        }

        /// <summary>
        /// Sequential layout keeps the fields in the order the native structure defines.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        /// <summary>
        /// SHA-1 of the UTF-8 bytes, written as 40 uppercase hex characters with no separators.
        /// </summary>
        private static string Hash(string text)
        {
            using (var sha1 = SHA1.Create())
                return sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).ToHex();
        }
    }
}
