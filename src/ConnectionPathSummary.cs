/*
 * The connection path read from the client's logs: how many connections, how long they took to
 * set up, and which relay servers they used.
 *
 * The form read, one line per finished connection attempt:
 *   [connect-summary] peer=<id> transport=<direct|relay|none> setup_ms=<N> relay=<host:port>
 * transport=none is an attempt that made no connection and is not counted; relay= is written when
 * the connection went through a relay server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrilaVia
{
    internal sealed class ConnectionPathSummary
    {
        public int Connections;
        public double MedianSeconds;
        public double SlowestSeconds;
        /// <summary>The relay servers ("host:port") the connections used, the most recent first.</summary>
        public readonly List<string> RelayServers = new List<string>();

        /// <summary>Reads the [connect-summary] lines of the text (see the header).</summary>
        internal static ConnectionPathSummary Parse(string text)
        {
            var path = new ConnectionPathSummary();
            var seconds = new List<double>();
            foreach (string line in (text ?? "").Split('\n'))
            {
                if (line.IndexOf("[connect-summary]", StringComparison.Ordinal) < 0) continue;
                string transport = RegistrationLog.Value(line, "transport");
                if (transport == null || transport == "none") continue;
                path.Connections++;
                double ms;
                if (double.TryParse(RegistrationLog.Value(line, "setup_ms"), NumberStyles.Float, CultureInfo.InvariantCulture, out ms))
                {
                    seconds.Add(ms / 1000d);
                }
                string relay = RegistrationLog.Value(line, "relay");
                if (relay != null)
                {
                    path.RelayServers.RemoveAll(r => string.Equals(r, relay, StringComparison.OrdinalIgnoreCase));
                    path.RelayServers.Insert(0, relay);
                }
            }
            seconds.Sort();
            if (seconds.Count > 0)
            {
                int middle = seconds.Count / 2;
                path.MedianSeconds = seconds.Count % 2 == 1 ? seconds[middle] : (seconds[middle - 1] + seconds[middle]) / 2d;
                path.SlowestSeconds = seconds[seconds.Count - 1];
            }
            return path;
        }

        /// <summary>Splits "host:port" (or "[v6]:port") at its last colon; false without a port 1–65535.</summary>
        internal static bool TrySplit(string relay, out string host, out int port)
        {
            host = null;
            port = 0;
            int colon = (relay ?? "").LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(relay.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port < 1 || port > 65535)
            {
                port = 0;
                return false;
            }
            host = relay.Substring(0, colon).Trim('[', ']');
            return host.Length > 0;
        }

        /// <summary>A time in seconds with Persian digits, one decimal: "۲٫۵ ثانیه".</summary>
        internal static string Seconds(double value)
        {
            return FreshRepairPlanner.Digits(value.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', '٫')) + " ثانیه";
        }

        /// <summary>The summary as one technical entry.</summary>
        public string Technical()
        {
            return "Connections=" + Connections + "; MedianSeconds=" + MedianSeconds.ToString("0.###", CultureInfo.InvariantCulture)
                + "; SlowestSeconds=" + SlowestSeconds.ToString("0.###", CultureInfo.InvariantCulture)
                + "; Relays=" + string.Join(",", RelayServers.ToArray());
        }
    }

    internal static class FreshRepairPlanner
    {
        /// <summary>The number in Persian digits.</summary>
        internal static string Persian(int number)
        {
            return Digits(number.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The text with its digits 0–9 written as Persian digits.</summary>
        internal static string Digits(string text)
        {
            return new string(text.Select(c => c >= '0' && c <= '9' ? (char)('۰' + (c - '0')) : c).ToArray());
        }
    }
}
