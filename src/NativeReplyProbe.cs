/*
 * The reply probe: the rendezvous protocol exchange with the ID servers that tells whether their
 * replies come back to this computer. Over TCP one TestNatRequest must bring a TestNatResponse;
 * over UDP, on one socket, three RegisterPk messages with a 5-character ID must bring
 * RegisterPkResponse. An ID that short fails the server's format check, so nothing is registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PrilaVia
{
    internal enum ReplyVerdict
    {
        None,
        Ok,
        /// <summary>TCP connects, but no ID server answers on the connection.</summary>
        TcpLost,
        /// <summary>TCP answers, but no ID server's UDP reply comes back.</summary>
        UdpLost,
        /// <summary>Some ID servers answer both ways, others miss a reply.</summary>
        Partial
    }

    internal sealed class ReplyExchange
    {
        public ReachEndpoint Endpoint;
        public string Detail;
        public bool TcpReply;
        public int UdpReplies;
    }

    internal static class NativeReplyProbe
    {
        internal const int IdPort = 21116;
        internal const int ReplyMs = 3000;
        internal const int UdpTries = 3;
        /// <summary>Five characters: one short of the shortest ID the servers accept.</summary>
        internal const string ProbeId = "probe";

        /// <summary>
        /// One exchange per ID server whose TCP probe connected, all servers at once.
        /// </summary>
        internal static List<ReplyExchange> Run(List<ReachProbe> probes, Action<string> log)
        {
            // The ID port is 21116 or the port that the same host's NAT test endpoint names.
            List<ReachProbe> servers = probes
                .Where(p => p.Ok && p.Endpoint.AuxOf == 0
                    && (p.Endpoint.Port == IdPort || probes.Any(q => q.Endpoint.Host == p.Endpoint.Host && q.Endpoint.AuxOf == p.Endpoint.Port)))
                .GroupBy(p => p.Ip + ":" + p.Endpoint.Port).Select(g => g.First()).ToList();
            ReplyExchange[] exchanges = new ReplyExchange[servers.Count];
            Parallel.For(0, servers.Count, new ParallelOptions { MaxDegreeOfParallelism = 16 }, i => exchanges[i] = Exchange(servers[i]));
            foreach (ReplyExchange e in exchanges) log("Reach exchange " + e.Detail);
            return exchanges.ToList();
        }

        /// <summary>The TCP and UDP exchange with one ID server.</summary>
        private static ReplyExchange Exchange(ReachProbe probe)
        {
            ReplyExchange exchange = new ReplyExchange { Endpoint = probe.Endpoint };
            IPEndPoint target = new IPEndPoint(IPAddress.Parse(probe.Ip), probe.Endpoint.Port);
            string tcp, udp;
            exchange.TcpReply = Tcp(target, out tcp);
            exchange.UdpReplies = Udp(target, out udp);
            exchange.Detail = probe.Endpoint.Text + (probe.Endpoint.Host == probe.Ip ? "" : " (" + probe.Ip + ")")
                + " TCP TestNatRequest -> " + tcp + "; UDP RegisterPk \"" + ProbeId + "\" x" + UdpTries + " -> " + udp;
            return exchange;
        }

        /// <summary>
        /// Sends a framed TestNatRequest and waits for the TestNatResponse, skipping other
        /// messages; text tells what came back.
        /// </summary>
        private static bool Tcp(IPEndPoint target, out string text)
        {
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                {
                    if (!client.ConnectAsync(target.Address, target.Port).Wait(ReplyMs))
                    {
                        text = "connect timed out";
                        return false;
                    }
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = ReplyMs;
                    byte[] request = RendezvousWire.Frame(RendezvousWire.Message(RendezvousWire.TestNatRequest));
                    stream.Write(request, 0, request.Length);
                    while (true)
                    {
                        byte[] message = RendezvousWire.ReadFrame(stream);
                        if (message == null)
                        {
                            text = "closed by the server without a reply (" + clock.ElapsedMilliseconds + " ms)";
                            return false;
                        }
                        Dictionary<int, object> body;
                        if (RendezvousWire.Kind(message, out body) != RendezvousWire.TestNatResponse) continue;
                        text = "TestNatResponse port " + RendezvousWire.IntOf(body, 1) + " (" + clock.ElapsedMilliseconds + " ms)";
                        return true;
                    }
                }
            }
            catch (IOException ex) when (ex.InnerException is SocketException s
                && (s.SocketErrorCode == SocketError.TimedOut || s.SocketErrorCode == SocketError.WouldBlock))
            {
                // Windows names a read timeout TimedOut, Mono WouldBlock.
                text = "no reply in " + ReplyMs + " ms";
            }
            catch (Exception ex)
            {
                // A reply that is no protocol message counts as lost: something on the way
                // answered instead of the server.
                text = (ex.GetBaseException() is InvalidDataException ? "unreadable reply: " : "error: ") + ex.GetBaseException().Message;
            }
            return false;
        }

        /// <summary>
        /// Sends RegisterPk three times, 500 ms apart, on one socket and counts the
        /// RegisterPkResponse replies that arrive within the wait.
        /// </summary>
        private static int Udp(IPEndPoint target, out string text)
        {
            int replies = 0;
            string result = null;
            bool unreachable = false;
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    byte[] datagram = RendezvousWire.Message(RendezvousWire.RegisterPk, RendezvousWire.Bytes(1, System.Text.Encoding.UTF8.GetBytes(ProbeId)),
                        RendezvousWire.Bytes(2, Guid.NewGuid().ToByteArray()), RendezvousWire.Bytes(3, new byte[32]));
                    byte[] buffer = new byte[65536];
                    int sent = 0;
                    while (clock.ElapsedMilliseconds < ReplyMs && (sent < UdpTries || replies < sent))
                    {
                        if (sent < UdpTries && clock.ElapsedMilliseconds >= sent * 500L)
                        {
                            socket.SendTo(datagram, target);
                            sent++;
                        }
                        if (!socket.Poll(100000, SelectMode.SelectRead)) continue;
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int n;
                        try
                        {
                            n = socket.ReceiveFrom(buffer, ref from);
                        }
                        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            // Windows reports an ICMP port-unreachable this way.
                            unreachable = true;
                            continue;
                        }
                        Dictionary<int, object> body;
                        try
                        {
                            if (RendezvousWire.Kind(buffer.Take(n).ToArray(), out body) != RendezvousWire.RegisterPkResponse) continue;
                        }
                        catch (InvalidDataException)
                        {
                            continue;
                        }
                        replies++;
                        int code = RendezvousWire.IntOf(body, 1);
                        result = code >= 0 && code < RendezvousWire.ResultNames.Length ? RendezvousWire.ResultNames[code] : code.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                text = "error: " + ex.GetBaseException().Message;
                return replies;
            }
            text = replies > 0
                ? "RegisterPkResponse " + result + " x" + replies + " (" + clock.ElapsedMilliseconds + " ms)"
                : "no reply in " + ReplyMs + " ms" + (unreachable ? ", port unreachable" : "");
            return replies;
        }
    }

    internal static class MilelixReplyProbe
    {
        /// <summary>
        /// The verdict on the exchanges; None when there were none.
        /// </summary>
        internal static ReplyVerdict Verdict(List<ReplyExchange> exchanges)
        {
            if (exchanges == null || exchanges.Count == 0) return ReplyVerdict.None;
            if (exchanges.All(e => !e.TcpReply)) return ReplyVerdict.TcpLost;
            if (exchanges.All(e => e.UdpReplies == 0)) return ReplyVerdict.UdpLost;
            return exchanges.Any(e => !e.TcpReply || e.UdpReplies == 0) ? ReplyVerdict.Partial : ReplyVerdict.Ok;
        }

        /// <summary>The row's level for a verdict.</summary>
        internal static DiagnosticLevel Level(ReplyVerdict verdict)
        {
            switch (verdict)
            {
                case ReplyVerdict.TcpLost: return DiagnosticLevel.Error;
                case ReplyVerdict.UdpLost: return DiagnosticLevel.Warning;
                case ReplyVerdict.Partial: return DiagnosticLevel.Info;
                default: return DiagnosticLevel.Ok;
            }
        }

        /// <summary>The row's finding for a verdict over the exchanges.</summary>
        internal static string Finding(ReplyVerdict verdict, List<ReplyExchange> exchanges)
        {
            int n = exchanges.Count;
            int udp = exchanges.Count(e => e.UdpReplies > 0);
            switch (verdict)
            {
                case ReplyVerdict.Ok:
                    return "هر " + n + " سرور شناسهٔ درسان به پیام آزمایشی پاسخ دادند؛ پاسخ TCP و UDP آن‌ها به این رایانه می‌رسد.";
                case ReplyVerdict.TcpLost:
                    return "اتصال TCP به " + n + " سرور شناسهٔ درسان برقرار شد، ولی هیچ‌یک روی همان اتصال به پیام آزمایشی پاسخی به این رایانه نرساند"
                        + (udp > 0 ? " (پاسخ UDP از " + udp + " سرور رسید)" : "، پاسخ UDP هم نرسید") + "؛ پاسخ سرورها در راه برگشت گم می‌شود.";
                case ReplyVerdict.UdpLost:
                    return "سرورهای شناسهٔ درسان از راه TCP پاسخ دادند، ولی به پیام‌های UDP (" + NativeReplyProbe.UdpTries
                        + " پیام به هر یک از " + n + " سرور) هیچ پاسخی به این رایانه نرسید؛ درسان‌دسک برای ثبت شناسه و نمایش آنلاین بودن از UDP استفاده می‌کند.";
                default:
                    return "از " + n + " سرور شناسهٔ درسان، این‌ها همهٔ پاسخ‌ها را به این رایانه نرساندند: "
                        + string.Join("، ", exchanges.Where(e => !e.TcpReply || e.UdpReplies == 0)
                            .Select(e => e.Endpoint.Text + " (بدون پاسخ " + (e.TcpReply ? "UDP" : e.UdpReplies == 0 ? "TCP و UDP" : "TCP") + ")").ToArray())
                        + "؛ بقیه پاسخ دادند.";
            }
        }

        /// <summary>The row's steps for a verdict.</summary>
        internal static string Steps(ReplyVerdict verdict)
        {
            string run = MilelixButtonNumbers.Ref(MilelixButtonId.Run);
            switch (verdict)
            {
                case ReplyVerdict.TcpLost:
                    return "اتصال برقرار می‌شود ولی پاسخ برنمی‌گردد؛ معمولاً فایروال، آنتی‌ویروس یا فیلتری که ترافیک را بررسی می‌کند، یا VPN و پروکسی چنین می‌کند. "
                        + "آنتی‌ویروس و فایروال را یک بار موقتاً خاموش کنید، VPN و پروکسی را قطع کنید و " + run + " را دوباره بزنید؛ اگر فرقی نکرد، با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید.";
                case ReplyVerdict.UdpLost:
                    return "در فایروال و آنتی‌ویروس این رایانه UDP درسان‌دسک (درگاه " + NativeReplyProbe.IdPort + ") را آزاد کنید؛ اگر آزاد است، مودم یا فایروال شبکهٔ محل UDP را می‌بندد: "
                        + "با اینترنت دیگری (مثلاً اینترنت گوشی) امتحان کنید یا از مدیر شبکه بخواهید UDP خروجی و پاسخ آن را باز کند.";
                case ReplyVerdict.Partial:
                    return "درسان‌دسک از سرورهای پاسخ‌گو استفاده می‌کند و اگر وصل می‌شود اقدامی لازم نیست؛ اگر اتصال ناپایدار است، با اینترنت دیگری امتحان کنید.";
                default:
                    return "اقدامی لازم نیست.";
            }
        }
    }
}
