/*
 * The program's settings (App.config, appSettings) and the network options of a run: the server
 * endpoints that the endpoint check probes, the address map that points the coded server addresses
 * elsewhere, the «اتصال مستقیم به اینترنت» option, the user's choice to skip the DNS rule, and the
 * names of the window's buttons as the row texts cite them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PrilaVia
{
    internal sealed class MilelixNetworkSettings
    {
        public List<ServerEndpoint> Endpoints;

        /// <summary>
        /// "coded=used" pairs separated by spaces, for example "203.0.113.10=127.0.0.1"; an address
        /// the map does not name stays as coded.
        /// </summary>
        internal static Dictionary<string, string> AddressMap = ParseMap(Setting("AddressMap", ""));

        /// <summary>
        /// The endpoints that the endpoint check probes in this run.
        /// </summary>
        internal static MilelixNetworkSettings Snapshot()
        {
            return new MilelixNetworkSettings { Endpoints = DiagnosticEngine.CreateDefaultEndpoints() };
        }

        /// <summary>
        /// The address used for a server address that the code names.
        /// </summary>
        internal static string Address(string coded)
        {
            string used;
            return AddressMap.TryGetValue(coded, out used) ? used : coded;
        }

        /// <summary>
        /// An appSettings value, or the fallback when it is missing or blank.
        /// </summary>
        internal static string Setting(string key, string fallback)
        {
            string value = null;
            try
            {
                value = ConfigurationManager.AppSettings[key];
            }
            catch (ConfigurationErrorsException)
            {
            }
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>The pairs of an AddressMap text; a pair without both sides is skipped.</summary>
        internal static Dictionary<string, string> ParseMap(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (text ?? "").Split(new[] { ' ', ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0 && equals < pair.Length - 1)
                {
                    map[pair.Substring(0, equals)] = pair.Substring(equals + 1);
                }
            }
            return map;
        }
    }

    /// <summary>
    /// The user's choice, as a setting, to leave the DNS rule out of the log analysis.
    /// </summary>
    internal static class UnifiedDns
    {
        internal static bool SkipByUser = string.Equals(MilelixNetworkSettings.Setting("SkipDnsRule", "false"), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The «اتصال مستقیم به اینترنت» option: when on, the checks bind their sockets to the IPv4
    /// address of the physical adapter that holds the default gateway, so the Windows route through
    /// a VPN and the proxy are bypassed.
    /// </summary>
    internal static class UnifiedDirect
    {
        /// <summary>
        /// True once the window has set the option for this run.
        /// </summary>
        internal static bool Configured;
        internal static bool Enabled;
        private static readonly object pickLock = new object();
        private static bool picked;
        private static CardAdapter card;
        private static IPAddress source;
        private static int fallbacks;

        /// <summary>
        /// Sets the option for a run and forgets the adapter picked for the previous one.
        /// </summary>
        internal static void Configure(bool enabled)
        {
            lock (pickLock)
            {
                Configured = true;
                Enabled = enabled;
                picked = false;
                card = null;
                source = null;
                fallbacks = 0;
            }
        }

        /// <summary>
        /// Binds the socket to the picked adapter's address; does nothing when the option is off
        /// or no adapter qualifies.
        /// </summary>
        internal static void Bind(Socket socket, string address)
        {
            if (!Enabled)
            {
                return;
            }
            IPAddress from = Source();
            if (from != null)
            {
                socket.Bind(new IPEndPoint(from, 0));
            }
        }

        /// <summary>
        /// The errors that blame the bound source address rather than the server.
        /// </summary>
        internal static bool SourceUnusable(SocketException error)
        {
            return error != null && (error.SocketErrorCode == SocketError.AddressNotAvailable
                || error.SocketErrorCode == SocketError.InvalidArgument
                || error.SocketErrorCode == SocketError.NetworkUnreachable
                || error.SocketErrorCode == SocketError.NetworkDown);
        }

        /// <summary>Whether the socket went out bound to the picked adapter's address.</summary>
        internal static bool IsBound(Socket socket)
        {
            return Enabled && source != null && socket != null && socket.IsBound;
        }

        /// <summary>Counts a probe repeated without the bound address.</summary>
        internal static void NoteFallback()
        {
            Interlocked.Increment(ref fallbacks);
        }

        /// <summary>
        /// Which adapter and address the checks used, and how many probes fell back to an unbound
        /// socket.
        /// </summary>
        internal static string Describe()
        {
            if (!Enabled)
            {
                return "اتصال مستقیم به اینترنت خاموش بود؛ آزمون‌ها از مسیر پیش‌فرض ویندوز انجام شد.";
            }
            Source();
            if (source == null)
            {
                return "اتصال مستقیم به اینترنت روشن بود، اما کارت شبکهٔ فیزیکی با دروازهٔ خروجی پیدا نشد؛ آزمون‌ها از مسیر پیش‌فرض ویندوز انجام شد.";
            }
            return "آزمون‌ها از کارت شبکهٔ «" + card.Name + "» با نشانی " + source + " انجام شد"
                + (fallbacks > 0 ? "؛ " + fallbacks + " آزمون به‌علت خطای این کارت بدون آن تکرار شد." : ".");
        }

        /// <summary>
        /// The picked adapter's address, picked once a run; null when none qualifies or the
        /// adapters cannot be read.
        /// </summary>
        private static IPAddress Source()
        {
            lock (pickLock)
            {
                if (!picked)
                {
                    picked = true;
                    try
                    {
                        IPAddress chosen;
                        card = MilelixCardSelection.Pick(new NativeWrongCardOps(delegate(string t) { }).Adapters(), out chosen);
                        source = card == null ? null : chosen;
                    }
                    catch (Exception)
                    {
                        card = null;
                        source = null;
                    }
                }
                return source;
            }
        }
    }

    internal enum MilelixButtonId
    {
        Run,
        CodecGuide
    }

    internal static class MilelixButtonNumbers
    {
        /// <summary>
        /// Names a button as the window shows it. The codec and internet check is not part of
        /// this program, so it is named without a number.
        /// </summary>
        internal static string Ref(MilelixButtonId id)
        {
            switch (id)
            {
                case MilelixButtonId.Run:
                    return "دکمهٔ «اجرا»";
                default:
                    return "«بررسی خودکار کدک سخت‌افزاری و اینترنت»";
            }
        }
    }
}
