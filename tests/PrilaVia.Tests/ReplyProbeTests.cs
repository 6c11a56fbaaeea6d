/*
 * The reply probe: the rendezvous exchange with the ID servers against the stand-in server of
 * stubs/ on 127.0.0.x, the verdict on the exchanges, and the protocol's bytes and framing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandInServer;
using Xunit;

namespace PrilaVia.Tests
{
    public sealed class ReplyProbeTests
    {
        private const string ReplyRow = "پاسخ سرورهای شناسهٔ درسان";

        /// <summary>
        /// Runs TestServerReach with every coded server address on 127.0.0.x and the stand-in
        /// started with the options (space-separated; "--id ," serves no ID server).
        /// </summary>
        [Theory]
        [InlineData("--id 127.0.0.1,127.0.0.2 --relay 127.0.0.3", "Ok", "Ok")]
        [InlineData("--id 127.0.0.1,127.0.0.2 --relay 127.0.0.3 --no-udp", "Warning", "UdpLost")]
        [InlineData("--id , --relay 127.0.0.3", null, null)]
        public void ServerReachShowsTheExchangesWithTheStandIn(string options, string level, string verdict)
        {
            Dictionary<string, string> map = MilelixNetworkSettings.AddressMap;
            MilelixNetworkSettings.AddressMap = MilelixNetworkSettings.ParseMap(string.Join(" ",
                Enumerable.Range(1, 14).Select(i => "203.0.113." + i + "=127.0.0." + i).ToArray()));
            try
            {
                DiagnosticRun run;
                using (StandIn.Start(options.Split(' ')))
                {
                    run = Harness.Checks(Harness.Engine(), "TestServerReach");
                }
                string[] lines = File.ReadAllLines(Path.Combine(run.RunFolder, DiagnosticEngine.ReachEvidenceFile));
                DiagnosticResult row = Harness.Row(run, ReplyRow);
                int section = Array.FindIndex(lines, l => l.StartsWith("== protocol exchange with ID servers", StringComparison.Ordinal));
                if (verdict == null)
                {
                    Assert.Equal(-1, section);
                    Assert.Null(row);
                    return;
                }
                Assert.True(section >= 0, string.Join("\n", lines));
                List<string> exchanges = lines.Skip(section + 1).TakeWhile(l => !l.StartsWith("verdict:", StringComparison.Ordinal)).ToList();
                Assert.Equal(new[] { "127.0.0.1:21116", "127.0.0.2:21116" }, exchanges.Select(l => l.Split(' ')[0]).OrderBy(s => s).ToArray());
                Assert.All(exchanges, l => Assert.Matches(@"TCP TestNatRequest -> TestNatResponse port [1-9]\d* ", l));
                Assert.All(exchanges, l => Assert.Contains(verdict == "Ok" ? "-> RegisterPkResponse INVALID_ID_FORMAT x3" : "-> no reply in 3000 ms", l));
                Assert.Equal("verdict: " + verdict, lines[section + 1 + exchanges.Count]);
                Assert.Equal(level, row.Level.ToString());
                Assert.Equal(DiagnosticLevel.Ok, Harness.Row(run, "دسترسی به سرورهای درسان‌دسک").Level);
                Assert.Equal(verdict == "Ok", !row.Solution.Contains("server-reach.txt"));
            }
            finally
            {
                MilelixNetworkSettings.AddressMap = map;
            }
        }

        /// <summary>
        /// Only ID ports of connected probes are exchanged with, once per address and port: the
        /// NAT test, relay, failed and repeated probes are left out, and a custom ID port counts
        /// because a NAT test endpoint names it. The stand-in's relay port on 127.0.0.6, named so,
        /// connects and never answers.
        /// </summary>
        [Fact]
        public void RunExchangesOncePerConnectedIdServer()
        {
            Func<string, string, int, int, bool, ReachProbe> probe = (host, ip, port, aux, ok) =>
                new ReachProbe { Endpoint = new ReachEndpoint { Host = host, Port = port, AuxOf = aux, Source = "test" }, Ip = ip, Ok = ok };
            List<ReachProbe> probes = new List<ReachProbe>
            {
                probe("127.0.0.4", "127.0.0.4", 21116, 0, true),
                probe("127.0.0.4", "127.0.0.4", 21115, 21116, true),
                probe("127.0.0.4", "127.0.0.4", 21117, 0, true),
                probe("id.test", "127.0.0.4", 21116, 0, true),
                probe("127.0.0.5", "127.0.0.5", 21200, 0, true),
                probe("127.0.0.5", "127.0.0.5", 21199, 21200, true),
                probe("127.0.0.6", "127.0.0.6", 21116, 0, false),
                probe("127.0.0.6", "127.0.0.6", 21117, 0, true),
                probe("127.0.0.6", "127.0.0.6", 21116, 21117, false)
            };
            List<string> log = new List<string>();
            List<ReplyExchange> exchanges;
            using (StandIn.Start("--id", "127.0.0.4,127.0.0.5:21200", "--relay", "127.0.0.4,127.0.0.6", "--no-http"))
            {
                exchanges = NativeReplyProbe.Run(probes, log.Add);
            }
            Assert.Equal(new[] { "127.0.0.4:21116", "127.0.0.5:21200", "127.0.0.6:21117" }, exchanges.Select(e => e.Endpoint.Text).ToArray());
            Assert.All(exchanges.Take(2), e => Assert.True(e.TcpReply && e.UdpReplies == 3, e.Detail));
            Assert.All(exchanges.Take(2), e => Assert.EndsWith("x3 -> RegisterPkResponse INVALID_ID_FORMAT x3", e.Detail.Substring(0, e.Detail.LastIndexOf(" (", StringComparison.Ordinal))));
            Assert.Equal("127.0.0.6:21117 TCP TestNatRequest -> no reply in 3000 ms; UDP RegisterPk \"probe\" x3 -> no reply in 3000 ms", exchanges[2].Detail);
            Assert.Equal(3, log.Count(l => l.StartsWith("Reach exchange ", StringComparison.Ordinal)));
            Assert.Equal(ReplyVerdict.Partial, MilelixReplyProbe.Verdict(exchanges));
        }

        /// <summary>
        /// Each exchange as "T" or "-" (TCP reply or none) and its count of UDP replies.
        /// </summary>
        [Theory]
        [InlineData("", "None", "Ok")]
        [InlineData("T3 T1", "Ok", "Ok")]
        [InlineData("-3 -0", "TcpLost", "Error")]
        [InlineData("T0 T0", "UdpLost", "Warning")]
        [InlineData("T3 -3", "Partial", "Info")]
        [InlineData("T3 T0", "Partial", "Info")]
        public void VerdictTellsTheExchangesApart(string exchanges, string verdict, string level)
        {
            List<ReplyExchange> list = exchanges.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((e, i) => new ReplyExchange { Endpoint = new ReachEndpoint { Host = "127.0.0." + (i + 1), Port = 21116 }, TcpReply = e[0] == 'T', UdpReplies = e[1] - '0' })
                .ToList();
            ReplyVerdict v = MilelixReplyProbe.Verdict(list);
            Assert.Equal(verdict, v.ToString());
            Assert.Equal(level, MilelixReplyProbe.Level(v).ToString());
            if (v == ReplyVerdict.Partial) Assert.Contains("127.0.0.2:21116", MilelixReplyProbe.Finding(v, list));
        }

        /// <summary>
        /// The bytes the protocol's definition gives: RendezvousMessage field 20 (tag 0xA2 0x01)
        /// holding an empty TestNatRequest; field 21 with port 40000 as a varint.
        /// </summary>
        [Fact]
        public void MessagesHaveTheProtocolsBytes()
        {
            Assert.Equal(new byte[] { 0xA2, 0x01, 0x00 }, RendezvousWire.Message(RendezvousWire.TestNatRequest));
            byte[] response = RendezvousWire.Message(RendezvousWire.TestNatResponse, RendezvousWire.Int(1, 40000));
            Assert.Equal(new byte[] { 0xAA, 0x01, 0x04, 0x08, 0xC0, 0xB8, 0x02 }, response);
            Dictionary<int, object> body;
            Assert.Equal(RendezvousWire.TestNatResponse, RendezvousWire.Kind(response, out body));
            Assert.Equal(40000, RendezvousWire.IntOf(body, 1));
            Assert.Throws<InvalidDataException>(() => RendezvousWire.Kind(new byte[] { 0xAA, 0x01, 0x09, 0x08 }, out body));
        }

        /// <summary>
        /// The TCP header: length &lt;&lt; 2 | (size - 1), little-endian, 1 to 4 bytes.
        /// </summary>
        [Theory]
        [InlineData(0, "00")]
        [InlineData(63, "FC")]
        [InlineData(64, "0101")]
        [InlineData(16383, "FDFF")]
        [InlineData(16384, "020001")]
        [InlineData(4194304, "03000001")]
        public void FramesCarryTheLengthHeader(int length, string header)
        {
            byte[] framed = RendezvousWire.Frame(new byte[length]);
            Assert.Equal(header, BitConverter.ToString(framed, 0, header.Length / 2).Replace("-", ""));
            Assert.Equal(length + header.Length / 2, framed.Length);
            if (length <= 1 << 20) Assert.Equal(length, RendezvousWire.ReadFrame(new MemoryStream(framed)).Length);
        }

        /// <summary>
        /// The live lists come from the stand-in's /servers (ServerListUrl in the test App.config).
        /// </summary>
        [Fact]
        public void FetchLiveReadsTheStandInsLists()
        {
            LiveServers live;
            using (StandIn.Start("--id", "127.0.0.1,127.0.0.2", "--relay", "127.0.0.3"))
            {
                live = MilelixServers.FetchLive(4000);
            }
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, live.Rendezvous.ToArray());
            Assert.Equal(new[] { "127.0.0.3" }, live.Relays.ToArray());
        }
    }
}
