// Stand-in for the D6500 display hardware (the LED clock/timer display the app drives on port 9107).
// This file: the public in-process API and the network side (TCP per display, UDP discovery per /24).
//
// In-process use (tests):
//   var d = new EmulatedDisplay("127.0.9.2", pin: 1234, name: "Lobby", wifiNetworks: new[] { "Office,aa:bb:cc:dd:ee:01,-40,0,6,3" });
//   d.Start();            // listens on TCP 127.0.9.2:9107, answers UDP `GV ` sent to 127.0.9.255:9107 (and to 127.0.9.2:9107);
//                         // throws if the address is taken (one process per /24 for the UDP discovery listener)
//   ... drive the app ...
//   d.Stop();             // goes silent: TCP connects are refused, UDP is not answered; d.Start() again on the same address
//   d.Commands / d.CountOf("OSE") / d.Options / d.T1Time / d.Pin ... read what arrived and the state it left.
// State getters bring the running timers up to now first. Set Log = null (or TextWriter.Null) to silence the per-command lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace D6500Display
{
    /// <summary>One command the stand-in took. Reply is the payload after the echoed command (what CmdUnwrap returns), null on error;
    /// Error is 0 or the error code sent (100 wrong pin, 101/102 unknown command, 103 bad arguments). Udp marks a discovery datagram.</summary>
    public sealed record DisplayCommand(DateTime Time, string Command, byte[] Args, byte[] Reply, int Error, bool Udp)
    {
        /// <summary>The arguments as text, cut at the first NUL.</summary>
        public string ArgsText => EmulatedDisplay.Text(Args);
        public override string ToString()
        {
            bool textArgs = Command.StartsWith("?") || Command.StartsWith("*") || Command == "SUC";
            bool binReply = Command is "GO " or "GTS" or "GSS" or "GTI" or "GTC" or "GT1" or "GT2" or "GMF";
            var args = Args.Length == 0 ? "" : " " + EmulatedDisplay.Show(Args, textArgs);
            return $"{Command}{(Udp ? " (udp)" : "")}{args} -> {(Error != 0 ? $"error {Error}" : EmulatedDisplay.Show(Reply, !binReply))}";
        }
    }

    /// <summary>One emulated D6500 display on its own IPv4 address (port 9107).</summary>
    public sealed partial class EmulatedDisplay : IDisposable
    {
        public const int Port = 9107;
        static readonly object LogLock = new object();

        readonly IPAddress _ip;
        readonly object _net = new object();
        readonly HashSet<TcpClient> _clients = new HashSet<TcpClient>();
        readonly List<DisplayCommand> _log = new List<DisplayCommand>();
        CancellationTokenSource _cts;
        TcpListener _tcp;
        Socket _udp;
        Timer _ticker;

        /// <summary>Where the one-line-per-command report goes (default stdout; null = nowhere).</summary>
        public TextWriter Log { get; set; } = Console.Out;

        /// <summary>ip: an IPv4 address of this machine (127.x.y.z on loopback), not .0 or .255; pin 0..9999; name: the device name;
        /// wifiNetworks: what the Wi-Fi scan sees, each "ssid[,bssid[,signal[,networktype[,channel[,encryption]]]]]".</summary>
        public EmulatedDisplay(string ip, int pin = 0, string name = "D6500", IEnumerable<string> wifiNetworks = null)
        {
            if (!IPAddress.TryParse(ip, out _ip) || _ip.AddressFamily != AddressFamily.InterNetwork)
                throw new ArgumentException($"not an IPv4 address: {ip}");
            var b = _ip.GetAddressBytes();
            if (b[3] == 0 || b[3] == 255) throw new ArgumentException($"{ip} is a network or broadcast address");
            if (pin < 0 || pin > 9999) throw new ArgumentException($"pin {pin} is not 0..9999");
            Address = _ip.ToString();
            _factoryPin = pin;
            _factoryName = name ?? "D6500";
            _networks = (wifiNetworks ?? Array.Empty<string>()).Select(NormalizeNetwork).ToArray();
            Mac = $"02:00:{b[0]:x2}:{b[1]:x2}:{b[2]:x2}:{b[3]:x2}";
            ResetDisplay();
            ResetModule();
            _ssid = _networks.Length > 0 ? _networks[0].Split(',')[0] : "";
            Connect();
        }

        public string Address { get; }
        public bool IsStarted { get { lock (_net) return _cts != null; } }

        /// <summary>Starts answering on TCP ip:9107 and UDP discovery. Throws if the address cannot be bound.</summary>
        public void Start()
        {
            lock (_net)
            {
                if (_cts != null) return;
                var tcp = new TcpListener(_ip, Port);   // .NET on Linux rebinds over TIME_WAIT by itself; a second listener is refused
                tcp.Start();
                Socket udp = null;
                try
                {
                    udp = BindUdp(new IPEndPoint(_ip, Port));
                    Subnet.Join(this);
                }
                catch
                {
                    tcp.Stop();
                    udp?.Dispose();
                    throw;
                }
                _cts = new CancellationTokenSource();
                _tcp = tcp;
                _udp = udp;
                _ticker = new Timer(_ => { lock (_gate) Advance(); }, null, 100, 100);
                _ = AcceptLoop(tcp, _cts.Token);
                _ = ReceiveLoop(udp, () => !IsStarted, Discovery);
            }
        }

        /// <summary>Stops answering (connects are refused, open connections closed). The state is kept; timers keep counting.</summary>
        public void Stop()
        {
            lock (_net)
            {
                if (_cts == null) return;
                _cts.Cancel();
                _cts = null;
                _tcp.Stop();
                _udp.Dispose();
                _ticker.Dispose();
                Subnet.Leave(this);
                lock (_clients)
                {
                    foreach (var c in _clients) c.Dispose();
                    _clients.Clear();
                }
            }
        }

        public void Dispose() => Stop();

        /// <summary>Every command taken so far, oldest first (a copy).</summary>
        public IReadOnlyList<DisplayCommand> Commands { get { lock (_log) return _log.ToArray(); } }
        public void ClearCommands() { lock (_log) _log.Clear(); }
        /// <summary>How many times a command ("OSE", "*M_SAVE", "SO "...) was taken and answered without error.</summary>
        public int CountOf(string command) { lock (_log) return _log.Count(c => c.Command == command && c.Error == 0); }

        /// <summary>Reads a Wi-Fi networks file: one network a line as for the constructor; blank lines and # comments skipped.</summary>
        public static IReadOnlyList<string> ReadNetworksFile(string path) =>
            File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();

        async Task AcceptLoop(TcpListener tcp, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient c;
                try { c = await tcp.AcceptTcpClientAsync(ct); }
                catch (Exception) { return; }
                lock (_clients)
                {
                    if (ct.IsCancellationRequested) { c.Dispose(); return; }
                    _clients.Add(c);
                }
                _ = Serve(c, ct);
            }
        }

        // One connection may carry several requests, each framed by its length byte; each reply goes out in one write.
        async Task Serve(TcpClient c, CancellationToken ct)
        {
            try
            {
                c.NoDelay = true;
                var s = c.GetStream();
                var head = new byte[1];
                while (await s.ReadAsync(head, ct) == 1 && head[0] >= 5)
                {
                    var req = new byte[head[0]];
                    req[0] = head[0];
                    await s.ReadExactlyAsync(req, 1, req.Length - 1, ct);
                    var reply = Take(req, false);
                    await s.WriteAsync(reply, ct);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (_clients) _clients.Remove(c);
                c.Dispose();
            }
        }

        // A `GV ` datagram (to the /24 broadcast address or to this display) is answered from this display's own address.
        void Discovery(byte[] data, EndPoint from)
        {
            Socket udp;
            lock (_net) udp = _udp;
            if (udp == null || !IsStarted || data.Length < 6 || data[0] != data.Length || Encoding.ASCII.GetString(data, 3, 3) != "GV ") return;
            var reply = Take(data, true);
            try { udp.SendTo(reply, from); } catch (Exception) { }
        }

        static Socket BindUdp(IPEndPoint ep)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                s.Bind(ep);   // no ReuseAddress: in .NET it also sets SO_REUSEPORT, which would split datagrams between processes
                return s;
            }
            catch { s.Dispose(); throw; }
        }

        static async Task ReceiveLoop(Socket s, Func<bool> closed, Action<byte[], EndPoint> handle)
        {
            var buf = new byte[1024];
            while (!closed())
            {
                try
                {
                    var r = await s.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                    handle(buf.AsSpan(0, r.ReceivedBytes).ToArray(), r.RemoteEndPoint);
                }
                catch (ObjectDisposedException) { return; }
                catch (Exception) { if (closed()) return; }
            }
        }

        // One UDP listener on a.b.c.255:9107 per /24 that has started displays in this process, shared by them.
        sealed class Subnet
        {
            static readonly Dictionary<string, Subnet> All = new Dictionary<string, Subnet>();
            readonly List<EmulatedDisplay> _members = new List<EmulatedDisplay>();
            Socket _sock;
            bool _closed;

            static string Key(EmulatedDisplay d)
            {
                var b = d._ip.GetAddressBytes();
                return $"{b[0]}.{b[1]}.{b[2]}.255";
            }

            public static void Join(EmulatedDisplay d)
            {
                lock (All)
                {
                    var key = Key(d);
                    if (!All.TryGetValue(key, out var s))
                    {
                        Socket sock;
                        try { sock = BindUdp(new IPEndPoint(IPAddress.Parse(key), Port)); }
                        catch (SocketException e) { throw new InvalidOperationException($"UDP {key}:{Port} is taken (another process with displays on this /24?)", e); }
                        s = new Subnet { _sock = sock };
                        All[key] = s;
                        _ = ReceiveLoop(s._sock, () => s._closed, s.Deliver);
                    }
                    s._members.Add(d);
                }
            }

            public static void Leave(EmulatedDisplay d)
            {
                lock (All)
                {
                    var key = Key(d);
                    if (!All.TryGetValue(key, out var s)) return;
                    s._members.Remove(d);
                    if (s._members.Count > 0) return;
                    s._closed = true;
                    s._sock.Dispose();
                    All.Remove(key);
                }
            }

            void Deliver(byte[] data, EndPoint from)
            {
                EmulatedDisplay[] members;
                lock (All) members = _members.ToArray();
                foreach (var m in members) m.Discovery(data, from);
            }
        }

        void Record(DisplayCommand c)
        {
            lock (_log) _log.Add(c);
            var w = Log;
            if (w == null) return;
            lock (LogLock)
            {
                w.WriteLine($"{Address} {c}");
                w.Flush();
            }
        }

        internal static string Text(byte[] b)
        {
            if (b == null) return "";
            var s = Encoding.UTF8.GetString(b);
            int z = s.IndexOf('\0');
            return z >= 0 ? s.Substring(0, z) : s;
        }

        // As text (trailing NULs shown as \0) when asked and printable, else as [hex].
        internal static string Show(byte[] b, bool text)
        {
            if (b == null || b.Length == 0) return "(empty)";
            int n = b.Length;
            while (n > 0 && b[n - 1] == 0) n--;
            if (text && b.Take(n).All(x => x >= 32 && x < 127))
                return Encoding.ASCII.GetString(b, 0, n) + string.Concat(Enumerable.Repeat("\\0", b.Length - n));
            return "[" + string.Join(" ", b.Select(x => x.ToString("x2"))) + "]";
        }
    }
}
