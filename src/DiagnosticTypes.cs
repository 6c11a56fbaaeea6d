/*
 * Plain data holders of a diagnostic run: the row levels and actions, one result row, the run
 * itself with its technical entries, a command's result, a configured server endpoint with its
 * probe result, and the raw results of the TCP, UDP and ping tests.
 */
using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal enum DiagnosticLevel
    {
        Ok,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// The action a row offers; the window only shows its label, it runs no repair.
    /// </summary>
    internal enum DiagnosticActionKind
    {
        None,
        CheckDns,
        CodecGuide,
        DateTimeSettings,
        FirewallSettings,
        GraphicsDeviceManager,
        NetworkSettings,
        ProxySettings,
        RepairNetworking,
        RepairService
    }

    internal sealed class DiagnosticResult
    {
        /// <summary>
        /// The order in which the row was added, starting at 1.
        /// </summary>
        public int Number;
        public DiagnosticLevel Level;
        public string Title;
        public string Finding;
        public string Solution;
        /// <summary>
        /// Orders the rows when the run is done; a lower impact comes first.
        /// </summary>
        public int Impact;
        public string GuideImage;
        public string GuideText;
        public bool ShowGuide;
        public DiagnosticActionKind ActionKind;
        public string ActionLabel;
        public string ConnectionState;
    }

    internal sealed class TechnicalEntry
    {
        public string Name;
        public string Value;
    }

    internal sealed class DiagnosticRun
    {
        public DateTime StartedAt;
        public string ReportsRoot;
        /// <summary>
        /// The support folder: report.txt, logs/ and server-reach.txt.
        /// </summary>
        public string RunFolder;
        public DateTime LogWindowStart;
        public DateTime LogWindowEnd;
        /// <summary>
        /// True when only what the logs got after «پاک‌سازی خطاهای قبلی» is read.
        /// </summary>
        public bool FreshLogScan;
        public DateTime? FreshLogBaselineAt;
        public LogScanBaseline CompletionLogBaseline;
        public int LogFilesInWindow;
        public int LogFilesWithNewContent;
        public int LogFilesAnalyzed;
        public int LogFilesCopied;
        public List<int> MilelixProcessIds = new List<int>();
        /// <summary>
        /// The newest version among the installations; null when none is known.
        /// </summary>
        public Version InstalledVersion;
        public RegistrationScan Registration;
        public readonly List<EndpointProbeResult> EndpointProbes = new List<EndpointProbeResult>();
        public readonly List<DiagnosticResult> Results = new List<DiagnosticResult>();
        public readonly List<TechnicalEntry> Technical = new List<TechnicalEntry>();
    }

    internal sealed class CommandResult
    {
        public int ExitCode;
        public string Output;
        public bool TimedOut;
    }

    internal enum EndpointProtocol
    {
        Tcp,
        Udp
    }

    internal enum EndpointConnectionState
    {
        Connected,
        Disconnected,
        Indeterminate
    }

    internal sealed class ServerEndpoint
    {
        public string ServerKind;
        public string Address;
        public int Port;
        public EndpointProtocol Protocol;

        /// <summary>
        /// "address:port", as the technical entries and firewall advice name the endpoint.
        /// </summary>
        public string AddressAndPort
        {
            get { return Address + ":" + Port; }
        }

        /// <summary>
        /// Kind, address, port and protocol, as the drop set and the active-connection row show it.
        /// </summary>
        public string DisplayText
        {
            get { return ServerKind + " " + AddressAndPort + " (" + Protocol.ToString().ToUpperInvariant() + ")"; }
        }

        /// <summary>
        /// A separate copy, so what a run stores does not change with the settings' endpoint.
        /// </summary>
        public ServerEndpoint Copy()
        {
            return new ServerEndpoint { ServerKind = ServerKind, Address = Address, Port = Port, Protocol = Protocol };
        }
    }

    internal sealed class EndpointProbeResult
    {
        public ServerEndpoint Endpoint;
        public DiagnosticLevel Level;
        public EndpointConnectionState ConnectionState;
        public string Outcome;
    }

    internal sealed class TcpTestResult
    {
        public bool Success;
        public string Detail;
        /// <summary>
        /// The bound source address, not the server, made the attempt fail.
        /// </summary>
        public bool SourceUnusable;
    }

    internal enum UdpProbeState
    {
        NoResponse,
        ProbeError,
        Rejected,
        ResponseReceived
    }

    internal sealed class UdpTestResult
    {
        public UdpProbeState State;
        public int SentBytes;
        public int ReceivedBytes;
        public string Detail;
    }

    internal sealed class PingTestResult
    {
        public bool Success;
        public string Detail;
    }
}
