// Stand-in for the phone's screen and touch (part of the Xamarin.Forms.Platform.Android stand-in):
// reads commands from stdin, one a line, and after each, once the app is idle, prints the screen to stdout.
// Commands: show | tap T | enter T text | toggle T | pick T item-or-index | slide T number | select T row-or-text
//           | go route | back | wait seconds | quit   ('#' starts a comment; end of input = quit)
// A target T is #n from the last screen, an x:Name, a handler name, or the visible text of an element.
// Dialogs print ALERT/PROMPT/ACTIONS lines; the next input line answers them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Shapes;

namespace Xamarin.Forms.Platform.Android
{
    internal sealed class TextHost : IDialogHost
    {
        const int SettleMilliseconds = 200;
        static readonly TimeSpan MaxBusy = TimeSpan.FromSeconds(120);
        static readonly object printLock = new object();
        static TextWriter screen;

        /// <summary>Set while a cancelable AndHUD shows: an empty input line cancels it.</summary>
        internal static volatile Action HudCancel;

        readonly global::Android.App.Activity activity;
        readonly Application app;
        readonly MainLoop loop;
        readonly Queue<string> input = new Queue<string>();
        readonly Queue<Dialog> dialogs = new Queue<Dialog>();
        bool inputEnded, quitting, echo;
        List<Item> lastScreen = new List<Item>();

        internal TextHost(global::Android.App.Activity activity, Application app)
        {
            this.activity = activity;
            this.app = app;
            loop = MainLoop.Install();
        }

        /// <summary>stdout is the screen; the app's own console output goes to stderr, as to a phone's log.</summary>
        internal static void SetUpConsole()
        {
            if (screen != null) return;
            screen = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(Console.Error);
            StandIn.Print = Print;
        }

        internal static void Print(string line)
        {
            if (screen == null) SetUpConsole();
            lock (printLock) screen.WriteLine(line);
        }

        bool Done => quitting || activity.IsFinishing;

        // ------------------------------------------------------------------ the loop

        internal void Run()
        {
            StandIn.Dialogs = this;
            echo = Console.IsInputRedirected;
            new Thread(ReadInput) { IsBackground = true, Name = "stdin" }.Start();

            Guard(app.SendStart);
            Settle();
            if (!Done) PrintScreen();
            while (!Done)
            {
                string line = NextCommand();
                if (line == null) break;
                if (echo) Print("> " + line);
                var result = Execute(line);
                if (result == Result.Quit) break;
                if (result == Result.Error || Done) continue;
                Settle();
                if (!Done) PrintScreen();
            }
            if (activity.IsFinishing) Print("APP FINISHED");
            quitting = true;
        }

