// Stand-in for the D6500 display hardware: the command line that runs emulated displays until SIGINT/SIGTERM.
//   dotnet run --project stubs/D6500Display -- [options] ip[:pin[:name]] ...
//   --wifi "ssid[,bssid[,signal[,networktype[,channel[,encryption]]]]]"   a network the Wi-Fi scan sees (repeatable)
//   --wifi-file PATH      the same, one network a line (# comments)   --firmware N   firmware number GV answers (default 302)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace D6500Display
{
    public static class Program
    {
        const string Usage = "usage: D6500Display [--wifi \"ssid[,bssid[,signal[,networktype[,channel[,encryption]]]]]\"]... [--wifi-file PATH] [--firmware N] ip[:pin[:name]]...";

        public static int Main(string[] args)
        {
            var specs = new List<string>();
            var networks = new List<string>();
            int? firmware = null;
            var displays = new List<EmulatedDisplay>();
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
                    switch (args[i])
                    {
                        case "--wifi": networks.Add(Next()); break;
                        case "--wifi-file": networks.AddRange(EmulatedDisplay.ReadNetworksFile(Next())); break;
                        case "--firmware": firmware = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                        case "-h":
                        case "--help": Console.WriteLine(Usage); return 0;
                        default:
                            if (args[i].StartsWith("-")) throw new ArgumentException($"unknown option {args[i]}");
                            specs.Add(args[i]);
                            break;
                    }
                }
                if (specs.Count == 0) throw new ArgumentException("no display address given");
                foreach (var spec in specs)
                {
                    var p = spec.Split(':', 3);
                    int pin = p.Length > 1 && p[1].Length > 0 ? int.Parse(p[1], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
                    var d = new EmulatedDisplay(p[0], pin, p.Length > 2 ? p[2] : "D6500", networks);
                    if (firmware != null) d.Firmware = firmware.Value;
                    displays.Add(d);
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException || e is System.IO.IOException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            foreach (var d in displays)
            {
                try { d.Start(); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"{d.Address}:{EmulatedDisplay.Port}: {e.Message}");
                    displays.ForEach(x => x.Stop());
                    return 1;
                }
                Console.WriteLine($"D6500 display stand-in on {d.Address}:{EmulatedDisplay.Port} (tcp, udp discovery), pin {d.Pin:D4}, name \"{d.DeviceName}\", firmware {d.Firmware}, {d.WifiNetworks.Length} Wi-Fi network(s) seen");
            }
            Console.Out.Flush();

            using var done = new ManualResetEventSlim();
            using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
            using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
            done.Wait();
            displays.ForEach(d => d.Stop());
            Console.WriteLine("D6500 display stand-in stopped");
            return 0;
        }
    }
}
