// Stand-in for the D6500 display hardware (the LED clock/timer display the app drives on port 9107).
// This file: the state the display keeps and the commands that read and change it, written from the app's
// Valmezo/Models/Display.cs (CmdWrap/CmdUnwrap framing, the Get*/Set*/Cmd* methods) and the timer rules of Controllers/HAL.cs.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace D6500Display
{
    public sealed partial class EmulatedDisplay
    {
        public const string Model = "D6500";

        // TimerRunFlags bits; TimerOptions byte 7 (on zero) bits; TMRSTAT: mode bits 0-2, view bits 5-6.
        const int Run = 1, CountUp = 2, DirReversed = 4, Flash0 = 16;
        const int ZeroFlash = 0x04, ZeroReset = 0x08, ZeroStart = 0x10, ZeroStartNext = 0x20, ZeroCountUp = 0x40;
        const int TaktCount = 3;
        static readonly byte[] DefaultOptions = { 0x00, 0x00, 0, 0, 0, 0, 0x02, 0x05, 0x21, 10, 0x19, 4, 0, 5, 0, 0 };
        static readonly byte[] OK = { (byte)'1' };

        sealed class Tmr
        {
            public TimeSpan Time, Reload;
            public int Flags;
            public bool Running => (Flags & Run) != 0;
            public bool Up => (Flags & (CountUp | DirReversed)) != 0;
        }

        sealed class CmdError : Exception
        {
            public readonly int Code;
            public CmdError(int code) => Code = code;
        }

        readonly object _gate = new object();
        readonly int _factoryPin;
        readonly string _factoryName;
        readonly Tmr[] _t = { new Tmr(), new Tmr() };
        readonly TimeSpan[] _chime = new TimeSpan[6];
        byte[] _options;
        string[] _networks;
        int _firmware = 302, _pin, _newPin, _timeIdx, _optIdx, _units, _chimes, _secm;
        byte _status, _bright, _scd, _raster;
        long _last = Stopwatch.GetTimestamp(), _clockAnchor = Stopwatch.GetTimestamp(), _scanUntil;
        TimeSpan _clockBase = DateTime.Now - new DateTime(1970, 1, 1);
        string _name, _ssid, _pwd, _bssid, _nett, _ipAddress, _mask, _gateway, _connSsid, _connBssid;
        bool _dhcp;

        T Read<T>(Func<T> f) { lock (_gate) { Advance(); return f(); } }
        void Write(Action f) { lock (_gate) { Advance(); f(); } }

        // ---- state, for assertions (and a few setters for test set-up) ----
        public int Firmware { get => Read(() => _firmware); set => Write(() => _firmware = value); }
        /// <summary>The pin the display checks now. Setting it also sets the module's configured pin (PendingPin).</summary>
        public int Pin { get => Read(() => _pin); set => Write(() => _pin = _newPin = value); }
        /// <summary>The pin the Wi-Fi module holds (what ?M_PIN_ answers): *M_PIN_ sets it, the next *W_CON_ / *M_RST_ puts it in force,
        /// as Display.ConfigureWiFi expects (it sends *W_CON_ with the pin it had before *M_PIN_).</summary>
        public int PendingPin => Read(() => _newPin);
        public string DeviceName { get => Read(() => _name); set => Write(() => _name = value); }
        public string Ssid { get => Read(() => _ssid); set => Write(() => _ssid = value); }
        public string Password => Read(() => _pwd);
        public string Bssid => Read(() => _bssid);
        public int SecurityMode => Read(() => _secm);
        public string NetworkType => Read(() => _nett);
        public bool Dhcp => Read(() => _dhcp);
        public string IpAddress => Read(() => _ipAddress);
        public string NetMask => Read(() => _mask);
        public string Gateway => Read(() => _gateway);
        public string Mac { get; }
        public string ModuleVersion => "23.1.9";
        /// <summary>The network the module joined at the last *W_CON_ / *M_RST_ ("" when the configured SSID is not seen).</summary>
        public string ConnectedSsid => Read(() => _connSsid);
        public string ConnectedBssid => Read(() => _connBssid);
        /// <summary>What the scan sees, normalized to "ssid,bssid,signal,networktype,channel,encryption".</summary>
        public string[] WifiNetworks { get => Read(() => _networks.ToArray()); set => Write(() => _networks = value.Select(NormalizeNetwork).ToArray()); }
        /// <summary>How long a *W_SCAN keeps ?I_SCAN answering -1 (scanning).</summary>
        public TimeSpan ScanDuration { get; set; } = TimeSpan.FromSeconds(1);

        public byte[] Options => Read(() => _options.ToArray());
        public byte TimerStatus { get => Read(() => _status); set => Write(() => _status = value); }
        public int TimeIdx => Read(() => _timeIdx);
        public int OptionsIdx => Read(() => _optIdx);
        public TimeSpan T1Time => Read(() => _t[0].Time);
        public TimeSpan T2Time => Read(() => _t[1].Time);
        public byte T1Flags => Read(() => (byte)_t[0].Flags);
        public byte T2Flags => Read(() => (byte)_t[1].Flags);
        public TimeSpan T1Reload => Read(() => _t[0].Reload);
        public TimeSpan T2Reload => Read(() => _t[1].Reload);
        public TimeSpan[] ChimeTimes => Read(() => _chime.ToArray());
        /// <summary>Chime and reload times in the 30-byte GMF/SMF layout.</summary>
        public byte[] ChimeAndReloadBytes => Read(ChimeBytes);
        public int UnitCount => Read(() => _units);
        /// <summary>The running clock: local wall time as seconds since 1970 (what GRT answers).</summary>
        public long ClockSeconds => Read(() => (long)Clock.TotalSeconds);
        public byte Brightness => Read(() => _bright);
        public byte MinusColonDecimal => Read(() => _scd);
        public byte Raster => Read(() => _raster);
        /// <summary>Chimes sounded: OCM plus timers reaching zero with an on-zero chime option.</summary>
        public int Chimes => Read(() => _chimes);

        TimeSpan Clock => _clockBase + Stopwatch.GetElapsedTime(_clockAnchor);
        bool Scanning => Stopwatch.GetTimestamp() < _scanUntil;

        // ORF: the display's own settings back to defaults (the Wi-Fi module's settings are kept).
        void ResetDisplay()
        {
            _options = DefaultOptions.ToArray();
            _status = 0;
            _t[0].Reload = TimeSpan.FromMinutes(5);
            _t[1].Reload = TimeSpan.FromMinutes(1);
            foreach (var t in _t) { t.Time = t.Reload; t.Flags = 0; }
            Array.Clear(_chime);
            _units = 0;
            _bright = 100;
            _scd = _raster = 0;
            _timeIdx = Bump(_timeIdx);
            _optIdx = Bump(_optIdx);
        }

        // *M_FACT: the Wi-Fi module back to how this stand-in was made (address, pin and name given at construction).
        void ResetModule()
        {
            var b = _ip.GetAddressBytes();
            _ssid = _pwd = _bssid = _connSsid = _connBssid = "";
            _secm = 0;
            _nett = "0";
            _dhcp = true;
            _ipAddress = Address;
            _mask = "255.255.255.0";
            _gateway = $"{b[0]}.{b[1]}.{b[2]}.1";
            _name = _factoryName;
            _pin = _newPin = _factoryPin;
        }

        // Joins the configured SSID if the radio sees it.
        void Connect()
        {
            var seen = _networks.Select(n => n.Split(',')).FirstOrDefault(n => n[0] == _ssid && (_bssid == "" || n[1] == _bssid));
            _connSsid = seen != null ? _ssid : "";
            _connBssid = seen != null ? seen[1] : "";
        }

        static int Bump(int idx) => (idx + 1) % 100;   // below 100: a 1-byte GTI payload must not look like an error code

        // ---- timers: brought up to "now" before every command, every 100 ms while started, and by every state getter ----
        void Advance()
        {
            long now = Stopwatch.GetTimestamp();
            var dt = Stopwatch.GetElapsedTime(_last, now);
            _last = now;
            for (int guard = 0; guard < 1000000; guard++)
            {
                int zi = -1;
                var step = dt;
                for (int i = 0; i < 2; i++)
                    if (_t[i].Running && !_t[i].Up && (_t[i].Time < step || zi < 0 && _t[i].Time <= step)) { step = _t[i].Time; zi = i; }
                foreach (var t in _t)
                    if (t.Running) t.Time += t.Up ? step : -step;
                dt -= step;
                if (zi < 0) return;
                _t[zi].Time = TimeSpan.Zero;
                OnZero(zi);
            }
        }

        // A timer counting down reached zero: HAL.T1_Elapsed/T2_Elapsed, with the on-zero options the display holds.
        void OnZero(int i)
        {
            var t = _t[i];
            int o = _options[7];
            _timeIdx = Bump(_timeIdx);
            if ((o & 3) != 0) _chimes++;
            if (i == 1 && (_status & 7) == TaktCount && t.Reload > TimeSpan.Zero)
            {
                t.Time = t.Reload;   // takt: T2 reloads, keeps running, one more unit
                _units++;
                return;
            }
            t.Flags &= ~Run;
            if ((o & ZeroFlash) != 0) t.Flags |= Flash0;
            if ((o & ZeroReset) != 0) t.Time = t.Reload;
            if ((o & ZeroStart) != 0) t.Flags |= Run;
            if ((o & ZeroStartNext) != 0)
            {
                _t[1 - i].Flags |= Run;
                _status = (byte)((_status & ~0x60) | ((1 - i) << 5));   // the view moves to the timer that starts
            }
            if ((o & ZeroCountUp) != 0)
            {
                t.Time = TimeSpan.Zero;
                t.Flags |= DirReversed | Run;
            }
            if (t.Running && !t.Up && t.Time <= TimeSpan.Zero) t.Flags &= ~Run;   // nothing left to count down
        }

        // ---- one request: [length][pin/100][pin%100][command][arguments] -> [length][command][payload] or [5][3 command bytes][code] ----
        byte[] Take(byte[] req, bool udp)
        {
            int rem = req.Length - 3;
            int n = req[3] == '?' || req[3] == '*' ? 7 : 3;
            var two = Encoding.ASCII.GetString(req, 3, Math.Min(2, rem));
            if (two == "SB" || two == "SR" && rem <= 3) n = 2;   // 2-letter commands, the argument byte follows ("SRT" has 4)
            n = Math.Min(n, rem);
            var cmdBytes = req.AsSpan(3, n).ToArray();
            var cmd = Encoding.Latin1.GetString(cmdBytes);
            var args = req.AsSpan(3 + n).ToArray();
            lock (_gate)   // one command at a time, logged in the order taken
            {
                byte[] payload = null, reply;
                int err = 0;
                Advance();
                try
                {
                    if (cmd != "GV " && req[1] * 100 + req[2] != _pin) err = 100;
                    else payload = Execute(cmd, args);
                }
                catch (CmdError e) { err = e.Code; }
                if (err != 0)
                {
                    reply = new byte[] { 5, (byte)' ', (byte)' ', (byte)' ', (byte)err };
                    Array.Copy(req, 3, reply, 1, Math.Min(3, rem));
                }
                else
                {
                    var body = cmdBytes.Concat(payload).ToList();
                    while (body.Count < 4 || body.Count == 4 && body[3] >= 100 && body[3] <= 103) body.Add(0);   // CmdUnwrap: >= 5 bytes, no false error
                    reply = new[] { (byte)(body.Count + 1) }.Concat(body).ToArray();
                    payload = body.Skip(n).ToArray();
                }
                Record(new DisplayCommand(DateTime.Now, cmd, args, payload, err, udp));
                return reply;
            }
        }

        byte[] Execute(string cmd, byte[] a)
        {
            switch (cmd)
            {
                case "GV ": return T($"{Model}r{_firmware}");
                case "GO ": return new byte[] { 16 }.Concat(_options).ToArray();
                case "SO ": Need(a, 16); _options = a.Take(16).ToArray(); _optIdx = Bump(_optIdx); return OK;
                case "GTS": return new[] { _status };
                case "STS": Need(a, 1); _status = a[0]; return OK;
                case "GSS": return new[] { _status, (byte)_timeIdx, (byte)_optIdx };
                case "GTI": return new[] { (byte)_timeIdx };
                case "GTC":   // the time the display shows: the clock's time of day in clock mode, else the timer in view
                    return Mftm((_status & 7) == 0 ? TimeSpan.FromTicks(Clock.Ticks % TimeSpan.TicksPerDay) : _t[(_status >> 5) & 1].Time);
                case "GT1":
                case "GT2":
                    {
                        var t = _t[cmd[2] - '1'];
                        return Mftm(t.Time).Append((byte)t.Flags).ToArray();
                    }
                case "ST1":
                case "ST2":
                    {
                        Need(a, 7);
                        var t = _t[cmd[2] - '1'];
                        t.Time = ReadMftm(a, 0, belowZeroIsZero: true);   // pgDay sends a count-down day count 0 as minus the time of day
                        t.Flags = a[6];
                        _timeIdx = Bump(_timeIdx);
                        Advance();
                        return OK;
                    }
                case "STE":   // [ '1' | '2', TimerEventFlags: start 1, stop 2, reset 4 ]
                    {
                        Need(a, 2);
                        if (a[0] != '1' && a[0] != '2') throw new CmdError(103);
                        var t = _t[a[0] - '1'];
                        if ((a[1] & 4) != 0)
                        {
                            t.Time = (t.Flags & CountUp) != 0 ? TimeSpan.Zero : t.Reload;
                            t.Flags &= ~(Flash0 | DirReversed);
                            if (a[0] == '2' && (_status & 7) == TaktCount) _units = 0;
                        }
                        if ((a[1] & 1) != 0) t.Flags = (t.Flags | Run) & ~Flash0;
                        if ((a[1] & 2) != 0) t.Flags &= ~Run;
                        _timeIdx = Bump(_timeIdx);
                        Advance();
                        return OK;
                    }
                case "GRT": return T(((long)Clock.TotalSeconds).ToString(CultureInfo.InvariantCulture));
                case "SRT":
                    Need(a, 4);
                    _clockBase = TimeSpan.FromSeconds(BitConverter.ToUInt32(a, 0));
                    _clockAnchor = Stopwatch.GetTimestamp();
                    return OK;
                case "GUC": return T(_units.ToString(CultureInfo.InvariantCulture));
                case "SUC": _units = Int(Str(a, 11)); _timeIdx = Bump(_timeIdx); return OK;
                case "SUT":   // T2 time, T2 flags, unit count as text + NUL
                    {
                        Need(a, 8);
                        var time = ReadMftm(a, 0);
                        _units = Int(Str(a.Skip(7).ToArray(), 11));
                        _t[1].Time = time;
                        _t[1].Flags = a[6];
                        _timeIdx = Bump(_timeIdx);
                        Advance();
                        return OK;
                    }
                case "GMF": return ChimeBytes();
                case "SMF":
                    {
                        Need(a, 30);
                        var ch = new TimeSpan[6];
                        for (int c = 0; c < 6; c++)
                        {
                            int o = ChimeOffset(c);
                            if (a[o] > 59 || a[o + 1] > 59 || a[o + 2] > 23) throw new CmdError(103);
                            ch[c] = new TimeSpan(a[o + 2], a[o + 1], a[o]);
                        }
                        var r1 = ReadMftm(a, 9);
                        var r2 = ReadMftm(a, 24);
                        ch.CopyTo(_chime, 0);
                        _t[0].Reload = r1;
                        _t[1].Reload = r2;
                        _optIdx = Bump(_optIdx);
                        return OK;
                    }
                case "SB": Need(a, 1); if (a[0] < 1 || a[0] > 101) throw new CmdError(103); _bright = a[0]; return OK;
                case "SCD": Need(a, 1); _scd = a[0]; return OK;
                case "SR": Need(a, 1); _raster = a[0]; return OK;
                case "SP ": Need(a, 2); if (a[0] > 99 || a[1] > 99) throw new CmdError(103); _pin = _newPin = a[0] * 100 + a[1]; return OK;
                case "OCM": _chimes++; return OK;
                case "ORF": ResetDisplay(); return OK;
                case "ORB":
                case "OSE":
                case "OTA":
                    return OK;

                // ---- the Wi-Fi module ----
                case "?I_SSID": return T(_ssid);
                case "?W_SSID": return T(_connSsid);
                case "?I_BSSD": return T(_bssid);
                case "?W_BSSD": return T(_connBssid);
                case "?I_PWD_": return T(_pwd);
                case "?M_DID_": return T(_name);
                case "?M_PIN_": return T(_newPin.ToString("D4", CultureInfo.InvariantCulture));
                case "?I_DHCP": return T(_dhcp ? "1" : "0");
                case "?I_IPAD": return T(_ipAddress);
                case "?I_NETM": return T(_mask);
                case "?I_GATE": return T(_gateway);
                case "?I_SECM": return T(_secm.ToString(CultureInfo.InvariantCulture));
                case "?I_NETT": return T(_nett);
                case "?I_MAC_": return T("MAC: " + Mac);
                case "?W_MAC_": return T(Mac);
                case "?M_MODL": return T(Model);
                case "?M_FW__": return T($"{_firmware / 100}.{_firmware / 10 % 10}r{_firmware % 10}");
                case "?I_WLV_": return T(ModuleVersion);
                case "?M_FIND": return OK;
                case "?I_SCAN": return T(Scanning ? "-1" : _networks.Length.ToString(CultureInfo.InvariantCulture));
                case "?W_BSS_":
                    {
                        int i = Int(Str(a, 3));
                        if (i < 0 || i >= _networks.Length) throw new CmdError(103);
                        return T(_networks[i]);
                    }
                case "*I_SSID": _ssid = Str(a, 32); return OK;
                case "*I_BSSD": _bssid = Str(a, 32); return OK;
                case "*I_PWD_": _pwd = Str(a, 64); return OK;
                case "*M_DID_": _name = Str(a, 32); return OK;
                case "*M_PIN_":
                    {
                        var p = Str(a, 4);
                        if (p.Length == 0 || !p.All(char.IsAsciiDigit)) throw new CmdError(103);
                        _newPin = int.Parse(p, CultureInfo.InvariantCulture);   // in force from the next *W_CON_ / *M_RST_
                        return OK;
                    }
                case "*I_DHCP":
                    {
                        var v = Str(a, 2);
                        if (v != "0" && v != "1" && v != "00" && v != "01") throw new CmdError(103);
                        _dhcp = v.EndsWith("1");
                        return OK;
                    }
                case "*I_IPAD": _ipAddress = Ip(a); return OK;
                case "*I_NETM": _mask = Ip(a); return OK;
                case "*I_GATE": _gateway = Ip(a); return OK;
                case "*I_SECM": _secm = Int(Str(a, 2)); return OK;
                case "*I_NETT": _nett = Str(a, 8); return OK;
                case "*W_CON_":
                case "*M_RST_":
                    Connect();
                    _pin = _newPin;
                    return OK;
                case "*M_FACT": ResetModule(); return OK;
                case "*W_SCAN": _scanUntil = Stopwatch.GetTimestamp() + (long)(ScanDuration.TotalSeconds * Stopwatch.Frequency); return OK;
                case "*M_SAVE":
                case "*W_PING":
                    return OK;
            }
            throw new CmdError(cmd.StartsWith("?") || cmd.StartsWith("*") ? 102 : 101);
        }

        // ---- byte layouts (Display.cs Convert_*): MFTM = int32 seconds + int16 hundredths; chime = [s][m][h] ----
        static byte[] T(string s) => Encoding.UTF8.GetBytes(s);
        static void Need(byte[] a, int n) { if (a.Length < n) throw new CmdError(103); }
        static int ChimeOffset(int c) => c < 3 ? c * 3 : 15 + (c - 3) * 3;

        static byte[] Mftm(TimeSpan t) =>
            BitConverter.GetBytes((int)t.TotalSeconds).Concat(BitConverter.GetBytes((short)(t.Milliseconds / 10))).ToArray();

        static TimeSpan ReadMftm(byte[] a, int o, bool belowZeroIsZero = false)
        {
            int sec = BitConverter.ToInt32(a, o);
            short hs = BitConverter.ToInt16(a, o + 4);
            if (belowZeroIsZero && sec <= 0 && hs <= 0 && hs >= -99) return TimeSpan.Zero;
            if (sec < 0 || hs < 0 || hs > 99) throw new CmdError(103);
            return TimeSpan.FromSeconds(sec) + TimeSpan.FromMilliseconds(10 * hs);
        }

        byte[] ChimeBytes()
        {
            var b = new byte[30];
            for (int c = 0; c < 6; c++)
            {
                int o = ChimeOffset(c);
                b[o] = (byte)_chime[c].Seconds;
                b[o + 1] = (byte)_chime[c].Minutes;
                b[o + 2] = (byte)_chime[c].Hours;
            }
            Mftm(_t[0].Reload).CopyTo(b, 9);
            Mftm(_t[1].Reload).CopyTo(b, 24);
            return b;
        }

        // String arguments of the Wi-Fi module may end with NUL; longer than max characters is a syntax error.
        static string Str(byte[] a, int max)
        {
            var s = Text(a);
            if (s.Length > max) throw new CmdError(103);
            return s;
        }

        static int Int(string s) => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : throw new CmdError(103);

        static string Ip(byte[] a)
        {
            var s = Str(a, 15).Trim();
            return IPAddress.TryParse(s, out var ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && s.Count(c => c == '.') == 3
                ? s : throw new CmdError(103);
        }

        // "ssid[,bssid[,signal[,networktype[,channel[,encryption]]]]]" -> all six fields (defaults: a BSSID made from the SSID,
        // signal -50, infrastructure 0, channel 6, WPA2 3), as ?W_BSS_ answers it and WiFiScan.xaml.cs splits it.
        static string NormalizeNetwork(string spec)
        {
            var f = (spec ?? "").Split(',').Select(x => x.Trim()).ToList();
            if (f[0].Length == 0 || f[0].Length > 32 || f.Count > 6) throw new ArgumentException($"bad Wi-Fi network: '{spec}'");
            uint h = 2166136261;
            foreach (char c in f[0]) h = (h ^ c) * 16777619;
            var defaults = new[] { f[0], $"0a:00:00:{(h >> 16) & 255:x2}:{(h >> 8) & 255:x2}:{h & 255:x2}", "-50", "0", "6", "3" };
            for (int i = 1; i < 6; i++)
                if (f.Count <= i) f.Add(defaults[i]);
                else if (f[i].Length == 0) f[i] = defaults[i];
            if (!new[] { 2, 3, 5 }.All(i => int.TryParse(f[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
                throw new ArgumentException($"bad Wi-Fi network (signal, type and encryption are numbers): '{spec}'");
            return string.Join(",", f);
        }
    }
}