        void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                lock (input) input.Enqueue(line);
                loop.Wake();
            }
            lock (input) inputEnded = true;
            loop.Wake();
        }

        bool TryTakeLine(out string line)
        {
            lock (input)
            {
                line = input.Count > 0 ? input.Dequeue() : null;
                return line != null;
            }
        }

        bool InputEnded { get { lock (input) return inputEnded && input.Count == 0; } }

        void Pump()
        {
            try { loop.RunPending(); }
            catch (Exception ex) { Crash(ex); }
        }

        static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Crash(ex); }
        }

        /// <summary>An exception the app does not catch ends it, as on a phone.</summary>
        internal static void Crash(Exception ex)
        {
            while ((ex is TargetInvocationException || ex is AggregateException) && ex.InnerException != null) ex = ex.InnerException;
            Print($"CRASH {ex.GetType().FullName}: {ex.Message}");
            Console.Error.WriteLine(ex);
            Environment.Exit(1);
        }

        /// <summary>The next command line, pumping the main thread meanwhile; a dialog that pops up is answered first.</summary>
        string NextCommand()
        {
            while (!Done)
            {
                if (TakeDialog(out var d))
                {
                    Answer(d);
                    Settle();
                    if (!Done) PrintScreen();
                    continue;
                }
                if (TryTakeLine(out var line))
                {
                    line = line.Trim();
                    if (line.Length == 0 && HudCancel is Action cancel)
                    {
                        if (echo) Print(">");
                        Guard(cancel);
                        global::AndroidHUD.AndHUD.Shared.Dismiss();
                        Settle();
                        if (!Done) PrintScreen();
                        continue;
                    }
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    return line;
                }
                if (InputEnded) return null;
                Pump();
                loop.WaitForWork(20);
            }
            return null;
        }

        /// <summary>Waits until the app is idle: no async handler running on the main thread for a moment, no dialog waiting.</summary>
        void Settle()
        {
            var clock = Stopwatch.StartNew();
            long quietSince = 0;
            while (!Done)
            {
                Pump();
                if (TakeDialog(out var d))
                {
                    Answer(d);
                    quietSince = clock.ElapsedMilliseconds;
                    continue;
                }
                if (loop.PendingOperations > 0) quietSince = clock.ElapsedMilliseconds;
                else if (clock.ElapsedMilliseconds - quietSince >= SettleMilliseconds) return;
                if (HudCancel != null) CancelHudOnEmptyLine();
                if (clock.Elapsed > MaxBusy)
                {
                    Print($"BUSY still working after {MaxBusy.TotalSeconds:0} s");
                    return;
                }
                loop.WaitForWork(10);
            }
        }

        void CancelHudOnEmptyLine()
        {
            lock (input)
            {
                if (input.Count == 0 || input.Peek().Trim().Length != 0) return;
                input.Dequeue();
            }
            var cancel = HudCancel;
            if (cancel == null) return;
            if (echo) Print(">");
            Guard(cancel);
            global::AndroidHUD.AndHUD.Shared.Dismiss();
        }

        void PumpFor(TimeSpan time)
        {
            var clock = Stopwatch.StartNew();
            while (!Done && clock.Elapsed < time)
            {
                Pump();
                if (TakeDialog(out var d)) { Answer(d); continue; }
                if (HudCancel != null) CancelHudOnEmptyLine();
                loop.WaitForWork(20);
            }
        }

        // ------------------------------------------------------------------ dialogs

        sealed class Dialog
        {
            internal string Text;
            internal Action<string> Answer;   // null = input ended
        }

        bool TakeDialog(out Dialog d)
        {
            lock (dialogs)
            {
                d = dialogs.Count > 0 ? dialogs.Dequeue() : null;
                return d != null;
            }
        }

        void Ask(string text, Action<string> answer)
        {
            lock (dialogs) dialogs.Enqueue(new Dialog { Text = text, Answer = answer });
            loop.Wake();
        }

        /// <summary>Prints the dialog and answers it with the next input line (comments skipped).</summary>
        void Answer(Dialog d)
        {
            Print(d.Text);
            string line = null;
            while (!Done)
            {
                if (TryTakeLine(out line))
                {
                    if (line.TrimStart().StartsWith("#")) { line = null; continue; }
                    break;
                }
                if (InputEnded) { quitting = true; break; }
                Pump();
                loop.WaitForWork(20);
            }
            if (line != null && echo) Print("> " + line);
            Guard(() => d.Answer(line?.Trim()));
        }

        public Task<bool> Alert(string title, string message, string accept, string cancel)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            string buttons = accept == null ? cancel : accept + "/" + cancel;
            // The answer is a typed line, not a tap: the accept text or "yes" (any case) gives
            // true, and any other line or the end of input gives false, whereas a Xamarin.Forms
            // alert on Android gives true only when its accept button is tapped.
            Ask($"ALERT {title}: {message} [{buttons}]", a =>
                tcs.TrySetResult(accept != null && a != null && (Same(a, accept) || Same(a, "yes"))));
            return tcs.Task;
        }

        public Task<string> Prompt(string title, string message, string accept, string cancel, string placeholder, int maxLength, Keyboard keyboard, string initialValue)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Ask($"PROMPT {title}: {message} ({placeholder})", a =>
            {
                // An empty line, or the end of input, gives null just as cancel would, unlike
                // Xamarin.Forms on Android, where accepting an empty field gives an empty string.
                if (string.IsNullOrEmpty(a)) { tcs.TrySetResult(null); return; }
                tcs.TrySetResult(maxLength >= 0 && a.Length > maxLength ? a.Substring(0, maxLength) : a);
            });
            return tcs.Task;
        }

        public Task<string> ActionSheet(string title, string cancel, string destruction, string[] buttons)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var choices = buttons.Where(b => b != null).ToList();
            if (destruction != null) choices.Add(destruction);
            string list = string.Join(" ", choices.Select((c, i) => $"{i + 1}) {c}"));
            Ask($"ACTIONS {title}: {list} ({cancel})", a =>
            {
                if (a != null && int.TryParse(a, out int n) && n >= 1 && n <= choices.Count) tcs.TrySetResult(choices[n - 1]);
                else tcs.TrySetResult(choices.FirstOrDefault(c => Same(c, a)) ?? cancel);
            });
            return tcs.Task;
        }

        static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        // ------------------------------------------------------------------ the screen

        sealed class Item
        {
            internal int Number;                // 0: not interactive
            internal int Depth;
            internal string Kind, Name, Detail;
            internal List<string> Texts = new List<string>();
            internal List<string> Handlers = new List<string>();
            internal Element Element;
            internal Action Tap;                // null: the nearest TapGestureRecognizer up the tree
            internal ListView List;             // for a row
            internal object Row;

            internal string Line =>
                new string(' ', Depth * 2) + (Number > 0 ? $"[#{Number}] " : "") + Kind + (Name != null ? " " + Name : "")
                + (string.IsNullOrEmpty(Detail) ? "" : " " + Detail) + (Handlers.Count > 0 ? " (" + string.Join(", ", Handlers) + ")" : "");
        }

        static string Q(string s) => "\"" + (s ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";

        static IEnumerable<string> HandlerNames(Delegate d) =>
            d?.GetInvocationList().Select(x => x.Method.Name).Where(n => !n.StartsWith("<")) ?? Enumerable.Empty<string>();

        static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        string Header(out Page page)
        {
            page = app.MainPage;
            if (page is Shell shell)
            {
                page = shell.CurrentPage;
                string title = page?.Title ?? (shell.PushedCount == 0 ? shell.CurrentContent?.Title : null);
                return $"=== {page?.GetType().Name} {Q(title)} {shell.CurrentRoute} ===";
            }
            return page == null ? "=== (no page) ===" : $"=== {page.GetType().Name} {Q(page.Title)} ===";
        }

        List<Item> Collect(out string header)
        {
            var items = new List<Item>();
            header = Header(out var page);
            var shell = app.MainPage as Shell;
            if (shell != null && page != null && (bool)Shell.GetEffective(Shell.NavBarIsVisibleProperty, page) && shell.PushedCount > 0)
                items.Add(new Item { Number = 1, Kind = "NavBar", Detail = "< Back", Texts = { "Back" }, Tap = () => shell.GoToAsync("..") });
            if (page != null)
                foreach (var c in page.LogicalChildren) Walk(c, 0, items);
            if (shell != null && page != null)
            {
                var section = shell.CurrentItem;
                if ((bool)Shell.GetEffective(Shell.TabBarIsVisibleProperty, page) && section != null && section.Items.Count > 1)
                {
                    items.Add(new Item { Kind = "TabBar" });
                    foreach (var content in section.Items)
                    {
                        var c = content;
                        items.Add(new Item { Number = 1, Depth = 1, Kind = "Tab", Element = c, Detail = Q(c.Title) + (c == shell.CurrentContent ? " selected" : ""),
                                             Texts = { c.Title }, Name = c.Route, Tap = () => shell.SwitchTo(c) });
                    }
                }
                if (shell.FlyoutIsPresented)
                {
                    items.Add(new Item { Kind = "Flyout" });
                    if (shell.FlyoutHeader is Element head) Walk(head, 1, items);
                    foreach (var si in shell.Items)
                    {
                        if (si is MenuShellItem m)
                        {
                            var mi = m.MenuItem;
                            items.Add(new Item { Number = 1, Depth = 1, Kind = "MenuItem", Element = mi, Detail = Q(mi.Text), Texts = { mi.Text },
                                                 Handlers = HandlerNames(mi.ClickedHandlers).ToList(),
                                                 Tap = () => { shell.FlyoutIsPresented = false; mi.SendClicked(); } });
                            continue;
                        }
                        foreach (var content in si.Items)
                        {
                            var c = content;
                            items.Add(new Item { Number = 1, Depth = 1, Kind = "FlyoutItem", Element = c, Name = c.Route,
                                                 Detail = Q(c.Title) + (c == shell.CurrentContent ? " selected" : ""), Texts = { c.Title },
                                                 Tap = () => { shell.FlyoutIsPresented = false; shell.GoToAsync("//" + c.Route); } });
                        }
                    }
                }
            }
            int n = 0;
            foreach (var it in items) if (it.Number > 0) it.Number = ++n;
            return items;
        }

        void Walk(Element e, int depth, List<Item> items)
        {
            if (e is VisualElement ve && !ve.IsVisible) return;
            var it = Describe(e, depth);
            items.Add(it);
            if (e is ListView lv)
            {
                if (lv.Header is Element h) Walk(h, depth + 1, items);
                var rows = lv.Rows;
                for (int i = 0; i < rows.Count; i++)
                {
                    var (item, cell) = rows[i];
                    var texts = new List<string>();
                    CollectTexts(cell, texts);
                    var shown = texts.Where(t => t.Length > 0).ToList();
                    // Tapping a row only sets the list's SelectedItem, so no ItemTapped event is
                    // raised, unlike a touch on a Xamarin.Forms ListView row, which raises
                    // ItemTapped as well.
                    items.Add(new Item { Number = 1, Depth = depth + 1, Kind = "Row", Detail = (i + 1) + " " + string.Join(" ", texts.Select(Q)),
                                         Texts = shown.Prepend(string.Join(" ", shown)).ToList(), Element = cell, List = lv, Row = item,
                                         Tap = () => lv.SelectedItem = item });
                }
                return;
            }
            foreach (var c in e.LogicalChildren.ToList()) Walk(c, depth + 1, items);
        }

        static void CollectTexts(Element e, List<string> texts)
        {
            if (e is VisualElement ve && !ve.IsVisible) return;
            if (e is Label l) texts.Add(l.Text ?? "");
            foreach (var c in e.LogicalChildren) CollectTexts(c, texts);
        }

        Item Describe(Element e, int depth)
        {
            var it = new Item { Depth = depth, Kind = e.GetType().Name, Name = e.XName, Element = e };
            bool interactive = false;
            switch (e)
            {
                case Label l:
                    it.Detail = Q(l.Text);
                    it.Texts.Add(l.Text);
                    break;
                case Button b:
                    it.Detail = Q(b.Text);
                    it.Texts.Add(b.Text);
                    it.Handlers.AddRange(HandlerNames(b.ClickedHandlers));
                    it.Tap = b.SendClicked;
                    interactive = true;
                    break;
                case Switch s:
                    it.Detail = s.IsToggled ? "on" : "off";
                    it.Handlers.AddRange(HandlerNames(s.ToggledHandlers));
                    it.Tap = () => s.IsToggled = !s.IsToggled;
                    interactive = true;
                    break;
                case CheckBox cb:
                    it.Detail = cb.IsChecked ? "checked" : "unchecked";
                    it.Handlers.AddRange(HandlerNames(cb.CheckedChangedHandlers));
                    it.Tap = () => cb.IsChecked = !cb.IsChecked;
                    interactive = true;
                    break;
                case Entry en:
                    it.Detail = Q(en.Text) + (string.IsNullOrEmpty(en.Text) && !string.IsNullOrEmpty(en.Placeholder) ? " placeholder " + Q(en.Placeholder) : "");
                    it.Texts.Add(en.Text);
                    it.Handlers.AddRange(HandlerNames(en.TextChangedHandlers).Concat(HandlerNames(en.CompletedHandlers)));
                    interactive = true;
                    break;
                case Slider sl:
                    it.Detail = $"{Num(sl.Value)} ({Num(sl.Minimum)}..{Num(sl.Maximum)})";
                    it.Handlers.AddRange(HandlerNames(sl.ValueChangedHandlers));
                    interactive = true;
                    break;
                case Picker p:
                    it.Detail = Q(p.SelectedItem as string) + " [" + string.Join("|", p.Items) + "]";
                    it.Texts.Add(p.SelectedItem as string);
                    it.Handlers.AddRange(HandlerNames(p.SelectedIndexChangedHandlers));
                    interactive = true;
                    break;
                case ProgressBar pb:
                    it.Detail = Num(pb.Progress);
                    break;
                case Image img:
                    it.Detail = img.Source?.ToString();
                    it.Texts.Add(img.Source?.ToString());
                    break;
                case Shape shape:
                    it.Detail = shape.Fill != null ? "filled" : "outline";
                    break;
                case ListView lv:
                    it.Detail = lv.Rows.Count + " rows";
                    it.Handlers.AddRange(HandlerNames(lv.ItemSelectedHandlers));
                    interactive = true;
                    break;
            }
            if (e is View v)
            {
                var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
                if (taps.Count > 0)
                {
                    interactive = true;
                    foreach (var t in taps) it.Handlers.AddRange(HandlerNames(t.TappedHandlers));
                }
            }
            if (e is VisualElement ve && !ve.IsEnabled) it.Detail = (it.Detail + " disabled").Trim();
            if (interactive) it.Number = 1;
            return it;
        }

        void PrintScreen()
        {
            var items = Collect(out var header);
            lastScreen = items;
            var sb = new StringBuilder();
            sb.AppendLine(header);
            foreach (var it in items) sb.AppendLine(it.Line);
            sb.Append("---");
            Print(sb.ToString());
        }

        // ------------------------------------------------------------------ commands

        enum Result { Ok, Error, Quit }

        Result Error(string message)
        {
            Print("ERROR " + message);
            return Result.Error;
        }

        Result Execute(string line)
        {
            int sp = line.IndexOf(' ');
            string cmd = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant();
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "show":
                    return Result.Ok;
                case "quit":
                case "exit":
                    return Result.Quit;
                case "wait":
                    if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds < 0)
                        return Error("wait needs a number of seconds");
                    PumpFor(TimeSpan.FromSeconds(seconds));
                    return Result.Ok;
                case "back":
                    Guard(activity.OnBackPressed);
                    return Result.Ok;
                case "go":
                    return Go(rest);
                case "tap":
                    return Tap(rest);
                case "toggle":
                    return Toggle(rest);
                case "enter":
                    return WithTarget(rest, "Entry", i => i.Element is Entry, (i, arg) =>
                    {
                        var en = (Entry)i.Element;
                        if (!Enabled(en)) return Error($"{i.Kind} is disabled");
                        // The whole text is set in one step, so there is at most one TextChanged
                        // and never a Completed, unlike typing on a phone, where each keystroke
                        // raises TextChanged and the return key raises Completed.
                        Guard(() => en.Text = arg);
                        return Result.Ok;
                    });
                case "pick":
                    return WithTarget(rest, "Picker", i => i.Element is Picker, (i, arg) =>
                    {
                        var p = (Picker)i.Element;
                        if (!Enabled(p)) return Error("Picker is disabled");
                        int index = p.Items.ToList().FindIndex(x => Same(x, arg));
                        if (index < 0 && !(int.TryParse(arg, out index) && index >= 0 && index < p.Items.Count))
                            return Error($"no item {Q(arg)} in [{string.Join("|", p.Items)}]");
                        Guard(() => p.SelectedIndex = index);
                        return Result.Ok;
                    });
                case "slide":
                    return WithTarget(rest, "Slider", i => i.Element is Slider, (i, arg) =>
                    {
                        var s = (Slider)i.Element;
                        if (!Enabled(s)) return Error("Slider is disabled");
                        if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return Error($"{Q(arg)} is not a number");
                        Guard(() => s.Value = v);
                        return Result.Ok;
                    });
                case "select":
                    return Select(rest);
                default:
                    return Error($"unknown command {Q(cmd)} (show, tap, enter, toggle, pick, slide, select, go, back, wait, quit)");
            }
        }

        Result Go(string route)
        {
            if (!(app.MainPage is Shell shell)) return Error("go: the main page is not a Shell");
            if (route.Length == 0) return Error("go needs a route");
            Task t = null;
            Guard(() => t = shell.GoToAsync(route));
            if (t.IsFaulted) return Error($"go {route}: {t.Exception.InnerException.GetType().Name}: {t.Exception.InnerException.Message}");
            return Result.Ok;
        }

        static bool Enabled(Element e)
        {
            for (; e != null; e = e.Parent)
                if (e is VisualElement ve && !ve.IsEnabled) return false;
            return true;
        }

        Result Tap(string target)
        {
            var it = Resolve(target, out string error);
            if (it == null) return Error(error);
            if (it.Element != null && !Enabled(it.Element)) return Error($"{Describe(it)} is disabled");
            if (it.Tap != null)
            {
                Guard(it.Tap);
                return Result.Ok;
            }
            for (var e = it.Element; e != null; e = e.Parent)
            {
                if (e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList() is var taps && taps.Count > 0)
                {
                    Guard(() => { foreach (var t in taps) t.SendTapped(v); });
                    return Result.Ok;
                }
            }
            return Error($"nothing to tap at {Describe(it)}");
        }

        Result Toggle(string target)
        {
            var it = Resolve(target, out string error);
            if (it == null) return Error(error);
            if (!(it.Element is Switch) && !(it.Element is CheckBox)) return Error($"{Describe(it)} is not a Switch or CheckBox");
            if (!Enabled(it.Element)) return Error($"{Describe(it)} is disabled");
            Guard(it.Tap);
            return Result.Ok;
        }

        Result Select(string rest)
        {
            var it = Resolve(rest, out _);
            if (it?.Row != null) return SelectRow(it);
            return WithTarget(rest, "ListView", i => i.Element is ListView, (i, arg) =>
            {
                var lv = (ListView)i.Element;
                var rows = lv.Rows;
                int index = -1;
                if (int.TryParse(arg, out int n)) index = n - 1;
                else
                {
                    for (int r = 0; r < rows.Count && index < 0; r++)
                    {
                        var texts = new List<string>();
                        CollectTexts(rows[r].Cell, texts);
                        texts.RemoveAll(t => t.Length == 0);
                        if (Same(string.Join(" ", texts), arg) || texts.Any(t => Same(t, arg))) index = r;
                    }
                }
                if (index < 0 || index >= rows.Count) return Error($"no row {Q(arg)} in the list ({rows.Count} rows)");
                return SelectRow(new Item { Kind = "Row", List = lv, Row = rows[index].Item, Element = rows[index].Cell });
            });
        }

        Result SelectRow(Item row)
        {
            if (!Enabled(row.List)) return Error("the list is disabled");
            Guard(() => row.List.SelectedItem = row.Row);
            return Result.Ok;
        }

        static string Describe(Item it) => it.Number > 0 ? $"#{it.Number} {it.Kind}" : it.Kind + (it.Name != null ? " " + it.Name : "");

        /// <summary>"T argument": the shortest leading words (or a quoted "T") that name an element of the wanted kind.</summary>
        Result WithTarget(string rest, string kind, Func<Item, bool> accept, Func<Item, string, Result> act)
        {
            if (rest.StartsWith("\""))
            {
                int close = rest.IndexOf('"', 1);
                if (close > 0)
                {
                    var quoted = Resolve(rest.Substring(1, close - 1), out string err);
                    if (quoted == null) return Error(err);
                    if (!accept(quoted)) return Error($"{Describe(quoted)} is not a {kind}");
                    return act(quoted, rest.Substring(close + 1).Trim());
                }
            }
            for (int end = 0; end < rest.Length;)
            {
                end = rest.IndexOf(' ', end + 1);
                if (end < 0) end = rest.Length;
                var it = Resolve(rest.Substring(0, end), out _);
                if (it != null && accept(it)) return act(it, rest.Substring(end).Trim());
            }
            return Error($"no {kind} found in {Q(rest)}");
        }

        /// <summary>#n from the last screen, else an x:Name, a handler name, or a visible text on the current screen.</summary>
        Item Resolve(string target, out string error)
        {
            error = null;
            target = target.Trim();
            if (target.Length > 1 && target[0] == '"' && target[target.Length - 1] == '"') target = target.Substring(1, target.Length - 2);
            if (target.Length == 0) { error = "no target given"; return null; }
            if (target[0] == '#' && int.TryParse(target.Substring(1), out int num))
            {
                var numbered = lastScreen.FirstOrDefault(i => i.Number == num);
                if (numbered == null) error = $"no #{num} on the last screen";
                return numbered;
            }
            var items = Collect(out _);
            Item Pick(Func<Item, bool> f) => items.Where(f).OrderByDescending(i => i.Number > 0).FirstOrDefault();
            var found = Pick(i => i.Name == target)
                        ?? Pick(i => i.Handlers.Contains(target))
                        ?? Pick(i => i.Texts.Any(t => t != null && string.Equals(t, target, StringComparison.Ordinal)))
                        ?? Pick(i => i.Texts.Any(t => t != null && string.Equals(t.Trim(), target, StringComparison.OrdinalIgnoreCase)));
            if (found == null) error = $"no element {Q(target)} on the screen";
            return found;
        }
    }
}
