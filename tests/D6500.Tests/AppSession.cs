using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using D6500Display;

namespace D6500.Tests
{
    // Runs the app as the README starts it (the built 002_Android head: SplashActivity, MainActivity, the text
    // host) and drives it line by line through its standard input, as a user at the terminal would.
    // Each test class keeps to its own /24 (127.0.N.x), so classes can run side by side.
    public sealed class AppSession : IDisposable
    {
        /// <summary>
        /// A line that starts with any of these closes what the host prints for one input: "---"
        /// ends a page, the rest end a dialog, a closed or finished app, or a crash. Until returns
        /// everything up to and including that line.
        /// </summary>
        static readonly string[] Ends = { "---", "ALERT ", "PROMPT ", "ACTIONS ", "ERROR ", "APP CLOSED", "APP FINISHED", "CRASH " };
        readonly Process app;
        readonly StringBuilder output = new StringBuilder();
        /// <summary>
        /// Offset into output up to which text has already been returned; Until only looks past it,
        /// so each screen is handed out once.
        /// </summary>
        int from;
        bool closed;

        public string AppData { get; }
        public string Screen { get; private set; }
        public string Output { get { lock (output) return output.ToString(); } }

        public AppSession(string wifiIp, string appData = null)
        {
            AppData = appData ?? Directory.CreateTempSubdirectory("d6500-").FullName;
            var psi = new ProcessStartInfo("dotnet", HeadDll())
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.Environment["STANDIN_APPDATA"] = AppData;
            psi.Environment["STANDIN_WIFI_IP"] = wifiIp;
            app = Process.Start(psi);
            // Standard error is redirected, so it has to be read or a full pipe could stall the
            // app; its lines are dropped.
            app.ErrorDataReceived += (_, _) => { };
            app.BeginErrorReadLine();
            app.OutputDataReceived += (_, e) =>
            {
                lock (output)
                {
                    // Null data means standard output has ended; closed lets Until fail at once
                    // instead of waiting out its deadline.
                    if (e.Data == null) closed = true;
                    else output.Append(e.Data).Append('\n');
                    // Wakes Until, which waits on the same lock.
                    Monitor.PulseAll(output);
                }
            };
            app.BeginOutputReadLine();
            // The start screen is taken before the constructor returns, so Screen holds it and the
            // first Do gets only what its own line caused.
            Screen = Until();
        }

        // sends one input line; returns what the host printed for it: the next screen, or the dialog it now waits on
        public string Do(string line)
        {
            app.StandardInput.WriteLine(line);
            app.StandardInput.Flush();
            string shown = Until();
            string echo = "> " + line + "\n";
            // The host echoes each input as "> line"; it is cut only when it leads, so the caller
            // gets the screen itself.
            return Screen = shown.StartsWith(echo) ? shown.Substring(echo.Length) : shown;
        }

        // the host's end of input: the program ends
        public bool Exited(int seconds = 30)
        {
            app.StandardInput.Close();
            return app.WaitForExit(seconds * 1000);
        }

        string Until()
        {
            // A generous limit, since a step such as a full TCP scan can take long.
            var deadline = DateTime.Now.AddSeconds(150);
            lock (output)
            {
                while (true)
                {
                    string text = output.ToString(from, output.Length - from);
                    int cut = 0;
                    // The last piece is either empty or a line still being written, so it is left
                    // for the next pass.
                    foreach (string line in text.Split('\n').SkipLast(1))   // whole lines only
                    {
                        // The +1 counts the '\n' that Split removed; for "a\n---\n" cut is 2 after
                        // "a" and 6 after "---".
                        cut += line.Length + 1;
                        if (Array.Exists(Ends, end => line.StartsWith(end)))
                        {
                            // Text after the end line stays in output for the next call.
                            from += cut;
                            return text.Substring(0, cut);
                        }
                    }
                    if (closed || DateTime.Now > deadline)
                        throw new TimeoutException("the app printed no screen:\n" + text);
                    // The timed wait makes the deadline and closed checks run even when no line
                    // arrives.
                    Monitor.Wait(output, 500);
                }
            }
        }

        public void Dispose()
        {
            // Closing input lets the app end by itself; the process tree is killed only if it has
            // not exited within 10 s.
            if (!Exited(10)) app.Kill(true);
            app.Dispose();
        }

        static string HeadDll()
        {
            // tests/D6500.Tests/bin/<Configuration>/net10.0/ -> 002_Android/bin/<Configuration>/net10.0/D6500.Android.dll
            var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // The base directory is bin/<Configuration>/net10.0, so its parent names the
            // configuration, and the head is looked up under the same one.
            string configuration = dir.Parent.Name;
            var root = dir;
            while (!File.Exists(Path.Combine(root.FullName, "D6500.sln"))) root = root.Parent;
            return Path.Combine(root.FullName, "002_Android", "bin", configuration, "net10.0", "D6500.Android.dll");
        }
    }

    // Emulated displays started in-process on the test's own addresses, silent in the test output
    public sealed class Displays : IDisposable
    {
        private readonly List<EmulatedDisplay> all = new();

        public EmulatedDisplay Start(string ip, int pin = 0, string name = "D6500", IEnumerable<string> wifi = null)
        {
            var disp = new EmulatedDisplay(ip, pin, name, wifi) { Log = null };
            disp.Start();
            all.Add(disp);
            return disp;
        }

        public void Dispose() => all.ForEach(d => d.Dispose());
    }
}
