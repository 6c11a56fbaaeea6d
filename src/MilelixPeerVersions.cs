/*
 * The remote devices this computer connected to, read from the client's logs: attempts, results
 * and versions per remote ID.
 *
 * The forms read (layout "[yyyy-MM-dd HH:mm:ss.ffffff +hh:mm] LEVEL [src/file.rs:NN] message"):
 *   [connect-result] peer=<id> result=<NAME> version=<x.y.z>
 *       one attempt to reach that remote ID: OK connected; any other name failed, OLD_HOST when
 *       the remote side's client is too old to accept it, RELAY_FAILED when the relay leg broke;
 *       OFFLINE and ID_NOT_EXIST only say the remote device was off. version= is written when the
 *       remote side told its version.
 *   [lan-discovery] peer=<id> version=<x.y.z>
 *       a device of the local network, seen with its version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    internal sealed class PeerRecord
    {
        public string Id;
        public int Attempts;
        public int Failures;
        public int OldHost;
        public int RelayFail;
        public string LastResult;
        public string Version;
        /// <summary>Seen on the local network with a version below the minimum.</summary>
        public bool LanOld;
    }

    internal sealed class PeerFinding
    {
        public string Id;
        public string Text;
        public bool Warning;
        /// <summary>Only the remote side must update.</summary>
        public bool Old;
    }

    internal static class MilelixPeerVersions
    {
        internal static readonly TimeSpan Window = TimeSpan.FromDays(1);

        /// <summary>
        /// One record per remote ID, in the order first seen, from the lines stamped within Window
        /// before the run started (a line without a stamp is kept).
        /// </summary>
        internal static List<PeerRecord> Analyze(List<string> lines, DateTime runStarted)
        {
            var peers = new List<PeerRecord>();
            foreach (string line in lines)
            {
                bool result = line.IndexOf("[connect-result]", StringComparison.Ordinal) >= 0;
                if (!result && line.IndexOf("[lan-discovery]", StringComparison.Ordinal) < 0) continue;
                DateTime? time = RegistrationLog.LineTime(line);
                string id = RegistrationLog.Value(line, "peer");
                if (id == null || (time.HasValue && time.Value < runStarted - Window)) continue;
                PeerRecord peer = peers.FirstOrDefault(p => p.Id == id);
                if (peer == null)
                {
                    peer = new PeerRecord { Id = id };
                    peers.Add(peer);
                }
                string version = RegistrationLog.Value(line, "version");
                if (!result)
                {
                    Version seen = RegistrationLog.ParseVersion(version);
                    peer.LanOld = seen != null && seen < DiagnosticEngine.MinimumMilelixDeskVersion;
                    continue;
                }
                peer.Attempts++;
                peer.LastResult = RegistrationLog.Value(line, "result");
                if (peer.LastResult != "OK") peer.Failures++;
                if (peer.LastResult == "OLD_HOST") peer.OldHost++;
                if (peer.LastResult == "RELAY_FAILED") peer.RelayFail++;
                if (version != null) peer.Version = version;
            }
            return peers;
        }

        /// <summary>
        /// A row for a remote device whose version is below the minimum (Old: only it must update;
        /// a Warning when connecting to it failed) and for one whose last attempt failed for a reason
        /// other than being off (a Warning: both sides should update).
        /// </summary>
        internal static List<PeerFinding> Findings(List<PeerRecord> peers)
        {
            var findings = new List<PeerFinding>();
            foreach (PeerRecord peer in peers)
            {
                Version version = RegistrationLog.ParseVersion(peer.Version);
                bool old = peer.OldHost > 0 || peer.LanOld || (version != null && version < DiagnosticEngine.MinimumMilelixDeskVersion);
                bool failing = peer.LastResult != null && peer.LastResult != "OK" && peer.LastResult != "OFFLINE" && peer.LastResult != "ID_NOT_EXIST";
                if (!old && !failing) continue;
                string attempts = peer.Attempts == 0 ? "" : " از " + FreshRepairPlanner.Persian(peer.Attempts) + " تلاش اتصال به آن، "
                    + FreshRepairPlanner.Persian(peer.Failures) + " تلاش ناموفق بود (آخرین نتیجه: " + peer.LastResult + ").";
                findings.Add(new PeerFinding
                {
                    Id = peer.Id,
                    Old = old,
                    Warning = failing || peer.OldHost > 0,
                    Text = (old
                        ? "درسان‌دسک دستگاه مقصد " + peer.Id + (peer.Version == null ? "" : " (نسخهٔ " + peer.Version + ")")
                            + " از کمینهٔ لازم (" + DiagnosticEngine.MinimumMilelixDeskVersionText + ") قدیمی‌تر است" + (peer.LanOld && peer.Attempts == 0 ? " (در شبکهٔ محلی دیده شد)." : ".")
                        : "اتصال به دستگاه مقصد " + peer.Id + (peer.Version == null ? "" : " (نسخهٔ " + peer.Version + ")") + " ناموفق ماند."
                            + (peer.RelayFail > 0 ? " " + FreshRepairPlanner.Persian(peer.RelayFail) + " بار مسیر سرور واسط قطع شد." : ""))
                        + attempts
                });
            }
            return findings;
        }
    }
}
