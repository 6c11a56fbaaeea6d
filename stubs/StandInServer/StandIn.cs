/*
 * A stand-in for the product's ID and relay servers, which cannot be had here, so that the program
 * runs against this machine. It listens where its options say: per ID server TCP and UDP on the ID
 * port (21116) and TCP on its NAT test port (one less), per relay TCP 21117. It answers
 * TestNatRequest with a TestNatResponse carrying the source port it saw, answers RegisterPk after
 * checking the ID's format, ignores anything it cannot parse, and serves the live server list over
 * HTTP on 127.0.0.1 as {"rendezvous":[...],"relays":[...]} at /servers.
 * Options: --id a[:port],... (default 127.0.0.1; "" for none), --relay a[:port],... (default
 * 127.0.0.1; "" for none), --no-nat (NAT test ports stay closed), --no-udp (UDP is read but never
 * answered), --http-port n (default 21180), --no-http.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PrilaVia;

namespace StandInServer
{
    public sealed class StandIn : IDisposable
    {
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<UdpClient> udp = new List<UdpClient>();
        private HttpListener http;
        private bool answerUdp = true;

        /// <summary>
        /// Runs the stand-in with the command line's options until the process is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            using (Start(args))
            {
                Console.WriteLine("Stand-in servers listening: " + string.Join(" ", args));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Opens every listener the options name and returns at once; Dispose closes them.
        /// </summary>
        public static StandIn Start(params string[] args)
        {
            StandIn s = new StandIn();
            string ids = "127.0.0.1", relays = "127.0.0.1";
            bool nat = true;
            int httpPort = 21180;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--id": ids = args[++i]; break;
                    case "--relay": relays = args[++i]; break;
                    case "--no-nat": nat = false; break;
                    case "--no-udp": s.answerUdp = false; break;
                    case "--http-port": httpPort = int.Parse(args[++i]); break;
                    case "--no-http": httpPort = 0; break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            string[] idList = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] relayList = relays.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string id in idList)
            {
                IPEndPoint at = Parse(id, 21116);
                s.Tcp(at, true);
                if (nat) s.Tcp(new IPEndPoint(at.Address, at.Port - 1), true);
                UdpClient u = new UdpClient(at);
                s.udp.Add(u);
                Background(delegate
                {
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] reply = Answer(u.Receive(ref from), from);
                        if (reply != null && s.answerUdp) u.Send(reply, reply.Length, from);
                    }
                });
            }
            // A relay pairs two clients by their RequestRelay, which no probe sends: it is only
            // held open.
            foreach (string relay in relayList) s.Tcp(Parse(relay, 21117), false);
            if (httpPort > 0)
            {
                Func<string[], string> list = l => "[" + string.Join(",", l.Select(x => "\"" + x + "\"").ToArray()) + "]";
                byte[] json = Encoding.UTF8.GetBytes("{\"rendezvous\":" + list(idList) + ",\"relays\":" + list(relayList) + "}");
                s.http = new HttpListener();
                s.http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
                s.http.Start();
                Background(delegate
                {
                    while (true)
                    {
                        HttpListenerContext c = s.http.GetContext();
                        if (c.Request.Url.AbsolutePath == "/servers")
                        {
                            c.Response.ContentType = "application/json";
                            c.Response.OutputStream.Write(json, 0, json.Length);
                        }
                        else
                        {
                            c.Response.StatusCode = 404;
                        }
                        c.Response.Close();
                    }
                });
            }
            return s;
        }

        /// <summary>Closes every listener.</summary>
        public void Dispose()
        {
            foreach (TcpListener l in listeners) l.Stop();
            foreach (UdpClient u in udp) u.Close();
            if (http != null) http.Close();
        }

        /// <summary>
        /// The reply to one message from the given address, or null for none.
        /// </summary>
        private static byte[] Answer(byte[] message, IPEndPoint from)
        {
            try
            {
                Dictionary<int, object> body;
                switch (RendezvousWire.Kind(message, out body))
                {
                    case RendezvousWire.TestNatRequest:
                        return RendezvousWire.Message(RendezvousWire.TestNatResponse, RendezvousWire.Int(1, from.Port));
                    case RendezvousWire.RegisterPk:
                        object id;
                        body.TryGetValue(1, out id);
                        // The format check: 6 to 16 letters, digits, '-' or '_'; nothing is stored.
                        bool valid = id is byte[] && Regex.IsMatch(Encoding.UTF8.GetString((byte[])id), "^[A-Za-z0-9_-]{6,16}$");
                        return RendezvousWire.Message(RendezvousWire.RegisterPkResponse, RendezvousWire.Int(1, valid ? 0 : RendezvousWire.InvalidIdFormat));
                }
            }
            catch (InvalidDataException)
            {
            }
            return null;
        }

        /// <summary>
        /// Listens on TCP at the address; without answer, connections are only held open.
        /// </summary>
        private void Tcp(IPEndPoint at, bool answer)
        {
            TcpListener l = new TcpListener(at);
            // Lets a test reopen the port while closed connections still linger.
            l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            l.Start();
            listeners.Add(l);
            Background(delegate
            {
                while (true)
                {
                    TcpClient client = l.AcceptTcpClient();
                    Background(delegate
                    {
                        using (client)
                        {
                            NetworkStream stream = client.GetStream();
                            byte[] message;
                            while ((message = RendezvousWire.ReadFrame(stream)) != null)
                            {
                                byte[] reply = answer ? Answer(message, (IPEndPoint)client.Client.RemoteEndPoint) : null;
                                if (reply == null) continue;
                                byte[] framed = RendezvousWire.Frame(reply);
                                stream.Write(framed, 0, framed.Length);
                            }
                        }
                    });
                }
            });
        }

        /// <summary>"a[:port]" as an endpoint, with the given port as default.</summary>
        private static IPEndPoint Parse(string text, int port)
        {
            string[] parts = text.Trim().Split(':');
            return new IPEndPoint(IPAddress.Parse(parts[0]), parts.Length > 1 ? int.Parse(parts[1]) : port);
        }

        /// <summary>
        /// Runs a loop on a background thread; it ends when Dispose closes its socket.
        /// </summary>
        private static void Background(ThreadStart loop)
        {
            new Thread(delegate()
            {
                try
                {
                    loop();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }
    }
}
