/*
 * Filtering on this computer: whether the failing probes point at one place for all servers, and
 * the filtering, VPN and security programs that run here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed class LocalFilterFacts
    {
        /// <summary>
        /// Filtering, VPN or security programs running here, as "name (process)" or
        /// "display name (service)".
        /// </summary>
        public List<string> Suspects = new List<string>();

        /// <summary>
        /// Whether a connection to the product's site on port 443 got through; null when not tried.
        /// </summary>
        public bool? Https;
    }

    internal static class MilelixLocalFilter
    {
        /// <summary>
        /// The place that blocks every server at once, or None when some server answers or the
        /// facts do not point at one place. With nothing reached: a filtering program running
        /// here points at this computer; a site that opens while no server port does points at a
        /// port filter in the local network; a site that does not open either, with every
        /// connection left unanswered or cut rather than refused, points at the provider.
        /// </summary>
        internal static ReachBlock Classify(List<ReachProbe> probes, bool? https, LocalFilterFacts local)
        {
            if (probes.Count == 0 || probes.Any(delegate(ReachProbe p) { return p.Ok; })) return ReachBlock.None;
            if (local != null && local.Suspects.Count > 0) return ReachBlock.ThisPc;
            if (https == true) return ReachBlock.Network;
            if (https == false && probes.All(delegate(ReachProbe p) { return p.ErrorName == "TimedOut" || p.ErrorName == "ConnectionReset"; })) return ReachBlock.Provider;
            return ReachBlock.None;
        }

        /// <summary>Error when one place blocks every server, Ok otherwise.</summary>
        internal static DiagnosticLevel Level(ReachBlock block)
        {
            return block == ReachBlock.None ? DiagnosticLevel.Ok : DiagnosticLevel.Error;
        }

        /// <summary>The row's finding for the place that blocks every server.</summary>
        internal static string Finding(ReachBlock block, LocalFilterFacts local, List<ReachProbe> probes)
        {
            string head = "هیچ‌یک از " + probes.Count + " مقصد سرورهای درسان (شناسه و رله) از این رایانه وصل نشد";
            switch (block)
            {
                case ReachBlock.ThisPc:
                    return head + " و روی همین رایانه برنامهٔ فیلتر، VPN یا امنیتی در کار است: " + string.Join("، ", Suspects(local)) + ".";
                case ReachBlock.Network:
                    return head + "، ولی سایت درسان‌دسک (HTTPS) باز می‌شود؛ پس درگاه‌های سرورها در شبکهٔ این محل (مودم یا فایروال شبکه) بسته است.";
                case ReachBlock.Provider:
                    return head + " و سایت درسان‌دسک هم باز نمی‌شود؛ اتصال‌ها بی‌پاسخ می‌مانند، یعنی اینترنت‌دهنده نشانی‌های درسان را نمی‌رساند.";
                default:
                    return head + ".";
            }
        }

        /// <summary>The row's steps for that place; empty when there is none.</summary>
        internal static string Steps(ReachBlock block, LocalFilterFacts local)
        {
            switch (block)
            {
                case ReachBlock.ThisPc:
                    return "این برنامه‌ها را یک بار ببندید یا غیرفعال کنید (یا درسان‌دسک را در آن‌ها مجاز کنید) و دوباره آزمایش کنید: " + string.Join("، ", Suspects(local)) + ".";
                case ReachBlock.Network:
                    return "از مدیر شبکه بخواهید " + MilelixServers.OpenRule + " را باز کند، یا با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید.";
                case ReachBlock.Provider:
                    return "با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید و موضوع را به پشتیبانی اینترنت‌دهنده بگویید.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// The section of server-reach.txt on this computer's filtering.
        /// </summary>
        internal static string EvidenceText(LocalFilterFacts local, List<RouteEntry> routes, ReachBlock block, List<ReachProbe> probes)
        {
            RouteEntry def = MilelixServerReach.DefaultRoute(routes);
            StringBuilder b = new StringBuilder();
            b.AppendLine();
            b.AppendLine("== filtering on this computer ==");
            b.AppendLine("block for all servers: " + block);
            b.AppendLine("HTTPS to the product's site: " + (local.Https == null ? "not tried" : local.Https == true ? "ok" : "failed"));
            b.AppendLine("filtering, VPN or security programs running: " + (local.Suspects.Count == 0 ? "none" : string.Join("; ", local.Suspects.ToArray())));
            b.AppendLine("probes failed: " + probes.Count(delegate(ReachProbe p) { return !p.Ok; }) + " of " + probes.Count + " ("
                + string.Join(", ", probes.Where(delegate(ReachProbe p) { return !p.Ok; }).GroupBy(delegate(ReachProbe p) { return p.ErrorName; })
                    .Select(delegate(IGrouping<string, ReachProbe> g) { return g.Key + " " + g.Count(); }).ToArray()) + ")");
            b.AppendLine("default route: " + (def == null ? "-" : def.Text));
            return b.ToString();
        }

        /// <summary>The filtering programs found; none without facts.</summary>
        private static string[] Suspects(LocalFilterFacts local)
        {
            return local == null ? new string[0] : local.Suspects.ToArray();
        }
    }

    internal static class NativeLocalFilter
    {
        // Process and service names of filtering, VPN and security programs.
        private static readonly Regex Suspect = new Regex(@"vpn|wireguard|openvpn|v2ray|xray|clash|sing-?box|psiphon|proxifier|shadowsocks|tailscale|zerotier|hamachi|forti|pangp|anyconnect|warp-svc|^tor$"
            + @"|kaspersky|^avp\d*$|^avpui$|^ekrn$|^egui$|eset|avast|^avg|bitdefender|^bdagent$|^vsserv$|mcafee|norton|sophos|comodo|^cmdagent$|zonealarm|glasswire|netlimiter|simplewall|tinywall",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The filtering programs running here (processes, and services through WMI on Windows)
        /// and whether a connection to the product's site on port 443 gets through.
        /// </summary>
        internal static LocalFilterFacts Collect(Action<string> log)
        {
            LocalFilterFacts facts = new LocalFilterFacts();
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    using (process)
                    {
                        // A process that ends while the list is read has no name any more.
                        try { if (Suspect.IsMatch(process.ProcessName)) facts.Suspects.Add(process.ProcessName + " (process)"); }
                        catch (InvalidOperationException) { }
                    }
                }
            }
            catch (Exception ex) { log("processes unreadable: " + ex.GetBaseException().Message); }
            try
            {
                using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT Name, DisplayName FROM Win32_Service WHERE State = 'Running'"))
                {
                    search.Options.Timeout = TimeSpan.FromSeconds(6);
                    foreach (ManagementObject o in search.Get())
                    {
                        using (o)
                        {
                            string name = Convert.ToString(o["Name"]);
                            string display = Convert.ToString(o["DisplayName"]);
                            if (Suspect.IsMatch(name) || Suspect.IsMatch(display)) facts.Suspects.Add(display + " (service)");
                        }
                    }
                }
            }
            catch (Exception ex) { log("services unreadable: " + ex.GetBaseException().Message); }
            facts.Suspects = facts.Suspects.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The product's site; a name that does not resolve leaves it untried.
            ReachProbe site = NativeServerReach.Tcp(new ReachEndpoint { Host = MilelixNetworkSettings.Address("203.0.113.14"), Port = 443, Source = "site" }, 4000);
            facts.Https = site.DnsFailed ? (bool?)null : site.Ok;
            log("HTTPS " + site.Detail + "; suspects: " + (facts.Suspects.Count == 0 ? "none" : string.Join("; ", facts.Suspects.ToArray())));
            return facts;
        }
    }
}
