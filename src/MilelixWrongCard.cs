/*
 * The network adapters of this computer, the one the client's direct-internet option would use,
 * and the adapter the client's service actually went out through.
 * NativeWrongCardOps reads the adapters (System.Net.NetworkInformation) and the last day of the
 * client's service log files (the service log folders). MilelixWrongCard reads one line form
 * there: any line holding "local_addr=<IPv4>" or "local_addr=<IPv4>:<port>", the local address
 * of the service's connection to the servers; the last such line counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed class CardAdapter
    {
        public string Name;
        public NetworkInterfaceType Type;
        public bool Up;
        public readonly List<IPAddress> Addresses = new List<IPAddress>();
        /// <summary>
        /// The IPv4 default gateway; null when the adapter has none.
        /// </summary>
        public IPAddress Gateway;
    }

    internal sealed class NativeWrongCardOps
    {
        private readonly Action<string> log;

        internal NativeWrongCardOps(Action<string> log)
        {
            this.log = log;
        }

        /// <summary>
        /// Every adapter with its IPv4 addresses and gateway, in the order the system lists them.
        /// </summary>
        internal List<CardAdapter> Adapters()
        {
            var adapters = new List<CardAdapter>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                var card = new CardAdapter { Name = nic.Name, Type = nic.NetworkInterfaceType, Up = nic.OperationalStatus == OperationalStatus.Up };
                // An adapter whose addresses cannot be read is still listed, without them.
                try
                {
                    IPInterfaceProperties properties = nic.GetIPProperties();
                    card.Addresses.AddRange(properties.UnicastAddresses.Select(u => u.Address).Where(a => a.AddressFamily == AddressFamily.InterNetwork));
                    card.Gateway = properties.GatewayAddresses.Select(g => g.Address)
                        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                }
                catch (Exception ex)
                {
                    log("Adapter: " + card.Name + " addresses unreadable: " + ex.Message);
                }
                adapters.Add(card);
            }
            return adapters;
        }

        /// <summary>
        /// The lines of the service log files written in the last day.
        /// </summary>
        internal List<string> ServiceLines()
        {
            var files = new List<FileInfo>();
            foreach (string folder in DiagnosticEngine.ServiceLogFolders().Where(Directory.Exists))
            {
                try
                {
                    files.AddRange(new DirectoryInfo(folder).GetFiles("*", SearchOption.AllDirectories));
                }
                catch (Exception ex)
                {
                    log("Service log folder unreadable: " + DiagnosticEngine.SafePath(folder) + ": " + ex.Message);
                }
            }
            List<string> lines = MilelixWrongCard.ReadLines(files, DateTime.Now.AddDays(-1), 1024 * 1024);
            log("Service log: " + files.Count + " files, " + lines.Count + " lines");
            return lines;
        }
    }

    internal static class MilelixCardSelection
    {
        /// <summary>
        /// The first adapter that is up, not loopback or tunnel, with an IPv4 address and a default
        /// gateway; chosen is its first IPv4 address. Null when none qualifies.
        /// </summary>
        internal static CardAdapter Pick(List<CardAdapter> adapters, out IPAddress chosen)
        {
            CardAdapter card = adapters.FirstOrDefault(a => a.Up && a.Type != NetworkInterfaceType.Loopback
                && a.Type != NetworkInterfaceType.Tunnel && a.Gateway != null && a.Addresses.Count > 0);
            chosen = card == null ? null : card.Addresses[0];
            return card;
        }

        /// <summary>
        /// One technical line for an adapter.
        /// </summary>
        internal static string Describe(CardAdapter card, bool picked)
        {
            return card.Name + ": Type=" + card.Type + "; Up=" + card.Up + "; IPv4=" + string.Join(",", card.Addresses.Select(a => a.ToString()).ToArray())
                + "; Gateway=" + (card.Gateway == null ? "-" : card.Gateway.ToString()) + (picked ? "; picked for direct internet" : "");
        }
    }

    internal static class MilelixWrongCard
    {
        /// <summary>
        /// The lines of the files written since that time, oldest file first, at most maxBytes
        /// from each file's end; a line cut by that limit is left out. A file that cannot be read
        /// is skipped.
        /// </summary>
        internal static List<string> ReadLines(IEnumerable<FileInfo> files, DateTime since, int maxBytes)
        {
            var lines = new List<string>();
            foreach (FileInfo file in files.Where(f => f.LastWriteTime >= since).OrderBy(f => f.LastWriteTime))
            {
                try
                {
                    // The file's length now decides whether its start was cut off.
                    bool cut = file.Length > maxBytes;
                    string[] split = DiagnosticEngine.ReadTailFromRange(file.FullName, 0L, long.MaxValue, maxBytes).Split('\n');
                    lines.AddRange(split.Skip(cut ? 1 : 0).Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
                }
                catch (Exception)
                {
                }
            }
            return lines;
        }

        /// <summary>The finding for this computer's adapters and the service's log lines.</summary>
        internal static string Detect(NativeWrongCardOps ops)
        {
            return Detect(ops.Adapters(), ops.ServiceLines());
        }

        /// <summary>
        /// The finding when the last local address in the lines belongs to an adapter other than the
        /// picked one; null when it matches the picked adapter, no adapter, or loopback (a local
        /// proxy), or when no adapter is picked.
        /// </summary>
        internal static string Detect(List<CardAdapter> adapters, List<string> lines)
        {
            IPAddress chosen;
            CardAdapter picked = MilelixCardSelection.Pick(adapters, out chosen);
            IPAddress went = null;
            for (int i = lines.Count - 1; i >= 0 && went == null; i--)
            {
                Match match = Regex.Match(lines[i], @"\blocal_addr=(\d{1,3}(?:\.\d{1,3}){3})\b");
                if (match.Success) IPAddress.TryParse(match.Groups[1].Value, out went);
            }
            if (picked == null || went == null || IPAddress.IsLoopback(went)) return null;
            CardAdapter used = adapters.FirstOrDefault(a => a.Addresses.Contains(went));
            if (used == null || used == picked) return null;
            return "سرویس درسان‌دسک آخرین بار از کارت شبکهٔ «" + used.Name + "» (نشانی " + went + ") به سرورها وصل شد، ولی راه اینترنت این رایانه (دروازهٔ پیش‌فرض) از کارت «"
                + picked.Name + "» (نشانی " + chosen + ") است؛ اتصال از کارت نادرست به سرورهای درسان نمی‌رسد یا قطع و وصل می‌شود.";
        }
    }
}
