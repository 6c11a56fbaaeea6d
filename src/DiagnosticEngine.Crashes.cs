/*
 * Plain data holders for crash scanning: CrashEventRecord is one raw event log entry,
 * CrashIncident merges every record of one fault, CrashScan collects the incidents plus copies
 * from elsewhere and counts of ignored ones, and CrashGroup bundles incidents of the same fault.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaVia
{
    internal sealed class CrashEventRecord
    {
        public DateTime Time;
        public int EventId;
        public string Source = string.Empty;
        public string Message = string.Empty;
        /// <summary>
        /// Starts as an empty array, so code reading the insertion strings never meets null by
        /// default.
        /// </summary>
        public string[] Strings = new string[0];
    }

    // One fault, however many times the machine recorded it.
    internal sealed class CrashIncident
    {
        public bool Hang;
        public DateTime Time;
        public bool OtherCopy;
        /// <summary>
        /// Compared without regard to case, so the same identifier written in two cases is stored
        /// once.
        /// </summary>
        internal HashSet<string> Guids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string App = string.Empty;
        public string AppVersion = string.Empty;
        public string AppPath = string.Empty;
        public string Module = string.Empty;
        public string ModuleVersion = string.Empty;
        public string ExceptionCode = string.Empty;
        public string Offset = string.Empty;
        public string ProcessId = string.Empty;
        public string StartTime = string.Empty;
        public string ReportId = string.Empty;
        public string Detail = string.Empty;
        /// <summary>
        /// Gathers the ID of every record folded into this incident.
        /// </summary>
        public readonly List<int> EventIds = new List<int>();
    }

    internal sealed class CrashScan
    {
        /// <summary>
        /// Recounted from Incidents on every read, so these totals always agree with the list.
        /// </summary>
        public int Crashes { get { return Incidents.Count(i => !i.Hang); } }
        public int Hangs { get { return Incidents.Count(i => i.Hang); } }
        public readonly List<CrashIncident> Incidents = new List<CrashIncident>();
        public readonly List<CrashIncident> OtherCopies = new List<CrashIncident>();
        public readonly Dictionary<string, int> Ignored = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class CrashGroup
    {
        public readonly List<CrashIncident> Items = new List<CrashIncident>();
        /// <summary>
        /// Assumes Items is non-empty and ordered newest first; an empty group throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public CrashIncident Newest { get { return Items[0]; } }
        public int Count { get { return Items.Count; } }
    }
}
