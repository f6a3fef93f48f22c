/*
 * Keeps the app's lists of displays, mirrors one of them into a shared MasterDisplay that views
 * read from, and sends commands to every active display in parallel. AllDisplays and
 * ActiveDisplays are rebuilt from the database, and rows are added, updated or flagged for delete
 * in memory until SaveDisplaysToDatabase writes them back. Once Init has attached the handlers,
 * two 100 ms timers count the master's two timers forward or down locally between hardware reads.
 * A one-second poll, which runs only after StartPollTimer, turns queued and failed message counts
 * into a status colour, then pings displays, refreshes the clock or the viewed timer, and fetches
 * service status on separate counters. Each send method calls BlockRefreshTimer so the poll pauses
 * briefly, and most bump Last_OptIdx or Last_TimeIdx so the next status poll reads the changed
 * values back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Valmezo;
using Valmezo.Enumeration;
using Valmezo.IDependencyServices;
using Valmezo.Models;
using Valmezo.Helpers;
using static Valmezo.Models.Display.TimerOptions;
using static Valmezo.Models.Display.TMRSTAT;
using static Valmezo.Models.Display;
using static Valmezo.Enumeration.Enumerations;
using static Valmezo.GenFunc;
using static D6500.App;
using System.Threading.Tasks;
using Valmezo.Services;

namespace D6500
{
    public class HAL
    {
        /// <summary>
        /// GetAllDisplays reads the display table through it, SaveDisplaysToDatabase writes
        /// AllDisplays back, and DeleteAllDisplays truncates the table.
        /// </summary>
        public DBHelper oDB;                        // Top Stack Database Class (driver and access methods)

        /// <summary>
        /// Last timer status value seen by GetServiceStatus; when the polled value differs and its
        /// ViewTmr changed, the timer index below is forced to mismatch.
        /// </summary>
        public static TMRSTAT Last_TMRSTAT = new TMRSTAT();
        /// <summary>
        /// TimeIdx last reported by the master; GetServiceStatus re-reads timers when the reported
        /// index differs, and the SetTimer methods increment it to make that comparison fail on the
        /// next poll.
        /// </summary>
        public static int Last_TimeIdx = -1;
        /// <summary>
        /// OptionsIdx last reported by the master; options and chime/reload times are re-read when
        /// it differs, and option writes increment it for the same reason.
        /// </summary>
        public static int Last_OptIdx = -1;
        /// <summary>
        /// When true, every rebuild replaces ActiveDisplays with MasterDisplay alone, so all
        /// *_ActiveDisplays commands go only to the master.
        /// </summary>
        public static bool IsSelectedDisplayMode = false;

        /// <summary>
        /// Each tick moves the matching emulated timer by exactly 100 ms, so the local count
        /// advances at the timer's interval.
        /// </summary>
        private static Timer T1 = new Timer(100);           // Emulation Timers
        private static Timer T2 = new Timer(100);
        /// <summary>
        /// Local state of hardware timer 1, seeded from the display by Master_GetTimer1 and
        /// SetTimer1_ActiveDisplays and then advanced by T1_Elapsed.
        /// </summary>
        public static TimerObj T1Emulated = new TimerObj();
        public static TimerObj T2Emulated = new TimerObj();

        /// <summary>
        /// Ticks once a second; each counter below counts these ticks toward its own threshold in
        /// TimerGSS_Elapsed.
        /// </summary>
        private Timer PollTimer = new Timer(1000);   // Poll Timer
        /// <summary>
        /// Counts ticks toward App.Me.AppSettings.DisplayPollingRate; SpeedupGSSPoll jumps it
        /// forward by 100.
        /// </summary>
        private int GSSPollCounter;
        private int GSSPingCounter;
        private int GSSClockRefreshPolling;
        private int GSSTimerRefreshPolling;
        /// <summary>
        /// Seconds of polling still to skip, added by BlockRefreshTimer after each command and
        /// counted down one per tick.
        /// </summary>
        private int GSSBlockTimeSeconds;
        /// <summary>
        /// Last colour raised through StatusColorChanged; the event fires only when a tick computes
        /// a different value.
        /// </summary>
        private StatusColorEnum StatusColor;
        public event EventHandler<StatusColorChangedEventArgs> StatusColorChanged;

        /// <summary>
        /// Targets of every *_ActiveDisplays command and the source of the status colour; mutated
        /// on the main thread by RebuildDisplaysList while the poll tick reads it from a timer
        /// thread.
        /// </summary>
        public static ObservableCollection<Display> ActiveDisplays = new ObservableCollection<Display>();
        /// <summary>
        /// Every display from the database plus displays added since, each carrying an UpdateAction
        /// mark until SaveDisplaysToDatabase.
        /// </summary>
        public static ObservableCollection<Display> AllDisplays = new ObservableCollection<Display>();

        /// <summary>
        /// The field is readonly, so the instance is never replaced; Master_SetDisplay copies
        /// another display's properties into it instead, and any reference taken to it stays
        /// current.
        /// </summary>
        public static readonly Display MasterDisplay = new Display();     // Master Display is used for viewing data
        /// <summary>
        /// These three flags let Master_LoadSettings read each group once per master display;
        /// Master_SetDisplay clears them when the master moves to a different IP.
        /// </summary>
        private static bool _Master_TS_Loaded = false;
        private static bool _Master_Options_Loaded = false;
        private static bool _Master_Chime_Reload_Loaded = false;

        public HAL(DBHelper _DB)
        {
            oDB = _DB;
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool IsOKtoDisposeManagedResources)
        {
            // The finalizer passes false, so only an explicit Dispose call stops and releases the
            // poll timer.
            if (IsOKtoDisposeManagedResources)
            {
                if (PollTimer != null)
                {
                    PollTimer.Stop();
                    PollTimer.Elapsed -= TimerGSS_Elapsed;
                    PollTimer.Dispose();
                    // With the field null, StartPollTimer and StopPollTimer become no-ops through
                    // their null-conditional calls.
                    PollTimer = null;
                }
            }
        }

        ~HAL()
        {
            Dispose(false);
        }
        #endregion

        //---------------------------------------------------------------------------------------Initialization
        public void Init()
        {
            DependencyService.Get<IDependencyService>().WriteLogInfo("HAL.Init()");
            T1.Elapsed += T1_Elapsed;
            T2.Elapsed += T2_Elapsed;
            StartEmulatedTimers();
            // The poll handler is only attached here; polling begins when StartPollTimer is
            // called.
            PollTimer.Elapsed += TimerGSS_Elapsed;
        }
        /// <summary>
        /// Adds two seconds while the count is 4 or less, so it can reach at most 6: three calls in
        /// a row give 0, 2, 4, 6, and a fourth leaves it at 6.
        /// </summary>
        public void BlockRefreshTimer()
        {
            if (GSSBlockTimeSeconds <= 4)
                GSSBlockTimeSeconds += 2;
        }
        public void StartPollTimer() => PollTimer?.Start();
        public void StopPollTimer() => PollTimer?.Stop();
        public void StartEmulatedTimers()
        {
            T1?.Start();
            T2?.Start();
        }
        public void StopEmulatedTimers()
        {
            T1?.Stop();
            T2?.Stop();
        }

        //---------------------------------------------------------------------------------------General Service Status - GSS Methods
        private async void TimerGSS_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Set when this tick already sent a ping or a refresh, which makes the service status
            // poll wait for a later tick.
            bool NeedMsgSent = false;
            int QMax, EMax;
            // The colour is worked out before the block check below, so it keeps updating while
            // commands pause the polling.
            if (ActiveDisplays.Count > 0)
            {
                try
                {
                    // Worst values over the active displays: the largest QuedMsgsOld result and
                    // the largest FailedMsgCount.
                    QMax = ActiveDisplays.Select(disp => disp.QuedMsgsOld()).ToList().Max();
                    EMax = ActiveDisplays.Select(disp => disp.FailedMsgCount).ToList().Max();
                }
                catch (InvalidOperationException) { return; }   // the list is being rebuilt on the main thread: the next tick reads it
            }
            else
            {
                QMax = EMax = 0;
            }
            // Any failed message gives Red, otherwise any old queued message gives Orange,
            // otherwise Green; for example EMax 0 and QMax 2 gives Orange.
            StatusColorEnum WorstStatus
                = EMax > 0 ? StatusColorEnum.Red
                : QMax > 0 ? StatusColorEnum.Orange
                : StatusColorEnum.Green;
            if (StatusColor != WorstStatus)
            {
                StatusColor = WorstStatus;
                StatusColorChanged?.Invoke(this, new StatusColorChangedEventArgs { Color = StatusColor });
            }

            // While blocked, a tick only updates the colour and uses up one second of the block.
            if (GSSBlockTimeSeconds > 0)
            {
                GSSBlockTimeSeconds--;
                return;
            }
            if (string.IsNullOrEmpty(MasterDisplay?.IP)) return;
            GSSPingCounter++;
            // Every tenth unblocked tick with a master IP, about ten seconds, all active displays
            // are pinged.
            if (GSSPingCounter >= 10)
            {
                GSSPingCounter = 0;
                await StartDisplaysPoll();
                NeedMsgSent = true;
            }

            ProductMode ProdMode = DetermineProductMode();
            switch (ProdMode)
            {
                case Enumerations.ProductMode.clock:
                    GSSClockRefreshPolling++;
                    // In clock mode the master's real-time clock is re-read every ten ticks.
                    if (GSSClockRefreshPolling >= 10)
                    {
                        GSSClockRefreshPolling = 0;
                        await MasterDisplay.GetRealTimeClock(MessagePriority.Standard);
                        NeedMsgSent = true;
                    }
                    break;
                case Enumerations.ProductMode.timer:
                case Enumerations.ProductMode.takt:
                case Enumerations.ProductMode.day:
                    GSSTimerRefreshPolling++;
                    // In the timer modes the currently viewed timer is re-read every thirty ticks.
                    if (GSSTimerRefreshPolling >= 30)
                    {
                        GSSTimerRefreshPolling = 0;
                        if (MasterDisplay.TimerStatus.ViewTmr == TmrView.T1)
                            await Master_GetTimer1(MessagePriority.Standard);
                        else
                            await Master_GetTimer2(MessagePriority.Standard);
                        NeedMsgSent = true;
                    }
                    break;
            }

            // The counter still advances on ticks that sent a message, so once the rate is reached
            // the status poll runs on the next tick that sends nothing else.
            GSSPollCounter++;
            if (NeedMsgSent)
                return;
            if (GSSPollCounter >= App.Me.AppSettings.DisplayPollingRate)
            {
                GSSPollCounter = 0;
                // ProductMode.none reaches here too; its counter is reset but no status is
                // fetched.
                if (ProdMode == Enumerations.ProductMode.clock || ProdMode == Enumerations.ProductMode.timer || 
                    ProdMode == Enumerations.ProductMode.takt || ProdMode == Enumerations.ProductMode.day)
                    await GetServiceStatus(ProdMode);
            }
        }
        /// <summary>
        /// Pings every active display with an IP at the same time using GetProdModelVersion at
        /// FastPing priority and stores each result in Isconnected; displays without an IP are
        /// marked disconnected without a ping.
        /// </summary>
        private static async Task StartDisplaysPoll()
        {
            List<Task<bool>> allTasks = new();
            try
            {
                foreach (var disp in AllDisplays)
                {
                    if (disp.Active == false) continue;
                    if (string.IsNullOrEmpty(disp.IP)) { disp.Isconnected = false; continue; }
                    var t = Task.Run(async () =>
                    {
                        bool success = await disp.GetProdModelVersion(MessagePriority.FastPing);
                        disp.Isconnected = success;
                        return success;
                    });
                    allTasks.Add(t);
                }
                // Waits for all pings; any exception while starting or awaiting them is dropped so
                // the poll tick carries on.
                await Config.BoolTaskWhenAll_Safe(allTasks);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Polls the master's service status and, on success, compares the returned status and
        /// indices with the Last_* fields to decide which timers, counts and options to read again.
        /// </summary>
        private async Task GetServiceStatus(ProductMode prodmode)
        {
            try
            {
                var MD = MasterDisplay;
                // Both an IP and a Pin are required before the master is contacted.
                if (MD?.IP == null) return;
                if (MD?.Pin == null) return;
                bool success = await MD.GetServiceStatus(MessagePriority.Polling);
                if (success)
                {
                    if (Last_TMRSTAT.value != MD.TimerStatus.value)
                    {
                        // A change of viewed timer sets Last_TimeIdx to -2 so the index check
                        // below normally triggers a read of the newly viewed timer.
                        if (Last_TMRSTAT.ViewTmr != MD.TimerStatus.ViewTmr)
                            Last_TimeIdx = -2;
                        Last_TMRSTAT.value = MD.TimerStatus.value;
                    }
                    switch (prodmode)
                    {
                        case ProductMode.timer:
                            // Timer mode reads only the viewed timer.
                            if (Last_TimeIdx != MD.TimeIdx)
                            {
                                if (MD.TimerStatus.ViewTmr == TmrView.T1)
                                    await Master_GetTimer1(MessagePriority.Polling);
                                else
                                    await Master_GetTimer2(MessagePriority.Polling);
                            }
                            break;
                        case ProductMode.takt:
                            if (Last_TimeIdx != MD.TimeIdx)
                            {
                                if (MD.TimerStatus.ViewTmr == TmrView.T1)
                                    await Master_GetTimer1(MessagePriority.Polling);
                                else
                                    await Master_GetTimer2(MessagePriority.Polling);
                                // Takt mode also reads the unit count after the viewed timer.
                                await MD.GetUnitCount(MessagePriority.Polling);
                            }
                            break;
                        case ProductMode.day:
                            // Day mode refreshes only timer 1; nothing is read when timer 2 is
                            // viewed.
                            if (Last_TimeIdx != MD.TimeIdx)
                            {
                                if (MD.TimerStatus.ViewTmr == TmrView.T1)
                                    await Master_GetTimer1(MessagePriority.Polling);
                            }
                            break;
                    }
                    // Stored whether or not the reads above succeeded, so a failed timer read is
                    // retried only after the index changes again.
                    Last_TimeIdx = MD.TimeIdx;
                    // Options and chime/reload times are read together, and Last_OptIdx is updated
                    // only if both reads succeed, so a failure is retried on the next status poll.
                    if (Last_OptIdx != MD.OptionsIdx)
                    {
                        success = await MD.GetOptions(MessagePriority.Polling);
                        if (success)
                            success = await MD.GetChimeandReloadTimes(MessagePriority.Polling);
                        if (success)
                        {
                            MD.UpdateDisplayedOptions();
                            Last_OptIdx = MD.OptionsIdx;
                        }
                    }
                }
            }
            catch (Exception e2)
            {
                Console.WriteLine(e2.Message + " *** " + e2.StackTrace);
            }
        }

        /// <summary>
        /// The emulated timers keep their time and flags; each emulation tick rewrites these texts
        /// through UpdateT1TimeText and UpdateT2TimeText.
        /// </summary>
        public static void ClearTimers()    // resets TimerSettings and emulated timers
        {
            MasterDisplay.T1TimeText = TS_DefaultText;
            MasterDisplay.T2TimeText = TS_DefaultText;
        }
        //---------------------------------------------------------------------------------------Timer Timers (Emulated)
        private void T1_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var MD = MasterDisplay;
                // A stopped timer still refreshes its text every tick so changes made elsewhere
                // show up.
                if (T1Emulated.RunFlags.IsRunning == 0)
                {
                    MD.UpdateT1TimeText(T1Emulated);
                    return;
                }
                // A count-up timer or a reversed direction adds 100 ms and a normal countdown
                // subtracts it; a 5.0 s countdown therefore reaches zero after 50 ticks.
                TimeSpan Inc = T1Emulated.RunFlags.IsCountUp == 1 ? TimeSpan.FromMilliseconds(100)          // count forward regardless of dir bit
                    : T1Emulated.RunFlags.IsDirReversed == 1 ? TimeSpan.FromMilliseconds(100)
                    : -TimeSpan.FromMilliseconds(100);
                T1Emulated.Time += Inc;
                // While the time stays above zero the tick only updates the text; the branch below
                // runs once the time has reached zero or gone below it.
                if (T1Emulated.Time > TimeSpan.Zero)
                {
                    MD.UpdateT1TimeText(T1Emulated);
                    return;
                }
                //-------------------------------------------------TimerTimer had a time of zero
                if (T1Emulated.RunFlags.IsCountUp == 1)
                {
                    T1Emulated.Time = TimeSpan.Zero;
                }
                else
                {
                    // A countdown that reaches zero stops first, and the option bits are then
                    // applied in order, so later ones override earlier ones: with Reset and
                    // CountUp both set, the time ends at zero, reversed and running.
                    T1Emulated.RunFlags.IsRunning = 0;
                    if (MD.OptionBits.Timer_OnZero_Flash == 1)
                        T1Emulated.RunFlags.IsFlash0 = 1;
                    // Reset reloads T1ReloadTime for a normal countdown and zero when the
                    // direction is reversed.
                    if (MD.OptionBits.Timer_OnZero_Reset == 1)
                        T1Emulated.Time = T1Emulated.RunFlags.IsDirReversed == 1 ? TimeSpan.Zero : MD.T1ReloadTime;
                    if (MD.OptionBits.Timer_OnZero_Start == 1)
                        T1Emulated.RunFlags.IsRunning = 1;
                    if (MD.OptionBits.Timer_OnZero_StartNT == 1)
                    {
                        // Moves the focus to timer 2 and starts it, handing the run on to the next
                        // timer.
                        SetT1FocusedFlag(false);
                        T2Emulated.RunFlags.IsRunning = 1;
                    }
                    if (MD.OptionBits.Timer_OnZero_CountUp == 1)
                    {
                        T1Emulated.Time = TimeSpan.Zero;
                        T1Emulated.RunFlags.IsDirReversed = 1;
                        T1Emulated.RunFlags.IsRunning = 1;
                    }
                }
                MD.UpdateT1TimeText(T1Emulated);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        private void T2_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                var MD = MasterDisplay;
                // Timer 2 follows the same steps as timer 1 but hands off to timer 1 and adds the
                // takt case below.
                if (T2Emulated.RunFlags.IsRunning == 0)
                {
                    MD.UpdateT2TimeText(T2Emulated);
                    return;
                }
                TimeSpan Inc = T2Emulated.RunFlags.IsCountUp == 1 ? TimeSpan.FromMilliseconds(100)          // count forward regardless of dir bit
                    : T2Emulated.RunFlags.IsDirReversed == 1 ? TimeSpan.FromMilliseconds(100)
                    : -TimeSpan.FromMilliseconds(100);
                T2Emulated.Time += Inc;
                if (T2Emulated.Time > TimeSpan.Zero)
                {
                    MD.UpdateT2TimeText(T2Emulated);
                    return;
                }
                // In takt count mode, reaching zero reloads T2ReloadTime, adds one unit and keeps
                // running; the option bits are skipped and the text refreshes on the next tick.
                if (MasterDisplay.TimerStatus.Mode == TmrMode.TaktCount)
                {
                    T2Emulated.Time = MD.T2ReloadTime;
                    MasterDisplay.UnitCount++;
                    return;
                }
                //-------------------------------------------------TimerTimer had a time of zero
                if (T2Emulated.RunFlags.IsCountUp == 1)
                {
                    T2Emulated.Time = TimeSpan.Zero;
                }
                else
                {
                    T2Emulated.RunFlags.IsRunning = 0;
                    if (MD.OptionBits.Timer_OnZero_Flash == 1)
                        T2Emulated.RunFlags.IsFlash0 = 1;
                    if (MD.OptionBits.Timer_OnZero_Reset == 1)
                        T2Emulated.Time = T2Emulated.RunFlags.IsDirReversed == 1 ? TimeSpan.Zero : MD.T2ReloadTime;
                    if (MD.OptionBits.Timer_OnZero_Start == 1)
                        T2Emulated.RunFlags.IsRunning = 1;
                    if (MD.OptionBits.Timer_OnZero_StartNT == 1)
                    {
                        // Moves the focus back to timer 1 and starts it.
                        SetT1FocusedFlag(true);
                        T1Emulated.RunFlags.IsRunning = 1;
                    }
                    if (MD.OptionBits.Timer_OnZero_CountUp == 1)
                    {
                        T2Emulated.Time = TimeSpan.Zero;
                        T2Emulated.RunFlags.IsDirReversed = 1;
                        T2Emulated.RunFlags.IsRunning = 1;
                    }
                }
                MD.UpdateT2TimeText(T2Emulated);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Keeps ViewTmr and the two focus flags consistent, with exactly one timer focused.
        /// </summary>
        public static void SetT1FocusedFlag(bool T1FocusedValue)
        {
            MasterDisplay.TimerStatus.ViewTmr = T1FocusedValue ? TmrView.T1 : TmrView.T2;
            MasterDisplay.IsT1Focused = T1FocusedValue;
            MasterDisplay.IsT2Focused = !T1FocusedValue;
        }
        /// <summary>
        /// None is never computed by the poll, so the next tick sees a difference and raises
        /// StatusColorChanged again with the current colour.
        /// </summary>
        public void RepaintStatusColor() => StatusColor = StatusColorEnum.None;

        //---------------------------------------------------------------------------------------Display Methods

        public ObservableCollection<Display> GetAllDisplays()
        {
            // Wraps the result of LoadDisplayTable in a new collection that is separate from
            // AllDisplays.
            return new ObservableCollection<Display>(oDB.LoadDisplayTable());
        }
        public ObservableCollection<Display> GetActiveDisplaysUnfiltered()
        {
            // Filters the database rows by Active and ignores IsSelectedDisplayMode, unlike
            // ActiveDisplays.
            var disps = GetAllDisplays();
            ObservableCollection<Display> newList = new(); 
            foreach (var disp in disps)
            {
                if (disp.Active)
                    newList.Add(disp);
            }
            return newList;
        }
        public async Task LoadMissingInfoActiveDisplays()
        {
            try
            {
                // Settings are loaded one display at a time; the first exception is reported and
                // stops the rest.
                var dbDisps = AllDisplays.Where(disp => disp.Active).ToList();
                foreach (var disp in dbDisps)
                    await disp.LoadMissingSettings(false);
            }
            catch (Exception ex) { AnalyticsService.Report(ex); }
        }
        public Task RebuildDisplaysList()   // fired at startup, and when there is an add,edit,delete display to reload the global lists
        {
            // The database is read on the calling thread, and both shared lists are changed only
            // inside the main-thread callback.
            var newDisps = GetAllDisplays();
            DependencyService.Get<IDependencyService>().WriteLogInfo($"RebuildDisplaysList() found {newDisps.Count} displays");
            return Device.InvokeOnMainThreadAsync(() =>
            {
                AllDisplays.Clear();
                ActiveDisplays.Clear();
                foreach (var disp in newDisps)
                {
                    AllDisplays.Add(disp);
                    if (disp.Active)
                        ActiveDisplays.Add(disp);
                }
                // In selected-display mode the master itself becomes the only target, so the
                // following Master_SetDisplay call only refreshes its pin.
                if (IsSelectedDisplayMode)
                {
                    ActiveDisplays.Clear();
                    ActiveDisplays.Add(MasterDisplay);
                }
                // With no active display a blank Display is passed, which keeps the master's ID
                // and Active flag and skips any property the blank display leaves null.
                Master_SetDisplay(ActiveDisplays.FirstOrDefault() ?? new Display());
            });
        }
        /// <summary>
        /// Runs the same rebuild steps synchronously on the calling thread instead of through the
        /// main thread.
        /// </summary>
        public void RebuildDisplaysListNoUI()   // fired at startup, and when there is an add,edit,delete display to reload the global lists
        {
            var newDisps = GetAllDisplays();
            DependencyService.Get<IDependencyService>().WriteLogInfo($"RebuildDisplaysListNoUI() found {newDisps.Count} displays");
            AllDisplays.Clear();
            ActiveDisplays.Clear();
            foreach (var disp in newDisps)
            {
                AllDisplays.Add(disp);
                if (disp.Active)
                    ActiveDisplays.Add(disp);
            }
            if (IsSelectedDisplayMode)
            {
                ActiveDisplays.Clear();
                ActiveDisplays.Add(MasterDisplay);
            }
            Master_SetDisplay(ActiveDisplays.FirstOrDefault() ?? new Display());
        }
        public static void Master_SetDisplay(Display source)
        {
            MasterDisplay.Pin = source.Pin;   // also for the same display: its pin may have been set since
            // Re-selecting the same IP keeps the loaded flags and properties and changes only the
            // pin.
            if (MasterDisplay.IP == source.IP) return;
            _Master_TS_Loaded = false;
            _Master_Options_Loaded = false;
            _Master_Chime_Reload_Loaded = false;
            // ID, Active and Pin are not copied by CopyDisplayProps; Active is copied explicitly
            // on the next line and the master keeps its own ID.
            CopyDisplayProps(MasterDisplay, source);
            MasterDisplay.Active = source.Active;
        }
        /// <summary>
        /// Reads timer status, options and chime/reload times in that order, each only once; a
        /// failure returns false, and the next call resumes at the step that failed.
        /// </summary>
        public static async Task<bool> Master_LoadSettings(MessagePriority pri)
        {
            Display MD = MasterDisplay;
            if (!_Master_TS_Loaded)
            {
                if (await MD.GetTimerStatus(pri) == false) return false;
                _Master_TS_Loaded = true;
            }
            if (!_Master_Options_Loaded)
            {
                if (await MD.GetOptions(pri) == false) return false;
                _Master_Options_Loaded = true;
            }
            if (!_Master_Chime_Reload_Loaded)
            {
                if (await MD.GetChimeandReloadTimes(pri) == false) return false;
                _Master_Chime_Reload_Loaded = true;
            }        
            // The displayed options are refreshed only after all three groups have loaded.
            MD.UpdateDisplayedOptions();
            return true;
        }
        public async Task AddorUpdateDisplay(Display newDisp, bool? IsActive = null, int? iPin = null)
        {
            if (newDisp == null) return;
            // A display needs a MAC or an IP to be matched or stored.
            if (string.IsNullOrEmpty(newDisp.MAC) && string.IsNullOrEmpty(newDisp.IP)) return;
            Display existingDisp = FindExistingDisplay(newDisp);
            if (existingDisp != null)
            {
                // A display that is still waiting to be added is left unchanged.
                if (existingDisp.UpdateAction == EnumUpdateAction.Add)// abort update if there is a pending add new (since it isn't saved yet and if updated could end up multiple add entries)
                {
                    DependencyService.Get<IDependencyService>().WriteLogInfo(string.Format("Abort Update display marked for {0} {1},IP={2},MAC={3}", existingDisp.UpdateAction, existingDisp.Name, existingDisp.IP, existingDisp.MAC));
                    return;
                }
                CopyDisplayProps(existingDisp, newDisp);
                // Active and Pin change only when given; the pin is written as four digits, so 42
                // becomes "0042".
                existingDisp.Active = IsActive ?? existingDisp.Active;
                existingDisp.Pin = iPin?.ToString("D4") ?? existingDisp.Pin;
                existingDisp.UpdateAction = EnumUpdateAction.Update;
                DependencyService.Get<IDependencyService>().WriteLogInfo("Update existing display " + existingDisp.Name + ",IP=" + existingDisp.IP + ",MAC=" + existingDisp.MAC);
            }
            else
            {
                // Without a match the display is appended as a new, active entry.
                await AddDisplay(newDisp);
            }
        }
        public async Task AddDisplay(Display newDisplay)
        {
            DependencyService.Get<IDependencyService>().WriteLogInfo("Add new display " + newDisplay.Name + ",IP=" + newDisplay.IP + ",MAC=" + newDisplay.MAC);
            newDisplay.Active = true;
            newDisplay.UpdateAction = EnumUpdateAction.Add;
            // The new display goes into AllDisplays only; ActiveDisplays picks it up at the next
            // rebuild.
            await Device.InvokeOnMainThreadAsync(() =>
            {
                AllDisplays.Add(newDisplay);
            });
        }
        public void DeleteDisplay(Display existingDisplay)
        {
            // Displays are only marked for deletion here and stay in AllDisplays; every entry with
            // the same ID is marked.
            foreach (Display disp in AllDisplays)
                if (disp.ID == existingDisplay.ID)
                    disp.UpdateAction = EnumUpdateAction.Delete;
        }
        public Display FindExistingDisplay(Display newDisp)
        {
            if (newDisp == null) return null;
            if (string.IsNullOrEmpty(newDisp.MAC) && string.IsNullOrEmpty(newDisp.IP)) return null;
            Display result;
            // MAC is checked first; if the MAC is empty or unknown, an IP match is tried, so a new
            // MAC with a known IP still finds the old entry.
            if (!string.IsNullOrEmpty(newDisp.MAC))
            {
                result = AllDisplays.FirstOrDefault(o => o.MAC == newDisp.MAC);
                if (result != null) return result;
            }
            if (!string.IsNullOrEmpty(newDisp.IP))
            {
                result = AllDisplays.FirstOrDefault(o => o.IP == newDisp.IP);
                if (result != null) return result;
            }
            return null;
        }
        private static void CopyDisplayProps(Display targetDisplay, Display sourceDisplay)
        {
            //"copy all properties of one class object to another based on property name"
            PropertyInfo[] targetProperties = typeof(Display).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            // Uses reflection over every public instance property of Display, matching names
            // without regard to case for the three skipped ones.
            foreach (PropertyInfo targetProperty in targetProperties)
            {
                if (targetProperty.Name.ToUpper() == "ID") continue;    // skip these properties
                if (targetProperty.Name.ToUpper() == "ACTIVE") continue;
                if (targetProperty.Name.ToUpper() == "PIN") continue;
                object sourceValue = targetProperty.GetValue(sourceDisplay, null);
                // A null source value never overwrites the target, so copying a partly filled
                // display keeps the target's existing values.
                if (sourceValue == null) continue;
                object targetValue = targetProperty.GetValue(targetDisplay, null);
                // Only writable properties whose values differ are set.
                if (!Equals(sourceValue, targetValue) && targetProperty.CanWrite)
                    targetProperty.SetValue(targetDisplay, sourceValue);
            }
        }
        public void SaveDisplaysToDatabase()
        {
            // The whole list is passed with the add, update and delete marks set by the methods
            // above.
            oDB.UpdateDisplaysTable(AllDisplays);
        }
        public static async Task<Display> FindDisplay(string address, MessagePriority pri)
        {
            Display newDisp;
            try
            {
                // A temporary display with pin "0000" is probed at the given address; null comes
                // back if it does not answer, is not a target display, or throws.
                newDisp = new Display { Active = true, IP = address, MAC = "", Name = "", Pin = "0000" };
                if (!await newDisp.GetProdModelVersion(pri)) return null;
                if (!newDisp.IsTargetDisp()) return null;
            }
            catch (Exception ex)
            {
                DependencyService.Get<IDependencyService>().WriteLogError(ex);
                return null;
            }
            return newDisp;
        }
        public void DeleteAllDisplays()
        {
            oDB.TruncateTable<Display>();     // clear and recreate the Displays table
            // The returned task is not awaited, so this method returns before the main thread has
            // rebuilt the lists.
            RebuildDisplaysList();    // fires new displays event
        }
        public async Task<Display> ManuallyAddDisplay()
        {
            Display disp = null;
            try
            {
                // allow user to add a display with just an ip address prompt
                string address = await Config.DisplayPromptMainPageNumeric("Manually add a Display",
                    "Enter the IP Address", "OK", "Cancel", "e.g. 192.168.1.55");
                // A cancelled or empty prompt returns null without an alert.
                if (string.IsNullOrEmpty(address)) return null;
                IPAddress ipaddress;
                if (!IPAddress.TryParse(address, out ipaddress))
                {
                    await Config.DisplayAlertMainPage_Task("Alert", "Please provide a valid ip address\r\ni.e. 192.168.1.55", "OK");
                    return null;
                }

                // look for display with matching ip address on the network
                Config.ShowLoadingDialog();
                // The loading dialog stays up while the address is probed.
                disp = await FindDisplay(address, MessagePriority.Standard);
                Config.DismissLoadingDialog();
                if (disp == null)
                {
                    await Config.DisplayAlertMainPage_Task("Alert", "Display did not respond at this IP address", "OK");
                    return null;
                }
            }
            catch (Exception ex)
            {
                DependencyService.Get<IDependencyService>().WriteLogError(ex);
            }
            // The found display is returned to the caller and is not added to AllDisplays here.
            return disp;
        }

        //---------------------------------------------------------------------------------------Send Commands to Display

        public static async Task SetOptions_ActiveDisplays(byte[] optionBytes)
        {
            TimerOptions tmpOptions = new TimerOptions { bytevalue = optionBytes };
            // Option bytes whose display size is zero are not sent at all.
            if (tmpOptions.Display_Size == 0) return;
            App.Me.TH.BlockRefreshTimer();
            // Makes the next service status poll re-read options from the master.
            Last_OptIdx++;
            List<Task<bool>> allTasks = new();
            foreach (var disp in ActiveDisplays)
            {
                var t = Task.Run(async () =>
                {
                    bool success;
                    // A display whose size is still zero is read first; if that read fails,
                    // nothing is sent to it.
                    if (disp.OptionBits.Display_Size == 0)  // display size needs to be read to prevent being overwritten
                    {
                        success = await disp.GetOptions(MessagePriority.Critical);
                        if (success == false) return false;
                    }
                    TimerOptions dispOptions = new() { bytevalue = optionBytes };   // each display its own copy: the tasks run side by side
                    // Each display keeps its own size in the new bytes, so one byte array can go
                    // to displays of different sizes.
                    dispOptions.Display_Size = disp.OptionBits.Display_Size;
                    success = await disp.SetOptions(dispOptions.bytevalue);
                    if (success == false) return false;
                    // Settings are saved on the display only after the options were set.
                    success = await disp.SaveSettingsTCP();
                    return success;
                });
                allTasks.Add(t);
            }
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }
        public static async Task SetChimeAndReloadTime_ActiveDisplays()
        {
            App.Me.TH.BlockRefreshTimer();
            Last_OptIdx++;
            List<Task<bool>> allTasks = new();
            // Chime times and the two reload times come from the master, and the same lists are
            // handed to every display's task.
            var CTL = MasterDisplay.ChimeTimeList;
            var RTL = new List<TimeSpan> { MasterDisplay.TimerList[0].ReloadTime, MasterDisplay.TimerList[1].ReloadTime };
            foreach (var disp in ActiveDisplays)
            {
                var t = Task.Run(async () =>
                {
                    if (!await SetChimeAndReloadTimes(disp, CTL, RTL))
                        return false;
                    // The save is skipped for a display whose chime/reload write failed.
                    return await disp.SaveSettingsTCP();
                });
                allTasks.Add(t);
            }
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }
        public static async Task SetRealTimeClock_ActiveDisplays()
        {
            App.Me.TH.BlockRefreshTimer();
            List<Task<bool>> allTasks = new();
            foreach (var disp in ActiveDisplays)
                allTasks.Add(SetRealTimeClock(disp, MasterDisplay));
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }
        public static async Task SetTimerStatus_ActiveDisplays(TmrView Timer, TmrMode TmrMode)
        {
            App.Me.TH.BlockRefreshTimer();
            var MD = MasterDisplay;
            List<Task<bool>> allTasks = new();
            // The master's status is updated first with IsSlave 0 and RoundUp 1, and its packed
            // value is then copied to each active display before sending.
            MD.TimerStatus.Mode = TmrMode;
            MD.TimerStatus.ViewTmr = Timer;
            MD.TimerStatus.IsSlave = 0;
            MD.TimerStatus.RoundUp = 1;
            MD.IsT1Focused = Timer == TmrView.T1;
            MD.IsT2Focused = Timer == TmrView.T2;
            foreach (var disp in ActiveDisplays)
            {
                disp.TimerStatus.value = MD.TimerStatus.value;
                allTasks.Add(Config.RunFuncShowErrors(disp.SetTimerStatus(), disp.IP + " Err set tmr stat"));
            }
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }
        public static async Task SetButtonEvent_ActiveDisplays(TmrView t, TimerEventFlags Button)
        {
            App.Me.TH.BlockRefreshTimer();
            List<Task<bool>> allTasks = new();
            foreach (var disp in ActiveDisplays)
                allTasks.Add(SetButtonEvent(disp, t, Button));
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }
        public static async Task SetTimer1_ActiveDisplays(TimeSpan? newTime = null)
        {
            var MD = MasterDisplay;
            var MasterTmr1Obj = MD.TimerList[0];
            App.Me.TH.BlockRefreshTimer();
            List<Task<bool>> allTasks = new();
            // The emulator takes the master timer's run flags, and its time changes only when
            // newTime is given; the value sent to each display is T1Emulated.Time, so a call
            // without newTime sends the emulator's current count.
            T1Emulated.RunFlags.value = MasterTmr1Obj.RunFlags.value;
            if (newTime != null) T1Emulated.Time = newTime.Value;
            MD.UpdateDailyCounterText(T1Emulated);
            foreach (var disp in ActiveDisplays)
            {
                var tmrobj = disp.TimerList[0];
                // The local timer objects of the displays are set to the master's flags and time
                // to match what is being sent.
                tmrobj.RunFlags.value = MasterTmr1Obj.RunFlags.value;
                tmrobj.Time = MasterTmr1Obj.Time;
                allTasks.Add(Config.RunFuncShowErrors(disp.SetTimer(TmrView.T1, T1Emulated.Time), disp.IP + " Err set T1"));
            }
            // Incremented after the sends are queued, making the next status poll read the timers
            // back.
            Last_TimeIdx++;
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }
        public static async Task SetTimer2_ActiveDisplays(TimeSpan? newTime = null)
        {
            TimerObj MasterTmr2Obj = MasterDisplay.TimerList[1];
            App.Me.TH.BlockRefreshTimer();
            List<Task<bool>> allTasks = new();
            // Same steps as timer 1, without updating the daily counter text.
            T2Emulated.RunFlags.value = MasterTmr2Obj.RunFlags.value;
            if (newTime != null) T2Emulated.Time = newTime.Value;
            foreach (var disp in ActiveDisplays)
            {
                var tmrobj = disp.TimerList[1];
                tmrobj.RunFlags.value = MasterTmr2Obj.RunFlags.value;
                tmrobj.Time = MasterTmr2Obj.Time;
                allTasks.Add(Config.RunFuncShowErrors(disp.SetTimer(TmrView.T2, T2Emulated.Time), disp.IP + " Err set T2"));
            }
            Last_TimeIdx++;
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }
        public static async Task SetUnitCount_ActiveDisplays(int unitcnt)
        {
            App.Me.TH.BlockRefreshTimer();
            List<Task<bool>> allTasks = new();
            // Each display's UnitCount is set locally before its own send.
            foreach (var disp in ActiveDisplays)
                allTasks.Add(SetUnitCount(disp, unitcnt));
            await Config.BoolTaskWhenAll_Safe(allTasks);
        }

        //--------------------------------------------------------------------------------------- Static methods for Async Tasks

        public static ProductMode DetermineProductMode()
        {
            var MD = MasterDisplay;
            // Timer mode counts as day mode only when the time format is Interval and the interval
            // unit is Day; any other status mode gives none.
            switch (MD.TimerStatus.Mode)
            {
                case TmrMode.Clock:
                    return ProductMode.clock;
                case TmrMode.Timer:
                    if (MD.OptionBits.Timer_TimeFmt == Display.TimeFormat.Interval 
                        && MD.OptionBits.Timer_IntervalUnit == IntervalUnit.Day)
                        return ProductMode.day;
                    return ProductMode.timer;
                case TmrMode.TaktCount:
                    return ProductMode.takt;
                default:
                    return ProductMode.none;
            }
        }
        public static async Task<bool> Master_GetTimer1(MessagePriority pri)
        {
            var MD = MasterDisplay;
            TimerObj HW_T1 = MD.TimerList[0];
            // Reads hardware timer 1 into TimerList[0]; after a failed read the emulator keeps its
            // current state.
            if (await MD.GetTimer(TmrView.T1, pri) == false)
                return false;
            // The emulator is synced from the hardware values, so local counting continues from
            // what the display reported.
            T1Emulated.RunFlags.value = HW_T1.RunFlags.value;
            T1Emulated.Time = HW_T1.Time;
            MD.UpdateDailyCounterText(T1Emulated);
            return true;
        }
        public static async Task<bool> Master_GetTimer2(MessagePriority pri)
        {
            var MD = MasterDisplay;
            TimerObj HW_T2 = MD.TimerList[1];
            // Same as Master_GetTimer1 for timer 2, without the daily counter update.
            if (await MD.GetTimer(TmrView.T2, pri) == false)
                return false;
            T2Emulated.RunFlags.value = HW_T2.RunFlags.value;
            T2Emulated.Time = HW_T2.Time;
            return true;
        }

        public static async Task<bool> SetChimeAndReloadTimes(Display TargetDisp, List<TimeSpan> CTL, List<TimeSpan> RTL)
        {
            return await Config.RunFuncShowErrors(TargetDisp.SetChimeandReloadTimes(CTL, RTL), TargetDisp.IP + " Err set chime/reload");
        }
        public static async Task<bool> SetRealTimeClock(Display TargetDisp, Display SourceDisp)
        {
            // The time sent is today's date plus the source's clock time converted from local time
            // to Unix time; a source clock of 08:30 sends today at 08:30 local.
            return await Config.RunFuncShowErrors(TargetDisp.SetRealTimeClock(ConvertToUnixTimeFromLocal(DateTime.Now.Date + SourceDisp.RealTimeClockTime)), TargetDisp.IP + " Err set time");
        }
        public static async Task<bool> SetButtonEvent(Display disp, TmrView t, TimerEventFlags ButtonPress)
        {
            return await Config.RunFuncShowErrors(disp.SetTimerEvent(t, ButtonPress), disp.IP + " Err set timer event");
        }
        public static async Task<bool> SetUnitCount(Display disp, int NewCount)
        {
            // The new count is stored on the display before sending and stays there even if the
            // send fails.
            disp.UnitCount = NewCount;
            return await Config.RunFuncShowErrors(disp.SetUnitCount(), disp.IP + " Err set unit cnt");
        }
        /// <summary>
        /// Applies the same size-preserving write to a single display; unlike
        /// SetOptions_ActiveDisplays it sends no save command afterwards.
        /// </summary>
        public static async Task SetOptionsPreserveSize(byte[] optionBytes, Display Target)
        {
            App.Me.TH.BlockRefreshTimer();
            Last_OptIdx++;
            TimerOptions tmpOptions = new() { bytevalue = optionBytes };
            if (Target.OptionBits.Display_Size == 0)  // display size needs to be read to prevent being overwritten (as SetOptions_ActiveDisplays)
            {
                if (await Target.GetOptions(MessagePriority.Critical) == false) return;
            }
            tmpOptions.Display_Size = Target.OptionBits.Display_Size;
            await Config.RunFuncShowErrors(Target.SetOptions(tmpOptions.bytevalue), Target.IP + " Err set options");
        }

        //--------------------------------------------------------------------------------------- Tab Navigation

        public static async Task<string> DetermineViewTab()
        {
            string productMode = "displays";
            // Returns a route name, and "displays" is the fallback when no display is known or the
            // master cannot be read.
            if (AllDisplays.Count <= 0)
                return productMode;
            try
            {
                var MD = MasterDisplay;
                // look for a display. note: get servicestatus will also get the targetdisplay times and mode
                if (await MD.GetServiceStatus(MessagePriority.Standard) == false)
                    return productMode;

                // load the rest of the missing information
                if (await Master_LoadSettings(MessagePriority.Standard) == false) return productMode;
                // Seeding both indices from the master means the first status poll does not
                // re-read timers or options.
                Last_TimeIdx = MD.TimeIdx;
                Last_OptIdx = MD.OptionsIdx;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }

            // Reached also after an exception, using whatever mode the master holds; the enum name
            // is the route, and none falls back to "displays".
            productMode = DetermineProductMode().ToString();
            if (productMode == "none") productMode = "displays";
            return productMode;
        }
        public void SpeedupGSSPoll()
        {
            // Adding 100 meets any polling rate up to 100 on the next tick that sends no other
            // message; with a rate of 5, a counter at 1 becomes 101.
            GSSPollCounter += 100;
        }
        public static async Task SelectViewTab(string route)
        {
            try
            {
                // The route is prefixed with "//" so Shell navigates by absolute route; an empty
                // route does nothing and errors are only logged.
                if (!string.IsNullOrEmpty(route))
                    await Shell.Current.GoToAsync(state: $"//{route}");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }
}
