/*
 * Keeps one networked timer and clock display as a SQLite row and as a Xamarin.Forms bindable
 * object, and talks to the device over TCP through a per-object message queue. Each command method
 * builds a byte payload. QueMessage wraps it with a length byte and two PIN bytes and stores it
 * under a rising ID. SendMessages then sends the queued messages one at a time under a semaphore,
 * started at once on the thread pool or by a one-second timer when a pass is already running.
 * Callers wait on the message's TaskCompletionSource through MessageWaitForReplyAsync, get the
 * payload that CmdUnwrap checked and stripped, and drop the entry with RemoveMessage. The Get
 * methods decode replies into the cached TimerList, ChimeTimeList, TimerStatus and OptionBits, the
 * Update methods turn those caches into bound text, and the nested classes pack device fields into
 * bit ranges of integers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Valmezo.Controllers;
using Valmezo.Helpers;
using SQLite;
using Xamarin.Forms;
using Valmezo.Enumeration;
using static Valmezo.Enumeration.Enumerations;
namespace Valmezo.Models
{
    /// <summary>
    /// Properties marked Ignore are left out of the SQLite mapping and hold live device state and
    /// view text that the Get and Update methods rebuild. The unmarked public properties, including
    /// the six chime texts, take part in the table mapping.
    /// </summary>
    [Table("Display")]
    public class Display : INotifyPropertyChanged
    {
        #region variables and property definitions used to store data in database 

        /// <summary>
        /// AutoIncrement lets SQLite assign the key when a row is inserted. GetDefaultDisplay
        /// builds an entry with -1 here instead.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        private bool _Active;
        [Column("active")]
        public bool Active
        {
            get => this._Active;
            set
            {
                // EntryColor depends on both Active and Isconnected, so it is recomputed whenever
                // either one changes, before this property's own notification is raised.
                if (this._Active != value)
                {
                    this._Active = value;
                    this.SetEntryColor();
                    OnPropertyChanged(nameof(this.Active));
                }
            }
        }

        /// <summary>
        /// Filled from the number after 'r' in the GV reply. A value of 0 makes LoadMissingSettings
        /// and ConfigureWiFi query the model and version first, ConfigureWiFi uses 104 as the
        /// boundary between its two command sequences, and LoadMissingSettings only asks for the
        /// MAC address from 200 upward.
        /// </summary>
        private int _firmware;
        [Column("firmware")]
        public int Firmware
        {
            get => this._firmware;
            set
            {
                if (value != this._firmware)
                {
                    this._firmware = value;
                    this.OnPropertyChanged(nameof(this.Firmware));
                }
            }
        }

        /// <summary>
        /// Every send goes to this address. An empty value makes QueMessage return -1 and makes
        /// SendMessages clear the queue and stop its timer.
        /// </summary>
        private string _IP;
        [Column("ip")]
        public string IP
        {
            get => this._IP;
            set
            {
                // Changing the address drops every queued message, because each one was framed for
                // the device at the old address.
                if (value != this._IP)
                {
                    this._IP = value;
                    foreach (var kv in this._MsgQue) kv.Value.TCS?.TrySetResult(null);   // callers waiting on a dropped message get no reply
                    this._MsgQue.Clear();
                    this.OnPropertyChanged(nameof(this.IP));
                }
            }
        }

        private string _MAC;
        [Column("mac")]
        public string MAC
        {
            get => this._MAC;
            set
            {
                if (value != this._MAC)
                {
                    this._MAC = value;
                    this.OnPropertyChanged(nameof(this.MAC));
                }
            }
        }

        private string _Name;
        [Column("name")]
        public string Name
        {
            get => this._Name;
            set
            {
                if (value != this._Name)
                {
                    this._Name = value;
                    this.OnPropertyChanged(nameof(this.Name));
                }
            }
        }

        /// <summary>
        /// The PIN is kept as text. QueMessage parses it with int.TryParse, so a non-numeric PIN
        /// frames messages as 0, and CmdWrap splits the number into two header bytes. SetPin and
        /// ConfigureWiFi change it only after the device has accepted the new value.
        /// </summary>
        private string _pin;
        [Column("pin")]
        public string Pin
        {
            get => this._pin;
            set
            {
                if (value != this._pin)
                {
                    this._pin = value;
                    this.OnPropertyChanged(nameof(this.Pin));
                }
            }
        }

        /// <summary>
        /// An empty model makes LoadMissingSettings call GetProdModelVersion. IsTargetDisp compares
        /// this text against two fixed model strings.
        /// </summary>
        private string _ProdModel;
        [Column("prodmodel")]
        public string ProdModel
        {
            get => this._ProdModel;
            set
            {
                if (value != this._ProdModel)
                {
                    this._ProdModel = value;
                    this.OnPropertyChanged(nameof(this.ProdModel));
                }
            }
        }

        private string _ssid;
        [Column("ssid")]
        public string SSID
        {
            get => this._ssid;
            set
            {
                if (value != this._ssid)
                {
                    this._ssid = value;
                    this.OnPropertyChanged(nameof(this.SSID));
                }
            }
        }

        /// <summary>
        /// _optionbytes only records the last array that was assigned, and LoadMissingSettings
        /// tests it for null to decide whether options were ever loaded. The getter ignores it and
        /// returns a fresh 16-byte array built from OptionBits, so the stored column always
        /// reflects the bit-packed state.
        /// </summary>
        private byte[] _optionbytes;
        [Column("optionbytes")]
        public byte[] OptionBytes
        {
            get => this._optionBits.bytevalue;
            set
            {
                // The comparison is by reference. A different array with the same contents is
                // still copied into OptionBits and raises the notification.
                if (this._optionbytes != value)
                {
                    this._optionbytes = value;
                    // bytevalue throws unless the array has exactly 16 bytes, and a null array
                    // throws as well. The exception is only printed, _optionbytes keeps the
                    // rejected array, and OptionBits keeps its previous contents.
                    try
                    {
                        OptionBits.bytevalue = this._optionbytes;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                    OnPropertyChanged(nameof(this.OptionBytes));
                }
            }
        }
        #endregion

        #region entry color database entry

        /// <summary>
        /// Starts as the same colour SetEntryColor gives an active, connected entry, and keeps it
        /// until Active or Isconnected changes.
        /// </summary>
        private Color _Entrycolor = Color.FromHex("#2DCC70");
        [Ignore]
        public Color EntryColor
        {
            get => this._Entrycolor;
            set
            {
                if (this._Entrycolor != value)
                {
                    this._Entrycolor = value;
                    this.OnPropertyChanged(nameof(this.EntryColor));
                }
            }
        }
        #endregion EntryColor
        #region message que variables and property definitions

        /// <summary>
        /// These counts size TimerList and ChimeTimeList in the constructor. The 30-byte GMF and
        /// SMF records and UpdateDisplayedOptions index exactly two timers and six chimes.
        /// </summary>
        private const int MAX_TIMERS = 2;
        private const int MAX_CHIMES = 6;

        /// <summary>
        /// Counts consecutive failed sends. SendMessages adds one for each message whose reply ends
        /// up null and resets the count to zero on any non-null reply, even an empty one.
        /// </summary>
        [Ignore]
        public int FailedMsgCount { get; private set; }

        /// <summary>
        /// Replacing the whole object refreshes every option text through UpdateDisplayedOptions.
        /// Writing its bytevalue in place, as GetOptions, SetOptions and the OptionBytes setter do,
        /// does not, so the texts stay as they were until UpdateDisplayedOptions is called.
        /// </summary>
        private TimerOptions _optionBits = new TimerOptions();
        [Ignore]
        public TimerOptions OptionBits
        {
            get => this._optionBits;
            set
            {
                this._optionBits = value;
                this.UpdateDisplayedOptions();
            }
        }

        /// <summary>
        /// The next message ID, starting at 0. It is read and advanced only while
        /// _queMessageSemaphore is held, so IDs within one Display are unique and rising.
        /// </summary>
        private int _MsgID;
        /// <summary>
        /// In-flight messages keyed by ID. An entry leaves when SendMessages removes it after its
        /// callback, when RemoveMessage removes it once finished, or when the five-minute expiry in
        /// SendMessages drops it.
        /// </summary>
        private ConcurrentDictionary<int, MsgWrapper> _MsgQue = new ConcurrentDictionary<int, MsgWrapper>();

        /// <summary>
        /// Stops the send timer, unhooks its handler and disposes it. The finalizer calls
        /// Dispose(false), which releases nothing, so the timer is only freed on this path.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region property changed shorthand
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name when it is omitted. Every setter in this class passes
        /// nameof explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion property changed shorthand

        /// <summary>
        /// Defaults to true, and nothing in this class sets it. Each change recomputes EntryColor
        /// before the notification is raised.
        /// </summary>
        private bool _Isconnected = true;
        [Ignore]
        public bool Isconnected
        {
            get => this._Isconnected;
            set
            {
                if (this._Isconnected != value)
                {
                    this._Isconnected = value;
                    this.SetEntryColor();
                    this.OnPropertyChanged(nameof(this.Isconnected));
                }
            }
        }
        #region variables bound to the view

        #region timer reload timers rolling window frame

        // visible online part of displayobject 

        private bool _IsInterval;
        [Ignore]
        public bool IsInterval
        {
            get => this._IsInterval;
            set
            {
                if (value != this._IsInterval)
                {
                    this._IsInterval = value;
                    this.OnPropertyChanged(nameof(this.IsInterval));
                }
            }
        }

        /// <summary>
        /// Mirrors the count-up bit of TimerList[0].RunFlags and is refreshed by
        /// UpdateT1ArrowDirection after GetTimer or SetTimer.
        /// </summary>
        private bool _IsT1CountUp;
        [Ignore]
        public bool IsT1CountUp
        {
            get => this._IsT1CountUp;
            set
            {
                if (value != this._IsT1CountUp)
                {
                    this._IsT1CountUp = value;
                    this.OnPropertyChanged(nameof(this.IsT1CountUp));
                }
            }
        }

        /// <summary>
        /// True when TimerStatus.ViewTmr selects T1. GetServiceStatus and GetTimerStatus set it
        /// together with IsT2Focused, so at most one of them is true.
        /// </summary>
        private bool _isT1Focused;
        [Ignore]
        public bool IsT1Focused
        {
            get => this._isT1Focused;
            set
            {
                if (value != this._isT1Focused)
                {
                    this._isT1Focused = value;
                    this.OnPropertyChanged(nameof(this.IsT1Focused));
                }
            }
        }
        
        /// <summary>
        /// Mirrors the running bit of TimerList[0].RunFlags. It is written by GetTimer and SetTimer
        /// for T1.
        /// </summary>
        private bool _isT1Running;
        [Ignore]
        public bool IsT1Running
        {
            get => this._isT1Running;
            set
            {
                if (value != this._isT1Running)
                {
                    this._isT1Running = value;
                    this.OnPropertyChanged(nameof(this.IsT1Running));
                }
            }
        }

        private bool _isT2Focused;
        [Ignore]
        public bool IsT2Focused
        {
            get => this._isT2Focused;
            set
            {
                if (value != this._isT2Focused)
                {
                    this._isT2Focused = value;
                    this.OnPropertyChanged(nameof(this.IsT2Focused));
                }
            }
        }

        private bool _IsT2CountUp;
        [Ignore]
        public bool IsT2CountUp
        {
            get => this._IsT2CountUp;
            set
            {
                if (value != this._IsT2CountUp)
                {
                    this._IsT2CountUp = value;
                    this.OnPropertyChanged(nameof(this.IsT2CountUp));
                }
            }
        }

        private bool _isT2Running;
        [Ignore]
        public bool IsT2Running
        {
            get => this._isT2Running;
            set
            {
                if (value != this._isT2Running)
                {
                    this._isT2Running = value;
                    this.OnPropertyChanged(nameof(this.IsT2Running));
                }
            }
        }


        /// <summary>
        /// Seconds reported by GRT, or the value just sent by SetRealTimeClock. UpdateClockTimeText
        /// drops whole days, so only the time of day is shown.
        /// </summary>
        private TimeSpan _RealTimeClockTime = TimeSpan.Zero;
        [Ignore]
        public TimeSpan RealTimeClockTime
        {
            get => this._RealTimeClockTime;
            set
            {
                if (value != this._RealTimeClockTime)
                {
                    this._RealTimeClockTime = value;
                    this.OnPropertyChanged(nameof(this.RealTimeClockTime));
                }
            }
        }

        /// <summary>
        /// There is no backing field: reads and writes go straight to TimerList[0].ReloadTime.
        /// GetChimeandReloadTimes and SetChimeandReloadTimes write the list directly, so they
        /// change this value without raising its notification, and only GetChimeandReloadTimes
        /// regenerates the text.
        /// </summary>
        [Ignore]
        public TimeSpan T1ReloadTime
        {
            get => this.TimerList[0].ReloadTime;
            set
            {
                var ot = this.TimerList[0];
                if (value != ot.ReloadTime)
                {
                    ot.ReloadTime = value;
                    this.OnPropertyChanged(nameof(this.T1ReloadTime));
                    // The text depends on the current time-format options, so it is regenerated
                    // after every change of the reload time.
                    this.UpdateT1ReloadTimeText();
                }
            }
        }

        [Ignore]
        public TimeSpan T2ReloadTime
        {
            get => this.TimerList[1].ReloadTime;
            set
            {
                var ot = this.TimerList[1];
                if (value != ot.ReloadTime)
                {
                    ot.ReloadTime = value;
                    this.OnPropertyChanged(nameof(this.T2ReloadTime));
                    this.UpdateT2ReloadTimeText();
                }
            }
        }

        private string _ClockTimeText;
        [Ignore]
        public string ClockTimeText
        {
            get => this._ClockTimeText;
            set
            {
                if (value != this._ClockTimeText)
                {
                    this._ClockTimeText = value;
                    this.OnPropertyChanged(nameof(this.ClockTimeText));
                }
            }
        }

        private string _DailyCounterText;
        [Ignore]
        public string DailyCounterTimeText
        {
            get => this._DailyCounterText;
            set
            {
                if (value != this._DailyCounterText)
                {
                    this._DailyCounterText = value;
                    this.OnPropertyChanged(nameof(this.DailyCounterTimeText));
                }
            }
        }


        private string _IntervalUnitText;
        [Ignore]
        public string IntervalUnitText
        {
            get => this._IntervalUnitText;
            set
            {
                if (value != this._IntervalUnitText)
                {
                    this._IntervalUnitText = value;
                    this.OnPropertyChanged(nameof(this.IntervalUnitText));
                }
            }
        }

        private string _T1ReloadTimeText;
        [Ignore]
        public string T1ReloadTimeText
        {
            get => this._T1ReloadTimeText;
            set
            {
                if (value != this._T1ReloadTimeText)
                {
                    this._T1ReloadTimeText = value;
                    this.OnPropertyChanged(nameof(this.T1ReloadTimeText));
                }
            }
        }

        public const string TS_DefaultText = "--:--:--";

        private string _T1TimeText;
        [Ignore]
        public string T1TimeText
        {
            get => this._T1TimeText;
            set
            {
                if (value != this._T1TimeText)
                {
                    this._T1TimeText = value;
                    this.OnPropertyChanged(nameof(this.T1TimeText));
                }
            }
        }

        private string _T2ReloadTimeText;
        [Ignore]
        public string T2ReloadTimeText
        {
            get => this._T2ReloadTimeText;
            set
            {
                if (value != this._T2ReloadTimeText)
                {
                    this._T2ReloadTimeText = value;
                    this.OnPropertyChanged(nameof(this.T2ReloadTimeText));
                }
            }
        }

        private string _T2TimeText;
        [Ignore]
        public string T2TimeText
        {
            get => this._T2TimeText;
            set
            {
                if (value != this._T2TimeText)
                {
                    this._T2TimeText = value;
                    this.OnPropertyChanged(nameof(this.T2TimeText));
                }
            }
        }
        #endregion rolling window

        #region options rolling window frame to the right


        #region wall clock options

        /// <summary>
        /// Copied from OptionBits.WallClock_Is24hr by UpdateDisplayedOptions. The wall-clock flags
        /// here only mirror bits for display, and setting them does not write anything back into
        /// OptionBits.
        /// </summary>
        private bool _ClockIs24HRS;
        [Ignore]
        public bool ClockIs24HRS
        {
            get => this._ClockIs24HRS;
            set
            {
                if (value != this._ClockIs24HRS)
                {
                    this._ClockIs24HRS = value;
                    this.OnPropertyChanged(nameof(this.ClockIs24HRS));
                }
            }
        }

        private bool _ClockUseDST;
        [Ignore]
        public bool ClockUseDST
        {
            get => this._ClockUseDST;
            set
            {
                if (value != this._ClockUseDST)
                {
                    this._ClockUseDST = value;
                    this.OnPropertyChanged(nameof(this.ClockUseDST));
                }
            }
        }

        private bool _ClockZeroSup;
        [Ignore]
        public bool ClockZeroSup
        {
            get => this._ClockZeroSup;
            set
            {
                if (value != this._ClockZeroSup)
                {
                    this._ClockZeroSup = value;
                    this.OnPropertyChanged(nameof(this.ClockZeroSup));
                }
            }
        }

        private bool _ClockSynchNTP;
        [Ignore]
        public bool ClockSynchNTP
        {
            get => this._ClockSynchNTP;
            set
            {
                if (value != this._ClockSynchNTP)
                {
                    this._ClockSynchNTP = value;
                    this.OnPropertyChanged(nameof(this.ClockSynchNTP));
                }
            }
        }

        #endregion

        #region T1 and T2 options
        /// <summary>
        /// The on-zero flags mirror bits of option byte 7 and are filled only by
        /// UpdateDisplayedOptions. As with the clock flags, setting them does not write back to
        /// OptionBits.
        /// </summary>
        private bool _Timer_OnZero_CountUp;
        [Ignore]
        public bool Timer_OnZero_CountUp
        {
            get => this._Timer_OnZero_CountUp;
            set
            {
                if (value != this._Timer_OnZero_CountUp)
                {
                    this._Timer_OnZero_CountUp = value;
                    this.OnPropertyChanged(nameof(this.Timer_OnZero_CountUp));
                }
            }
        }

        private bool _Timer_OnZero_Flash;
        [Ignore]
        public bool Timer_OnZero_Flash
        {
            get => this._Timer_OnZero_Flash;
            set
            {
                if (value != this._Timer_OnZero_Flash)
                {
                    this._Timer_OnZero_Flash = value;
                    this.OnPropertyChanged(nameof(this.Timer_OnZero_Flash));
                }
            }
        }

        private bool _Timer_OnZero_Reset;
        [Ignore]
        public bool Timer_OnZero_Reset
        {
            get => this._Timer_OnZero_Reset;
            set
            {
                if (value != this._Timer_OnZero_Reset)
                {
                    this._Timer_OnZero_Reset = value;
                    this.OnPropertyChanged(nameof(this.Timer_OnZero_Reset));
                }
            }
        }

        private bool _Timer_OnZero_Start;
        [Ignore]
        public bool Timer_OnZero_Start
        {
            get => this._Timer_OnZero_Start;
            set
            {
                if (value != this._Timer_OnZero_Start)
                {
                    this._Timer_OnZero_Start = value;
                    this.OnPropertyChanged(nameof(this.Timer_OnZero_Start));
                }
            }
        }

        private bool _Timer_OnZero_StartNT;
        [Ignore]
        public bool Timer_OnZero_StartNT
        {
            get => this._Timer_OnZero_StartNT;
            set
            {
                if (value != this._Timer_OnZero_StartNT)
                {
                    this._Timer_OnZero_StartNT = value;
                    this.OnPropertyChanged(nameof(this.Timer_OnZero_StartNT));
                }
            }
        }

        private bool _Timer_ZeroSup;
        [Ignore]
        public bool Timer_ZeroSup
        {
            get => this._Timer_ZeroSup;
            set
            {
                if (value != this._Timer_ZeroSup)
                {
                    this._Timer_ZeroSup = value;
                    this.OnPropertyChanged(nameof(this.Timer_ZeroSup));
                }
            }
        }
        #endregion T1 and T2 options

        // Daily Counter Unit count
        private int _unitCount;
        /// <summary>
        /// Setting this raises no notification of its own; it only rewrites UnitCountText.
        /// SetUnitCount and SetUnitCountAndTimer send the value as decimal text, and GetUnitCount
        /// fills it from the GUC reply.
        /// </summary>
        [Ignore]
        public int UnitCount
        {
            get => this._unitCount;
            set
            {
                if (this._unitCount != value)
                {
                    this._unitCount = value;
                    this.UnitCountText = this._unitCount.ToString();
                }
            }
        }


        /// <summary>
        /// Rebuilds every option-derived property from OptionBits, ChimeTimeList and TimerStatus.
        /// None of those caches raises notifications, so this has to run after they change.
        /// Enum-backed fields are cast to their enum and turned into spaced words by
        /// GenFunc.PrintEnumToStringWithSpaces. Setters that see an unchanged value raise nothing.
        /// </summary>
        public void UpdateDisplayedOptions()
        {
            this.BtnDebounceTimeText = this.OptionBits.BtnDebounceTime.ToString();
            // "T" is TimeSpan's constant format, so the culture has no effect on it. A chime time
            // of 1 h 30 min is shown as "01:30:00", and a stored day part would appear as a "d."
            // prefix.
            this.Chime1Text = this.ChimeTimeList[0].ToString("T", CultureInfo.CurrentCulture);
            this.Chime2Text = this.ChimeTimeList[1].ToString("T", CultureInfo.CurrentCulture);
            this.Chime3Text = this.ChimeTimeList[2].ToString("T", CultureInfo.CurrentCulture);
            this.Chime4Text = this.ChimeTimeList[3].ToString("T", CultureInfo.CurrentCulture);
            this.Chime5Text = this.ChimeTimeList[4].ToString("T", CultureInfo.CurrentCulture);
            this.Chime6Text = this.ChimeTimeList[5].ToString("T", CultureInfo.CurrentCulture);
            this.ClockIs24HRS = this.OptionBits.WallClock_Is24hr == 1;
            this.ClockUseDST = this.OptionBits.WallClock_UseDST == 1;
            this.ClockZeroSup = this.OptionBits.WallClock_ZeroSup == 1;
            this.ClockSynchNTP = this.OptionBits.WallClock_SynchNTP == 1;
            this.DisplaySizeText = GenFunc.PrintEnumToStringWithSpaces((DisplaySize)this.OptionBits.Display_Size);
            // The external chime byte is shown divided by ten and printed with the invariant
            // culture, so a stored 25 becomes "2.5" with a dot on any device locale.
            this.ExternalChimeDurationText = (this.OptionBits.Chime_ExtTime / 10d).ToString(CultureInfo.InvariantCulture);
            this.InputBtn1BehaviorText = GenFunc.PrintEnumToStringWithSpaces((btnInputState)this.OptionBits.Input1_IsCS);
            this.InputBtn1TypeText = GenFunc.PrintEnumToStringWithSpaces((btnInputType)this.OptionBits.Input1_IsNC);
            this.InputBtn2BehaviorText = GenFunc.PrintEnumToStringWithSpaces((btnInputState)this.OptionBits.Input2_IsCS);
            this.InputBtn2TypeText = GenFunc.PrintEnumToStringWithSpaces((btnInputType)this.OptionBits.Input2_IsNC);
            this.IntChimeCyclesText = GenFunc.PrintEnumToStringWithSpaces((InternalChimePlayCycle)this.OptionBits.Chime_IntCyc);
            this.IntChimeVolText = this.OptionBits.Chime_IntVol.ToString();
            this.IntervalUnitText = GenFunc.PrintEnumToStringWithSpaces((AdvancedintervalUnit)this.OptionBits.Timer_IntervalUnit);
            // IsInterval is true only when bit 0 of option byte 6 is 1, which is
            // TimeFormat.Interval.
            this.IsInterval = this.OptionBits.Timer_TimeFmt == TimeFormat.Interval;
            this.LargestTimeUnitText = GenFunc.PrintEnumToStringWithSpaces((DisplayRangeLock)this.OptionBits.Display_LTU);
            // ModeText comes from TimerStatus rather than OptionBits, so it reflects the last GSS
            // or GTS reply and not the options block.
            this.ModeText = GenFunc.PrintEnumToStringWithSpaces(this.TimerStatus.Mode);
            this.SmallestTimeUnitText = GenFunc.PrintEnumToStringWithSpaces((DisplayRangeLock)this.OptionBits.Display_STU);
            this.TimeFormatText = GenFunc.PrintEnumToStringWithSpaces((Enumerations.TimeFormat)this.OptionBits.Timer_TimeFmt);
            this.Timer_OnZero_Chime_Text = GenFunc.PrintEnumToStringWithSpaces((ChimeMode)this.OptionBits.Timer_OnZero_Chime);
            this.Timer_OnZero_CountUp = this.OptionBits.Timer_OnZero_CountUp == 1;
            this.Timer_OnZero_Flash = this.OptionBits.Timer_OnZero_Flash == 1;
            this.Timer_OnZero_Reset = this.OptionBits.Timer_OnZero_Reset == 1;
            this.Timer_OnZero_Start = this.OptionBits.Timer_OnZero_Start == 1;
            this.Timer_OnZero_StartNT = this.OptionBits.Timer_OnZero_StartNT == 1;
            this.Timer_ZeroSup = this.OptionBits.Timer_ZeroSup == 1;
        }
       

        private string _BtnDebounceTimeText;

        [Ignore]
        public string BtnDebounceTimeText
        {
            get => this._BtnDebounceTimeText;
            set
            {
                if (value != this._BtnDebounceTimeText)
                {
                    this._BtnDebounceTimeText = value;
                    this.OnPropertyChanged(nameof(this.BtnDebounceTimeText));
                }
            }
        }

        /// <summary>
        /// Unlike most of the text properties, the six chime texts carry no Ignore attribute.
        /// UpdateDisplayedOptions is the only place in this class that sets them.
        /// </summary>
        private string _Chime1Text;
        public string Chime1Text
        {
            get => this._Chime1Text;
            set
            {
                if (this._Chime1Text != value)
                {
                    this._Chime1Text = value;
                    this.OnPropertyChanged(nameof(this.Chime1Text));
                }
            }
        }

        private string _Chime2Text;
        public string Chime2Text
        {
            get => this._Chime2Text;
            set
            {
                if (this._Chime2Text != value)
                {
                    this._Chime2Text = value;
                    this.OnPropertyChanged(nameof(this.Chime2Text));
                }
            }
        }

        private string _Chime3Text;
        public string Chime3Text
        {
            get => this._Chime3Text;
            set
            {
                if (this._Chime3Text != value)
                {
                    this._Chime3Text = value;
                    this.OnPropertyChanged(nameof(this.Chime3Text));
                }
            }
        }

        private string _Chime4Text;
        public string Chime4Text
        {
            get => this._Chime4Text;
            set
            {
                if (this._Chime4Text != value)
                {
                    this._Chime4Text = value;
                    this.OnPropertyChanged(nameof(this.Chime4Text));
                }
            }
        }

        private string _Chime5Text;
        public string Chime5Text
        {
            get => this._Chime5Text;
            set
            {
                if (this._Chime5Text != value)
                {
                    this._Chime5Text = value;
                    this.OnPropertyChanged(nameof(this.Chime5Text));
                }
            }
        }

        private string _Chime6Text;
        public string Chime6Text
        {
            get => this._Chime6Text;
            set
            {
                if (this._Chime6Text != value)
                {
                    this._Chime6Text = value;
                    this.OnPropertyChanged(nameof(this.Chime6Text));
                }
            }
        }

        /// <summary>
        /// The regular expression inserts a space wherever a lowercase letter is followed by a
        /// capital, so the initial text reads "Two Digit" until options are loaded.
        /// </summary>
        private string _DisplaySizeText = Regex.Replace(DisplaySize.TwoDigit.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        [Ignore]
        public string DisplaySizeText
        {
            get => this._DisplaySizeText;
            set
            {
                if (value != this._DisplaySizeText)
                {
                    this._DisplaySizeText = value;
                    this.OnPropertyChanged(nameof(this.DisplaySizeText));
                }
            }
        }

        /// <summary>
        /// Shown until UpdateDisplayedOptions replaces it with the device's external chime time.
        /// </summary>
        private string _ExternalChimeDurationText = "0.0";
        [Ignore]
        public string ExternalChimeDurationText
        {
            get => this._ExternalChimeDurationText;
            set
            {
                if (value != this._ExternalChimeDurationText)
                {
                    this._ExternalChimeDurationText = value;
                    this.OnPropertyChanged(nameof(this.ExternalChimeDurationText));
                }
            }
        }

        private string _inputBtn1TypeText;
        [Ignore]
        public string InputBtn1TypeText
        {
            get => this._inputBtn1TypeText;
            set
            {
                if (this._inputBtn1TypeText != value)
                {
                    this._inputBtn1TypeText = value;
                    this.OnPropertyChanged(nameof(this.InputBtn1TypeText));
                }
            }
        }

        private string _InputBtn1BehaviorText;
        [Ignore]
        public string InputBtn1BehaviorText
        {
            get => this._InputBtn1BehaviorText;
            set
            {
                if (this._InputBtn1BehaviorText != value)
                {
                    this._InputBtn1BehaviorText = value;
                    this.OnPropertyChanged(nameof(this.InputBtn1BehaviorText));
                }
            }
        }

        /// <summary>
        /// Initial texts are built with the same spacing regex, so they read "Normally Closed" and
        /// "Momentary" before any options arrive.
        /// </summary>
        private string _InputBtn2TypeText = Regex.Replace(btnInputType.NormallyClosed.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        [Ignore]
        public string InputBtn2TypeText
        {
            get => this._InputBtn2TypeText;
            set
            {
                if (this._InputBtn2TypeText != value)
                {
                    this._InputBtn2TypeText = value;
                    this.OnPropertyChanged(nameof(this.InputBtn2TypeText));
                }
            }
        }

        private string _InputBtn2BehaviorText = Regex.Replace(btnInputState.Momentary.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        [Ignore]
        public string InputBtn2BehaviorText
        {
            get => this._InputBtn2BehaviorText;
            set
            {
                if (this._InputBtn2BehaviorText != value)
                {
                    this._InputBtn2BehaviorText = value;
                    this.OnPropertyChanged(nameof(this.InputBtn2BehaviorText));
                }
            }
        }

        private string _IntChimeCyclesText;
        [Ignore]
        public string IntChimeCyclesText
        {
            get => this._IntChimeCyclesText;
            set
            {
                if (this._IntChimeCyclesText != value)
                {
                    this._IntChimeCyclesText = value;
                    this.OnPropertyChanged(nameof(this.IntChimeCyclesText));
                }
            }
        }

        private string _IntChimeVolText;
        [Ignore]
        public string IntChimeVolText
        {
            get => this._IntChimeVolText;
            set
            {
                if (this._IntChimeVolText != value)
                {
                    this._IntChimeVolText = value;
                    this.OnPropertyChanged(nameof(this.IntChimeVolText));
                }
            }
        }

        private string _LargestTimeUnitText;
        [Ignore]
        public string LargestTimeUnitText
        {
            get => this._LargestTimeUnitText;
            set
            {
                if (value != this._LargestTimeUnitText)
                {
                    this._LargestTimeUnitText = value;
                    this.OnPropertyChanged(nameof(this.LargestTimeUnitText));
                }
            }
        }

        private string _ModeText;
        [Ignore]
        public string ModeText
        {
            get => this._ModeText;
            set
            {
                if (value != this._ModeText)
                {
                    this._ModeText = value;
                    this.OnPropertyChanged(nameof(this.ModeText));
                }
            }
        }

        private string _SmallestTimeUnitText;
        [Ignore]
        public string SmallestTimeUnitText
        {
            get => this._SmallestTimeUnitText;
            set
            {
                if (value != this._SmallestTimeUnitText)
                {
                    this._SmallestTimeUnitText = value;
                    this.OnPropertyChanged(nameof(this.SmallestTimeUnitText));
                }
            }
        }

        private string _TimeFormatText;
        [Ignore]
        public string TimeFormatText
        {
            get => this._TimeFormatText;
            set
            {
                if (value != this._TimeFormatText)
                {
                    this._TimeFormatText = value;
                    this.OnPropertyChanged(nameof(this.TimeFormatText));
                }
            }
        }

        private string _Timer_OnZero_Chime_Text;
        [Ignore]
        public string Timer_OnZero_Chime_Text
        {
            get => this._Timer_OnZero_Chime_Text;
            set
            {
                if (value != this._Timer_OnZero_Chime_Text)
                {
                    this._Timer_OnZero_Chime_Text = value;
                    this.OnPropertyChanged(nameof(this.Timer_OnZero_Chime_Text));
                }
            }
        }

        private string _UnitCountText;
        [Ignore]
        public string UnitCountText
        {
            get => this._UnitCountText;
            set
            {
                if (value != this._UnitCountText)
                {
                    this._UnitCountText = value;
                    this.OnPropertyChanged(nameof(this.UnitCountText));
                }
            }
        }

        #endregion

        #endregion

        #endregion

        #region cache variables stored in display list
        // offline cache parts of display object
        public List<TimeSpan> ChimeTimeList = new List<TimeSpan>(); // cache chime durations.
        /// <summary>
        /// LoadMissingSettings sets this to Update whenever it fills a missing MAC, name or SSID
        /// from the device, marking that persisted fields changed.
        /// </summary>
        public EnumUpdateAction UpdateAction;
        
        /// <summary>
        /// The last timer value read by GetCurrentTime, kept as a plain field with no change
        /// notification.
        /// </summary>
        public TimeSpan CurTime = TimeSpan.Zero;
        
        /// <summary>
        /// Index bytes stored exactly as received. GetServiceStatus sets both of them, and
        /// GetTimeIndex sets TimeIdx alone.
        /// </summary>
        public int OptionsIdx;
        public int TimeIdx;

        /// <summary>
        /// Holds exactly MAX_TIMERS entries created in the constructor, indexed by (int)TmrView, so
        /// T1 is 0 and T2 is 1.
        /// </summary>
        public List<TimerObj> TimerList;
        /// <summary>
        /// Bit-packed status byte read by GSS and GTS. SetTimerStatus sends its current value back,
        /// so callers change its fields first.
        /// </summary>
        public TMRSTAT TimerStatus;
        #endregion
        
        
        /// <summary>
        /// One socket helper per Display. SendMessages hands it each message's command name, framed
        /// bytes, address and attempt count.
        /// </summary>
        private MySocket _mysocket = new MySocket();
        /// <summary>
        /// Held for a whole SendMessages pass so that only one pass runs at a time. QueMessage and
        /// the timer look at CurrentCount to decide whether to start a pass now or leave it to a
        /// later timer tick.
        /// </summary>
        private SemaphoreSlim _sendMessageSemaphore;



        /// <summary>
        /// Both semaphores allow a single holder. The timer lists and the chime list are filled to
        /// their fixed sizes so that index access never goes out of range.
        /// </summary>
        public Display()
        {
            this._sendMessageSemaphore = new SemaphoreSlim(1, 1);
            this._queMessageSemaphore = new SemaphoreSlim(1, 1);
            this.TimerList = new List<TimerObj>();
            this.TimerStatus = new TMRSTAT();
            for (var i = 0 ; i < MAX_TIMERS ; i++)
            {
                this.TimerList.Add(new TimerObj());    
            }

            for (var i = 0 ; i < MAX_CHIMES ; i++)
            {
                this.ChimeTimeList.Add(TimeSpan.Zero);
            }

            // The send timer is created but not started. QueMessage starts it only while a pass is
            // already running, each tick then tries another pass, and SendMessages stops it once
            // the queue is empty.
            this._SendMessageTimer = new System.Timers.Timer(1000);
            this._SendMessageTimer.Elapsed += this.SendMessageTimer_Elapsed;
        }

        /// <summary>
        /// The finalizer passes false, and only the explicit Dispose path, which passes true,
        /// touches the managed timer.
        /// </summary>
        private void Dispose(bool IsOKtoDisposeManagedResources)
        {
            if (IsOKtoDisposeManagedResources)
            {
                if (this._SendMessageTimer != null)
                {
                    this._SendMessageTimer.Stop();
                    this._SendMessageTimer.Elapsed -= this.SendMessageTimer_Elapsed;
                    this._SendMessageTimer.Dispose();
                    this._SendMessageTimer = null;
                }
            }
        }

        ~Display()
        {
            this.Dispose(false);
        }


        #region message wrapper - adds reliability to TCP connections
        
        /// <summary>
        /// Counts every entry, including finished ones that no caller has removed yet.
        /// </summary>
        public int QuedMsgCount()
        {
            return this._MsgQue.Count;
        }

        /// <summary>
        /// Counts messages still WaitingToSend or Sending that were queued more than 2 seconds ago.
        /// One queued 3 s ago and still waiting counts; a Completed or Faulted one of any age does
        /// not.
        /// </summary>
        public int QuedMsgsOld()
        {
            return this._MsgQue.Count(o => o.Value.State != MessageState.Faulted && o.Value.State != MessageState.Completed && (DateTime.Now - o.Value.CreatedTimeStamp).TotalSeconds > 2);
        }

        /// <summary>
        /// Text arguments are sent as UTF-8. A null args sends the command with an empty argument
        /// block instead of failing.
        /// </summary>
        public Task<int> QueMessage(string Cmd, string args, MessagePriority pri, Action<MsgWrapper> callback = null)
        {
            if (args != null)
            {
                var argbytes = Encoding.UTF8.GetBytes(args);
                return this.QueMessage(Cmd, argbytes, pri, callback);
            }

            return this.QueMessage(Cmd, new byte[0], pri, callback);
        }

        private SemaphoreSlim _queMessageSemaphore;

        /// <summary>
        /// Returns the new message ID (0 or more) or a negative code: -1 when no IP is set, -2 when
        /// a duplicate is still pending, and -3 when the ID is already taken. It never waits for a
        /// reply; it only makes sure a send pass is running or scheduled.
        /// </summary>
        private async Task<int> QueMessage(string Cmd, byte[] argbytes, MessagePriority pri, Action<MsgWrapper> callback = null)
        {
            var IgnoreDuplicate = false;
            // A PIN that does not parse leaves pin1 at 0, so the frame carries two zero PIN bytes.
            int.TryParse(this._pin, out var pin1);
            var cmdbytes = Encoding.UTF8.GetBytes(Cmd);
            if (string.IsNullOrEmpty(this._IP))
            {
                return -1;
            }

            int CmdAttempts;
            // Priority sets how many attempts TCPcommand gets: Polling 1, FastPing 2, Standard 10,
            // Critical 20, and any other value 1. Only the single-attempt cases skip duplicates,
            // so a repeated poll is refused while an identical one is still pending.
            switch (pri)
            {
                case MessagePriority.Polling:
                    IgnoreDuplicate = true;
                    CmdAttempts = 1;
                    break;
                case MessagePriority.FastPing:
                    CmdAttempts = 2;
                    break;
                case MessagePriority.Standard:
                    CmdAttempts = 10;
                    break;
                case MessagePriority.Critical:
                    CmdAttempts = 20;
                    break;
                default:
                    IgnoreDuplicate = true;
                    CmdAttempts = 1;
                    break;
            }

            // The command and argument bytes are joined before framing. For "GT1" with no
            // arguments this gives 3 bytes, which CmdWrap turns into a 6-byte frame.
            var CompleteMsgList = new List<byte[]>
            {
                cmdbytes,
                argbytes
            };

            var CompleteMessageBytes = GenFunc.JoinArrays(CompleteMsgList);
            var fullMessageBytes = Display.CmdWrap(CompleteMessageBytes, pin1);
            int msgid;
            try
            {
                // Holding the semaphore makes the duplicate check, the add and the ID increment
                // one step, so two callers can neither get the same ID nor both pass the duplicate
                // check.
                await this._queMessageSemaphore.WaitAsync();
                msgid = this._MsgID;
                var IsDuplicate = false;
                if (IgnoreDuplicate)
                {
                    // Duplicates are compared on the framed bytes, PIN included. A matching
                    // Faulted message still counts as pending; only Completed ones are ignored.
                    IsDuplicate = this._MsgQue.Any(o => GenFunc.CompareByteArrays(o.Value.MsgBytes, fullMessageBytes) && o.Value.State != MessageState.Completed);
                }

                if (IsDuplicate)
                {
                    // The return inside try still runs the finally, so the semaphore is released
                    // on every exit path.
                    return -2;
                }

                TaskCompletionSource<byte[]> tcsRetVal = null;
                // Without a callback the caller waits on a TaskCompletionSource. With a callback
                // no TCS is created, and SendMessages invokes the callback and removes the entry
                // itself.
                if (callback == null)
                {
                    tcsRetVal = new TaskCompletionSource<byte[]>();
                }

                if (!this._MsgQue.TryAdd(msgid, new MsgWrapper
                {
                    CmdName = Cmd,
                    MsgBytes = fullMessageBytes,
                    Tries = CmdAttempts,
                    CreatedTimeStamp = DateTime.Now,
                    State = MessageState.WaitingToSend,
                    CallBackHandler = callback,
                    TCS = tcsRetVal
                }))
                {
                    return -3;
                }

                // The ID advances only after a successful add, so refused messages do not use up
                // IDs.
                this._MsgID++;
            }
            finally
            {
                this._queMessageSemaphore.Release();
            }

            // If no pass holds the send semaphore, one is started on the thread pool without being
            // awaited. Otherwise the one-second timer is started so that the new message is picked
            // up after the running pass ends.
            if (this._sendMessageSemaphore.CurrentCount > 0)
            {
                Task.Run(async () => { await this.SendMessages(); });
            }
            else
            {
                if (!this._SendMessageTimer.Enabled)
                {
                    this._SendMessageTimer.Start();
                }
            }

            return msgid;
        }

        /// <summary>
        /// Drives retries of SendMessages while a pass is busy; it is set to null once disposed.
        /// </summary>
        private System.Timers.Timer _SendMessageTimer;

        /// <summary>
        /// Returns at once while a pass holds the semaphore; otherwise it runs one pass.
        /// SendMessages prints its own exceptions, so it does not rethrow into this async void
        /// handler.
        /// </summary>
        private async void SendMessageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (this._sendMessageSemaphore.CurrentCount == 0)
            {
                return;
            }

            await this.SendMessages();
        }

        /// <summary>
        /// message sending and receiving tasks
        /// </summary>
        /// <returns></returns>
        private async Task SendMessages()
        {
            // Sends every message that is waiting, one after another, and expires stale entries.
            // The semaphore stays held until the finally below, or until the early release when
            // there is no address, so passes never overlap.
            await this._sendMessageSemaphore.WaitAsync();
            if (string.IsNullOrEmpty(this._IP))
            {
                // With no address nothing can be sent, so the queue is dropped and the timer
                // stopped. The release has to happen here because this return lies outside the
                // try.
                this._MsgQue.Clear();
                this._SendMessageTimer.Stop();
                this._sendMessageSemaphore.Release();
                return;
            }

            try
            {
                // ConcurrentDictionary allows enumerating while entries are added or removed. A
                // message added during the pass may or may not be seen, and a later timer tick
                // covers the rest.
                foreach (var kv in this._MsgQue)
                {
                    var mw = kv.Value;
                    switch (mw.State)
                    {
                        // Each send is awaited before the next entry is looked at, so messages
                        // reach the device strictly one at a time.
                        case MessageState.WaitingToSend:
                            mw.State = MessageState.Sending;
                            try
                            {
                                // An exception from TCPcommand, or from CmdUnwrap on a PIN,
                                // command or syntax error, is caught below and marks the message
                                // Faulted with no reply.
                                var rawreply = await this._mysocket.TCPcommand(mw.CmdName, mw.MsgBytes, this._IP, mw.Tries);

                                mw.ReplyBytes = Display.CmdUnwrap(mw.CmdName, rawreply);
                                mw.State = MessageState.Completed;
                            }
                            catch (Exception)
                            {
                                mw.ReplyBytes = null;
                                mw.State = MessageState.Faulted;
                            }

                            // A null reply counts as a failure even when the state is Completed,
                            // which happens when CmdUnwrap gets fewer than 5 bytes. The empty
                            // array returned for a length mismatch counts as a success and resets
                            // the counter.
                            if (mw.ReplyBytes == null)
                            {
                                this.FailedMsgCount++;
                            }
                            else
                            {
                                this.FailedMsgCount = 0;
                            }

                            await Task.Delay(1);
                            // Completing the TCS releases the awaiting caller with the reply or
                            // null. TrySetResult does nothing if the IP setter already completed
                            // this TCS.
                            mw.TCS?.TrySetResult(mw.ReplyBytes);
                            // Callback messages are removed right after their callback. TCS
                            // messages stay Completed or Faulted until RemoveMessage or the
                            // five-minute expiry removes them.
                            if (mw.CallBackHandler != null)
                            {
                                mw.CallBackHandler?.Invoke(mw);
                                this._MsgQue.TryRemove(kv.Key, out _);
                            }

                            await Task.Delay(1);
                            break;

                        default:
                            // Entries in any other state (Sending, Completed, Faulted) are kept
                            // for 5 minutes after they were queued and removed after that. Either
                            // way the loop moves on to the next entry, since break only leaves the
                            // switch.
                            if ((DateTime.Now - mw.CreatedTimeStamp) <= TimeSpan.FromMinutes(5) || this._MsgQue.TryRemove(kv.Key, out _))
                            {
                                continue;
                            }

                            break;
                    }
                }

                // The timer stops only when nothing at all remains, so finished entries that their
                // callers have not yet removed keep it ticking.
                if (this._MsgQue.IsEmpty && this._SendMessageTimer.Enabled)
                {
                    this._SendMessageTimer.Stop();
                }
            }
            catch (Exception smx)
            {
                // Errors from a pass are printed and not rethrown, and the finally releases the
                // semaphore either way.
                Console.WriteLine(smx);
            }
            finally
            {
                this._sendMessageSemaphore.Release();
            }
        }

        /// <summary>
        /// Removes only finished messages. A negative ID (a QueMessage error code) or an unknown ID
        /// is ignored, and a message still waiting or sending stays queued with an info log.
        /// </summary>
        public void RemoveMessage(int msgid)
        {
            if (msgid < 0)
            {
                return;
            }

            if (!this._MsgQue.TryGetValue(msgid, out var mw))
            {
                return;
            }

            if (mw.State == MessageState.Completed || mw.State == MessageState.Faulted)
            {
                this._MsgQue.TryRemove(msgid, out _);
                return;
            }

            DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogInfo($"id={msgid} Unable to remove message as it has not yet completed");
        }

        /// <summary>
        /// Returns an empty array for a negative ID or an ID no longer queued, and the TCS task for
        /// normal messages, which yields null on failure or when the address changed. For callback
        /// messages it blocks the calling thread in 100 ms steps until the state is final.
        /// </summary>
        public Task<byte[]> MessageWaitForReplyAsync(int msgid)
        {
            if (msgid < 0)
            {
                return Task.FromResult(new byte[0]);
            }

            // The ContainsKey test exists to log the miss. TryGetValue is checked again because
            // another thread may remove the entry in between.
            if (!this._MsgQue.ContainsKey(msgid))
            {
                DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogInfo($"id={msgid} MessageWaitForReplyAsync() ID not found. Did it expire?");
                return Task.FromResult(new byte[0]);
            }


            if (!this._MsgQue.TryGetValue(msgid, out var mw))
            {
                return Task.FromResult(new byte[0]);
            }

            if (mw.TCS != null)
            {
                return mw.TCS.Task;
            }

            while (mw.State != MessageState.Completed && mw.State != MessageState.Faulted)
            {
                Thread.Sleep(100);
            }

            return Task.FromResult(mw.ReplyBytes);
        }


        #endregion

        #region CMD Wrap and unwrap with checks. Throws Exception

        /// <summary>
        /// Frame layout: byte 0 is the total length including the three header bytes, bytes 1-2
        /// carry the PIN, and the command and arguments follow. Example: PIN 507 with "GT1" gives
        /// [6, 5, 7, 'G', 'T', '1']. The length is cast to a byte, so a total above 255 keeps only
        /// its low 8 bits.
        /// </summary>
        public static byte[] CmdWrap(byte[] CmdBytes1, int pin1)
        {
            var iTotalMsgLen = 3 + CmdBytes1.Length;
            var newCmdBytes = new byte[iTotalMsgLen];
            newCmdBytes[0] = (byte)iTotalMsgLen;
            // The PIN is split into hundreds and remainder, so a four-digit PIN becomes its two
            // digit pairs: 507 gives 5 and 7, the same pairs SetPin sends when it changes the PIN.
            newCmdBytes[1] = (byte)Math.DivRem(pin1, 100, out var remainder);
            newCmdBytes[2] = (byte)remainder;
            Buffer.BlockCopy(CmdBytes1, 0, newCmdBytes, 3, CmdBytes1.Length);
            return newCmdBytes;
        }

        /// <summary>
        /// Checks a reply frame and returns the payload after the echoed command. It gives null
        /// when the reply has fewer than 5 bytes and an empty array when the first byte does not
        /// equal the reply length. Device error codes and a command echo that does not match throw,
        /// and SendMessages turns that into a Faulted message.
        /// </summary>
        public static byte[] CmdUnwrap(string CmdName, byte[] RawReplyBytes)
        {
            var CmdBytes = Encoding.UTF8.GetBytes(CmdName);
            var CmdLength = CmdBytes.Length;
            if (RawReplyBytes.Length < 5)
            {
                return null;
            }

            if (RawReplyBytes[0] != RawReplyBytes.Length)
            {
                GenFunc.WriteConsoleMsg($"Command {CmdName}: Wrong reply length. Expected '{RawReplyBytes[0]}' got '{RawReplyBytes.Length}'");
                return new byte[0];
            }

           
            // The body starts at offset 1, after the length byte that was just checked.
            var ReplyBody = GenFunc.ByteArray_SubBytes(RawReplyBytes, 1, 0);

            // A 4-byte body whose fourth byte is 100 to 103 is a device error reply and throws.
            // Any other fourth byte falls through to the normal command check.
            if (ReplyBody.Length == 4)
            {
                switch (ReplyBody[3])
                {
                    case 100:
                        throw new Exception($"TCPCmd Error: Invalid Pin");
                    case 101:
                        throw new Exception($"TCPCmd Error: Bad Cmd A");
                    case 102:
                        throw new Exception($"TCPCmd Error: Bad Cmd B");
                    case 103:
                        throw new Exception($"TCPCmd Error: Syntax Error");
                }
            }

            // The echo has to match the full command name; failing that, a match on its first
            // three bytes is accepted and only three bytes are stripped. For "?M_MODL" a body
            // starting "?M_" and then data passes, with the payload taken from body byte 3.
            if (!GenFunc.CompareByteArrays(CmdBytes, ReplyBody, CmdLength))
            {
                if (!GenFunc.CompareByteArrays(CmdBytes, ReplyBody, 3))
                {
                    throw new Exception($"TCPCmd Error: Command {CmdName}: reply doesn't match '{Encoding.UTF8.GetString(RawReplyBytes)}'");
                }

                CmdLength = 3;
            }

            return GenFunc.ByteArray_SubBytes(ReplyBody, CmdLength, 0);
        }

        #endregion

        #region conversion utilities

        /// <summary>
        /// Splits a span into whole seconds and hundredths, the form the device uses for timer
        /// values: 90.456 s gives 90 and 45. Days are folded into the seconds, and anything below
        /// 10 ms is dropped.
        /// </summary>
        private void Convert_TimeSpan_to_MFTM(in TimeSpan ts, out int sec, out short hs)
        {
            sec = (int)ts.TotalSeconds;
            hs = (short)(ts.Milliseconds / 10);
        }
        /// <summary>
        /// Days are dropped and each field is cast to a byte, so 1 day 02:03:04 is written as 4, 3,
        /// 2.
        /// </summary>
        private void Convert_TimeSpan_to_TimeStructBytes(in TimeSpan ts, byte[] buf, int offset)
        {
            if (buf == null)
            {
                return;
            }
            buf[offset] = (byte)ts.Seconds; //custom struct on firmware is A, s, m, h but default timespan is h,m,s
            buf[offset+1] = (byte)ts.Minutes;
            buf[offset+2] = (byte)ts.Hours;
        }
        
        /// <summary>
        /// The inverse of Convert_TimeSpan_to_MFTM: 90 and 45 give 90.45 s.
        /// </summary>
        private TimeSpan Convert_MFTM_to_TimeSpan(in int sec, in short hs )
        {
            return TimeSpan.FromSeconds(sec) + TimeSpan.FromMilliseconds(10 * hs);
        }

        /// <summary>
        /// Each field is a full byte added as its unit, so values past the normal range still add
        /// up: 70 in the seconds byte reads as 1 min 10 s.
        /// </summary>
        private TimeSpan Convert_TimeStructBytes_To_TimeSpan(in byte[] b, int offset )
        {
           return  TimeSpan.FromSeconds(b[offset]) + TimeSpan.FromMinutes(b[offset+1]) + TimeSpan.FromHours(b[offset+2]);
           
        }
        #endregion

        #region Send individual commands and handle replies from Valmezo Displays

        /// <summary>
        /// The GMF reply is a fixed 30-byte record: chimes 1-3 at 0, 3 and 6, the T1 reload time as
        /// Int32 seconds at 9 and Int16 hundredths at 13, chimes 4-6 at 15, 18 and 21, and the T2
        /// reload time at 24 and 28. Shorter replies, including the empty array from a failed
        /// command, return false and leave the caches untouched.
        /// </summary>
        public async Task<bool> GetChimeandReloadTimes(MessagePriority pri)
        {
            var rb = await this.CmdGetReplyBytesAsyncIgnoreErrors("GMF", "", pri);

            if (rb == null || rb.Length < 30)
            {
                return false;
            }
            this.ChimeTimeList[0] = this.Convert_TimeStructBytes_To_TimeSpan(in rb, 0);
            this.ChimeTimeList[1] = this.Convert_TimeStructBytes_To_TimeSpan(in rb, 3);
            this.ChimeTimeList[2] = this.Convert_TimeStructBytes_To_TimeSpan(in rb, 6);
                
            
            var sec = BitConverter.ToInt32(rb, 9);
            var hs = BitConverter.ToInt16(rb, 13);
            this.TimerList[0].ReloadTime = this.Convert_MFTM_to_TimeSpan(sec, hs);

            this.ChimeTimeList[3] = this.Convert_TimeStructBytes_To_TimeSpan(in rb, 15);
            this.ChimeTimeList[4] = this.Convert_TimeStructBytes_To_TimeSpan(in rb, 18);
            this.ChimeTimeList[5] = this.Convert_TimeStructBytes_To_TimeSpan(in rb, 21);
            
            sec =  BitConverter.ToInt32(rb, 24);
            hs = BitConverter.ToInt16(rb, 28);
            this.TimerList[1].ReloadTime = this.Convert_MFTM_to_TimeSpan(sec, hs);
                
                 
            
            // The reload times were written into TimerList directly, bypassing the T1 and T2
            // reload setters, so their texts are regenerated here. The chime texts are not, and
            // keep their old values until UpdateDisplayedOptions runs.
            this.UpdateT1ReloadTimeText();
            this.UpdateT2ReloadTimeText();
            return true;

        }

        /// <summary>
        /// The GO reply is a count byte followed by the option bytes, so the expected form is 17
        /// bytes, [16, b0..b15]. A count larger than the reply length returns false. A count other
        /// than 16 makes the bytevalue setter throw, and that exception is not caught here.
        /// </summary>
        public async Task<bool> GetOptions(MessagePriority pri = MessagePriority.Critical)
        {
            var rb = await this.CmdGetReplyBytesAsyncIgnoreErrors("GO ", "", pri);

            if (rb == null || rb.Length < 17)
            {
                return false;
            }

            var bytecount = rb[0];
            if (rb.Length < bytecount)
            {
                return false;
            }

            var bytes2 = new byte[bytecount];
            Buffer.BlockCopy(rb, 1, bytes2, 0, bytecount);
            // Writing bytevalue does not refresh the option texts; UpdateDisplayedOptions has to
            // be called afterwards.
            this.OptionBits.bytevalue = bytes2;
            return true;
        }

        /// <summary>
        /// The GV reply is split at each 'r' into model and version: "AB12r107" gives model "AB12"
        /// and firmware 107. A version that does not parse sets Firmware to 0.
        /// </summary>
        public async Task<bool> GetProdModelVersion(MessagePriority pri = MessagePriority.Standard)
        {
            var sr = await this.CmdGetReplyStringAsyncIgnoreErrors("GV ", "", pri);
            // Errors come back from CmdGetReplyStringAsyncIgnoreErrors as an empty string, which
            // fails this length test.
            if (sr.Length < 6)
            {
                return false;
            }

            var sl = sr.Split('r');
            if (sl.Length < 2)
            {
                GenFunc.WriteConsoleMsg("Failed to parse model and version");
                return false;
            }
                
                this.ProdModel = sl[0];
                int.TryParse(sl[1], out var i2);
                this.Firmware = i2;
                return true;
        }

        /// <summary>
        /// The GRT reply is decimal text counting seconds. "3600" becomes one hour, and the clock
        /// text is refreshed from it.
        /// </summary>
        public async Task<bool> GetRealTimeClock(MessagePriority pri)
        {
            var tr = await this.CmdGetReplyStringAsyncIgnoreErrors("GRT", "", pri);
            if (tr.Length < 1)
            {
                return false;
            }
                
            if (!int.TryParse(tr, out var n1))
            {
                return false;
            }
                
            this.RealTimeClockTime = this.Convert_MFTM_to_TimeSpan(n1, 0);
            this.UpdateClockTimeText();
            return true;
        }

        /// <summary>
        /// The first three payload bytes are the status byte, the time index and the options index.
        /// The focus flags follow the timer view held in the status byte.
        /// </summary>
        public async Task<bool> GetServiceStatus(MessagePriority pri)
        {
            var rb = await this.CmdGetReplyBytesAsyncIgnoreErrors("GSS", "", pri);
            if (rb == null || rb.Length < 3)
            {
                return false;
            }
                
            this.TimerStatus.value = rb[0];
            this.TimeIdx = rb[1];
            this.OptionsIdx = rb[2];
            this.IsT1Focused = this.TimerStatus.ViewTmr == TmrView.T1;
            this.IsT2Focused = this.TimerStatus.ViewTmr == TmrView.T2;
            return true;
        }

        /// <summary>
        /// Reads the 7-byte timer record: Int32 seconds, Int16 hundredths and one run-flags byte,
        /// the same layout SetTimer sends. The TmrView value also serves as the TimerList index.
        /// </summary>
        public async Task<bool> GetTimer(TmrView SelectedTimer, MessagePriority pri)
        {
            var cmd = SelectedTimer == TmrView.T1 ? "GT1" : "GT2";
            var TO = this.TimerList[(int)SelectedTimer];
            var rb = await this.CmdGetReplyBytesAsyncIgnoreErrors(cmd, "", pri);
            if (rb == null || rb.Length < 7)
            {
                return false;
            }

            var sec = BitConverter.ToInt32(rb, 0);
            var hs = BitConverter.ToInt16(rb, 4);
            
            TO.Time = this.Convert_MFTM_to_TimeSpan(sec, hs);
                
            // The run flags drive the running and count-up indicators. The time text itself is not
            // refreshed here; that is done by UpdateT1TimeText or UpdateT2TimeText.
            TO.RunFlags.value = rb[6];
            if (SelectedTimer == TmrView.T1)
            {
                this.IsT1Running = TO.RunFlags.IsRunning == 1;
                this.UpdateT1ArrowDirection();
            }
            else
            {
                this.IsT2Running = TO.RunFlags.IsRunning == 1;
                this.UpdateT2ArrowDirection();
            }

            return true;
        }

        /// <summary>
        /// Uses the same seconds-and-hundredths encoding as GetTimer, without a flags byte, and
        /// stores the result only in CurTime.
        /// </summary>
        public async Task<bool> GetCurrentTime()
        {
            var rb = await this.CmdGetReplyBytesAsyncIgnoreErrors("GTC", "", MessagePriority.Standard);
            if (rb == null || rb.Length < 6)
            {
                return false;
            }

            var sec = BitConverter.ToInt32(rb, 0);                
            var hs = BitConverter.ToInt16(rb, 4);
            this.CurTime = TimeSpan.FromSeconds(sec) + TimeSpan.FromMilliseconds(10 * hs);
            return true;
        }

        public async Task<bool> GetTimeIndex()
        {
            var rb = await this.CmdGetReplyBytesAsyncIgnoreErrors("GTI", "", MessagePriority.Standard);
            if (rb == null || rb.Length < 1)
            {
                return false;
            }

            this.TimeIdx = rb[0];
            return true;
        }

        /// <summary>
        /// Like GetServiceStatus, but reads only the status byte and leaves both indices unchanged.
        /// </summary>
        public async Task<bool> GetTimerStatus(MessagePriority pri)
        {
            var rb = await this.CmdGetReplyBytesAsyncIgnoreErrors("GTS", "", pri);
            if (rb == null || rb.Length < 1)
            {
                return false;
            }
                
            this.TimerStatus.value = rb[0];
            this.IsT1Focused = this.TimerStatus.ViewTmr == TmrView.T1;
            this.IsT2Focused = this.TimerStatus.ViewTmr == TmrView.T2;
            return true;
        }

        /// <summary>
        /// Parses the decimal text reply. An empty or non-numeric reply returns false and leaves
        /// UnitCount unchanged.
        /// </summary>
        public async Task<bool> GetUnitCount(MessagePriority pri)
        {
            var tr = await this.CmdGetReplyStringAsyncIgnoreErrors("GUC", "", pri);
            if (tr.Length < 1)
            {
                return false;
            }

            if (!int.TryParse(tr, out var n1))
            {
                return false;
            }
                
            this.UnitCount = n1;
            return true;
        }

        /// <summary>
        /// Each of these operation commands sends an empty argument and reports success when the
        /// reply payload starts with 1 or '1'.
        /// </summary>
        public async Task<bool> TriggerChime()
        {
            return await this.CmdSetStringAsync("OCM", "", MessagePriority.Standard);
        }

        /// <summary>
        /// Reboot and factory reset use FastPing, which gives two attempts instead of the ten that
        /// Standard allows.
        /// </summary>
        public async Task<bool> RebootHardware()
        {
            return await this.CmdSetStrAsyncIgnoreErrors("ORB", "", MessagePriority.FastPing);
        }

        public async Task<bool> ResetToFactoryDefaults()
        {
            return await this.CmdSetStrAsyncIgnoreErrors("ORF", "", MessagePriority.FastPing);
        }

        public async Task<bool> SaveSettingsTCP()
        {
            return await this.CmdSetStrAsyncIgnoreErrors("OSE", "", MessagePriority.Standard);
        }

        public Task<bool> UpdateFirmware()
        {
            return this.CmdSetStrAsyncIgnoreErrors("OTA", "", MessagePriority.Standard);
        }

        /// <summary>
        /// The value is clamped to the range 1 to 101 before it is sent as one byte, so 0 becomes 1
        /// and 150 becomes 101.
        /// </summary>
        public async Task<bool> SetDisplayBrightness(int PercentBright)
        {
            PercentBright = PercentBright < 1 ? 1 : PercentBright;
            PercentBright = PercentBright > 101 ? 101 : PercentBright;
            return await this.CmdSetBytesAsync("SB", new[] { (byte)PercentBright }, MessagePriority.Standard);
        }

        /// <summary>
        /// Sends the SCDopts bit field as a single byte; bits above bit 7 are lost in the cast.
        /// </summary>
        public async Task<bool> SetMinusColonDecimal(SCDopts opt)
        {
            return await this.CmdSetBytesAsync("SCD", new[] { (byte)opt.value }, MessagePriority.Standard);
        }

        /// <summary>
        /// Builds the 30-byte GMF/SMF record from six chime times (CTL) and two reload times (RTL),
        /// so both lists need at least that many entries. The local caches are updated before the
        /// send and keep the new values even if the device rejects it.
        /// </summary>
        public async Task<bool> SetChimeandReloadTimes(List<TimeSpan> CTL, List<TimeSpan> RTL)
        {
            var buf2 =new byte[30];
            TimeSpan t1 = CTL[0];
            this.Convert_TimeSpan_to_TimeStructBytes(in t1, buf2, 0);
            t1 = CTL[1];
            this.Convert_TimeSpan_to_TimeStructBytes(in t1, buf2, 3);
            t1 = CTL[2];
            this.Convert_TimeSpan_to_TimeStructBytes(in t1, buf2, 6);
            t1 = RTL[0];
            // The T1 reload time fills bytes 9-12 with seconds and bytes 13-14 with hundredths,
            // copied byte by byte in BitConverter's host order.
            this.Convert_TimeSpan_to_MFTM(in t1, out var si1, out var i1);
            var bytes = BitConverter.GetBytes(si1);
            buf2[9] = bytes[0];
            buf2[10] = bytes[1];
            buf2[11] = bytes[2];
            buf2[12] = bytes[3];            
            bytes = BitConverter.GetBytes(i1);
            buf2[13] = bytes[0];
            buf2[14] = bytes[1];
            
            t1 = CTL[3];
            this.Convert_TimeSpan_to_TimeStructBytes(in t1, buf2, 15);
            t1 = CTL[4];
            this.Convert_TimeSpan_to_TimeStructBytes(in t1, buf2, 18);
            t1 = CTL[5];
            this.Convert_TimeSpan_to_TimeStructBytes(in t1, buf2, 21);
            t1 = RTL[1];
            this.Convert_TimeSpan_to_MFTM(in t1, out  si1, out i1);
            bytes = BitConverter.GetBytes(si1);
            buf2[24] = bytes[0];
            buf2[25] = bytes[1];
            buf2[26] = bytes[2];
            buf2[27] = bytes[3];            
            bytes = BitConverter.GetBytes(i1);
            buf2[28] = bytes[0];
            buf2[29] = bytes[1];
            
            // updata displayobj tracking vars
            this.ChimeTimeList[0] = CTL[0];
            // Chime entries replace the cached list values without raising notifications, so the
            // chime texts keep their old values until UpdateDisplayedOptions runs.
            this.ChimeTimeList[1] = CTL[1];
            this.ChimeTimeList[2] = CTL[2];
            this.ChimeTimeList[3] = CTL[3];
            this.ChimeTimeList[4] = CTL[4];
            this.ChimeTimeList[5] = CTL[5];
            // These writes bypass the T1 and T2 reload setters, so no notification is raised and
            // the reload texts are not regenerated here.
            this.TimerList[0].ReloadTime = RTL[0];
            this.TimerList[1].ReloadTime = RTL[1];
            
            // Critical priority gives this send 20 attempts.
            return await this.CmdSetBytesAsync("SMF", buf2, MessagePriority.Critical);
        }

        /// <summary>
        /// Stores the new bytes locally before sending. Any exception, including a wrong length
        /// from the second bytevalue write, is printed and reported as false, by which point the
        /// local options may already hold the new bytes.
        /// </summary>
        public async Task<bool> SetOptions(byte[] optionBytes)
        {
            try
            {
                // The OptionBytes setter already copies into OptionBits and swallows a wrong
                // length; the next line repeats the copy but lets that error reach the catch
                // below.
                this.OptionBytes = optionBytes;
                this.OptionBits.bytevalue = optionBytes;
                return await this.CmdSetBytesAsync("SO ", optionBytes, MessagePriority.Critical);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        /// <summary>
        /// Expects four digits: "0507" is sent as the bytes 5 and 7. Fewer than four characters or
        /// non-digits throw before anything is queued. Pin changes locally only after the device
        /// accepts, since every later frame is built with it.
        /// </summary>
        public async Task<bool> SetPin(string NewPin)
        {
            var NewPinBytes = new byte[2];
            NewPinBytes[0] = (byte)Convert.ToInt32(NewPin.Substring(0, 2));
            NewPinBytes[1] = (byte)Convert.ToInt32(NewPin.Substring(2, 2));
            var ret = await this.CmdSetBytesAsync("SP ", NewPinBytes, MessagePriority.Standard);
            if (ret)
            {
                this.Pin = NewPin;
            }

            return ret;
        }

        public async Task<bool> SetRaster(byte raster)
        {
            var bytes = new byte[1];
            bytes[0] = raster;
            return await this.CmdSetBytesAsync("SR", bytes, MessagePriority.Standard);
        }

        /// <summary>
        /// Sends the seconds as a 4-byte unsigned value in host byte order, with any fraction
        /// truncated. The local clock changes only on success, but the clock text is refreshed
        /// either way.
        /// </summary>
        public async Task<bool> SetRealTimeClock(double ElapsedSecondsSince1970)
        {
            var bytes = BitConverter.GetBytes((uint)ElapsedSecondsSince1970);
            var retval = await this.CmdSetBytesAsync("SRT", bytes, MessagePriority.Standard);
            if (retval)
            {
                this.RealTimeClockTime = TimeSpan.FromSeconds((uint)ElapsedSecondsSince1970);
            }
            this.UpdateClockTimeText();
            return retval;
        }

        /// <summary>
        /// Sends the new time together with the timer's cached run flags in the 7-byte GetTimer
        /// layout. NewTime is not stored in TimerList; the indicators are refreshed from the cached
        /// flags before the send.
        /// </summary>
        public async Task<bool> SetTimer(TmrView tmr, TimeSpan NewTime)
        {
            var fbuf = new List<byte[]>();

            var tobuf = new byte[1];
            var ot = this.TimerList[(int)tmr];
            this.Convert_TimeSpan_to_MFTM(in NewTime, out var sec, out var hs);
            var secbytes = BitConverter.GetBytes(sec);
            var hsbytes = BitConverter.GetBytes(hs);
            tobuf[0] = (byte)ot.RunFlags.value;
            fbuf.Add(secbytes);
            fbuf.Add(hsbytes);
            fbuf.Add(tobuf);
            var buf = GenFunc.JoinArrays(fbuf);
            if (tmr == TmrView.T1)
            {
                this.IsT1Running = ot.RunFlags.IsRunning == 1;
                this.UpdateT1ArrowDirection();
            }
            else
            {
                this.IsT2Running = ot.RunFlags.IsRunning == 1;
                this.UpdateT2ArrowDirection();
            }

            var cmd = tmr == TmrView.T1 ? "ST1" : "ST2";
            return await this.CmdSetBytesAsync(cmd, buf, MessagePriority.Standard);
        }

        /// <summary>
        /// The first byte is the ASCII digit '1' or '2' naming the timer, the second the event
        /// flags. T2 with only EventStart set gives ['2', 1].
        /// </summary>
        public async Task<bool> SetTimerEvent(TmrView tmr, TimerEventFlags TE)
        {
            var buf = new byte[2];
            buf[0] = (byte)(tmr == TmrView.T1 ? '1' : '2');
            buf[1] = (byte)TE.value;
            return await this.CmdSetBytesAsync("STE", buf, MessagePriority.Standard);
        }

        /// <summary>
        /// Sends the cached status byte, so callers set the TimerStatus fields before calling this.
        /// </summary>
        public async Task<bool> SetTimerStatus()
        {
            return await this.CmdSetBytesAsync("STS", new[] { (byte)this.TimerStatus.value }, MessagePriority.Critical);
        }

        /// <summary>
        /// The payload is the count as decimal ASCII followed by a zero byte, so 42 is sent as '4',
        /// '2', 0.
        /// </summary>
        public async Task<bool> SetUnitCount()
        {
            var fBuf = new List<byte[]>();

            var ucb = Encoding.UTF8.GetBytes(this.UnitCount.ToString());
            var buf3 = new byte[1];
            fBuf.Add(ucb);
            fBuf.Add(buf3);
            var buf = GenFunc.JoinArrays(fBuf);
            return await this.CmdSetBytesAsync("SUC", buf, MessagePriority.Standard);
        }

        /// <summary>
        /// Combines T2's cached time and run flags (the 7-byte timer block) with the unit count
        /// text and a trailing zero byte. T2 at 10 s with count 5 gives seconds 10, hundredths 0,
        /// the flags byte, then '5' and 0.
        /// </summary>
        public async Task<bool> SetUnitCountAndTimer()
        {
            var fBuf = new List<byte[]>();

            var buf1 = new byte[1];

            var ot = this.TimerList[(int)TmrView.T2];
            this.Convert_TimeSpan_to_MFTM(in ot.Time, out var sec, out var hs);
            var secbytes = BitConverter.GetBytes(sec);
            var hsbytes = BitConverter.GetBytes(hs);
            buf1[0] = (byte)ot.RunFlags.value;
            var buf2 = new byte[1];
            var buf3 = Encoding.UTF8.GetBytes(this.UnitCount.ToString());
            buf2[0] = 0;
            fBuf.Add(secbytes);
            fBuf.Add(hsbytes);
            fBuf.Add(buf1);
            fBuf.Add(buf3);
            fBuf.Add(buf2);
            var buf = GenFunc.JoinArrays(fBuf);
            return await this.CmdSetBytesAsync("SUT", buf, MessagePriority.Standard);
        }

        #endregion

        #region Send individual commands and handle replies from Valmezo Displays device outside of regular packet format

        /// <summary>
        /// These text commands use the same framing and queue as the short binary ones. The payload
        /// is decoded as UTF-8, and a failed message comes back as an empty string.
        /// </summary>
        public async Task<string> GetBSSID()
        {
            return await this.CmdGetReplyStringAsync("?I_BSSD", "", MessagePriority.Standard);
        }

        // example returns: "IN0R"
        // example accepted input: blank
        public async Task<string> GetConnectedSSID()
        {
            return await this.CmdGetReplyStringAsync("?W_SSID", "", MessagePriority.Standard);
        }

        // example accepted input: blank
        public async Task<string> GetCurrentAP_BSSID()
        {
            return await this.CmdGetReplyStringAsync("?W_BSSD", "", MessagePriority.Standard);
        }

        // example returns: "Display Number 1"
        // example accepted input: blank
        public async Task<string> GetDeviceName()
        {
            // Surrounding whitespace and embedded NUL characters are removed, so the name can be
            // stored and compared as plain text.
            return (await this.CmdGetReplyStringAsync("?M_DID_", "", MessagePriority.Standard)).Trim().Replace("\0", "");
        }

        // example returns: "01"
        // example accepted input: blank
        public async Task<int> GetDHCP_On()
        {
            // An empty or non-numeric reply leaves val at 0.
            int.TryParse(await this.CmdGetReplyStringAsync("?I_DHCP", "", MessagePriority.Standard), out var val);
            return val;
        }

        // example returns: "192.168.1.1"
        // example accepted input: blank
        public async Task<string> GetGateway()
        {
            return await this.CmdGetReplyStringAsync("?I_GATE", "", MessagePriority.Standard);
        }

        // example returns: "192.168.1.2"
        // example accepted input: blank
        public async Task<string> GetIPAddress()
        {
            return await this.CmdGetReplyStringAsync("?I_IPAD", "", MessagePriority.Standard);
        }

        // example accepted input: blank
        public async Task<string> GetMACAddress()
        {
            var val = await this.CmdGetReplyStringAsync("?I_MAC_", "", MessagePriority.Standard);
            // Only the text after the first ": " is kept, and only when that separator is not at
            // the very start: "X: value" yields "value".
            var pd = val.IndexOf(": ", StringComparison.Ordinal);
            if (pd > 0)
            {
                val = val.Substring(pd + 2);
            }

            return val.Trim();
        }

        //	example returns: "D6500"
        //	example accepted input: blank
        public async Task<string> GetModel()
        {
            return await this.CmdGetReplyStringAsync("?M_MODL", "", MessagePriority.Standard);
        }

        // example returns: "255.255.255.0"
        // example accepted input: blank
        public async Task<string> GetNetMask()
        {
            return await this.CmdGetReplyStringAsync("?I_NETM", "", MessagePriority.Standard);
        }

        // example returns: "1234"
        // example accepted input: blank
        public async Task<string> GetPIN()
        {
            return await this.CmdGetReplyStringAsync("?M_PIN_", "", MessagePriority.Standard);
        }

        // example returns: "1.9r9"
        //	example accepted input: blank
        public async Task<string> GetProductVersion()
        {
            return await this.CmdGetReplyStringAsync("?M_FW__", "", MessagePriority.Standard);
        }

        //Wi-Fi network name. Can be 0 to 32 characters in length. This is a variable length string (not fixed length.)
        //Must end with a text Null character (binary 0) corresponding to ASCII "nul".

        // example returns: "IN0R"
        //	example accepted input: scan index
        public async Task<string> GetScanResult(int ScanIdx)
        {
            // The scan index is sent as decimal text.
            return await this.CmdGetReplyStringAsync("?W_BSS_", ScanIdx.ToString(), MessagePriority.Critical);
        }

        // example returns: "5" number of SSIDs found
        // example accepted input: blank
        public async Task<int> GetScanResultCount()
        {
            // Returns the number parsed from the reply, 0 for an empty or non-numeric reply and
            // for most exceptions, and -999 when the exception message reports an invalid PIN.
            try
            {
                return int.TryParse(await this.CmdGetReplyStringAsync("?I_SCAN", "", MessagePriority.Critical), out var val) ? val : 0;
            }
            catch (Exception ex)
            {
                if (ex.Message != "TCPCmd Error: no reply")
                {
                    if (ex.Message == "TCPCmd Error: Invalid Pin")
                    {
                        return -999;
                    }

                    // Messages starting with "TCPCmd Error:" are not logged; any other exception
                    // goes to the error log.
                    if (!ex.Message.Substring(0, 13).Equals("TCPCmd Error:"))
                    {
                        DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogError(ex);
                    }
                }
            }

            return 0;
        }

        // example returns: "IN0R"
        //	example accepted input: blank
        public async Task<string> GetSSID()
        {
            return await this.CmdGetReplyStringAsync("?I_SSID", "", MessagePriority.Standard);
        }

        //	example returns: "00:aa:bb:cc:dd:00"
        //	example accepted input: blank
        public async Task<string> GetWifiModuleMACAddress()
        {
            return await this.CmdGetReplyStringAsync("?W_MAC_", "", MessagePriority.Standard);
        }

        // example returns: "23.1.9"
        // example accepted input: blank
        public async Task<string> GetWifiModuleVersion()
        {
            return await this.CmdGetReplyStringAsync("?I_WLV_", "", MessagePriority.Standard);
        }

        // info request via USB only
        //	example returns: ""
        //	example accepted input: blank
        public async Task<string> USBFind()
        {
            return await this.CmdGetReplyStringAsync("?M_FIND", "", MessagePriority.Standard);
        }

        // Factory Reset, local display only command via USB or, local display only command via Wifi AP 192.168.4.1:80
        // example returns: ""
        // example accepted input: "yes" or blank
        public async Task<bool> FactoryReset()
        {
            return await this.CmdSetStringAsync("*M_FACT", "", MessagePriority.FastPing);
        }

        // PING
        // example returns: "D6500"
        // example accepted input: "L"
        public async Task<bool> Ping(string value)
        {
            return await this.CmdSetStringAsync("*W_PING", value, MessagePriority.Standard);
        }

        // Reboot Device
        // example returns: ""
        // example accepted input: blank
        public async Task<bool> RebootAll()
        {
            return await this.CmdSetStringAsync("*M_RST_", "", MessagePriority.FastPing);
        }

        // save settings
        // example returns: "1"
        // example accepted input: blank
        public async Task<bool> SaveSettingsWiFi()
        {
            return await this.CmdSetStringAsync("*M_SAVE", "", MessagePriority.Critical);
        }

        // Scan for Access Points
        //	example returns: Number of locally available Access Points, example 12
        //	example accepted input: blank
        public async Task<bool> ScanWifiNetworks()
        {
            return await this.CmdSetStringAsync("*W_SCAN", "", MessagePriority.Critical);
        }

        // BSSID
        // Wi-Fi access point base service set ID. Can be 0 to 32 characters in length.
        // This is a variable-length string (not fixed length.)
        // Must end with a text Null character (binary 0) corresponding to ASCII "nul".
        // example returns: ""
        // example accepted input: "accesspoint"
        public async Task<bool> SetBSSID(string value)
        {
            return await this.CmdSetStringAsync("*I_BSSD", value, MessagePriority.Critical);
        }

        // DeviceName
        // A string including the letters, numbers, characters or symbols that are associated with a device and provide a name for a device.
        // Not to be more than 32 characters in total.
        // This is a variable-length string (not fixed length.) Must end with a text Null character (binary 0) corresponding to ASCII "nul".
        // example returns: ""
        // example accepted input: "Lobby-1"
        public async Task<bool> SetDeviceName(string value)
        {
            return await this.CmdSetStringAsync("*M_DID_", value, MessagePriority.Critical);
        }

        // SET A PIN CODE TO BE USED BY THE DISPLAY FOR SECURITY
        // example returns: ""
        // example accepted input: "1234"
        public async Task<bool> SetDevicePin(string value)
        {
            return await this.CmdSetStrAsyncIgnoreErrors("*M_PIN_", value, MessagePriority.Critical);
        }

        // example returns: ""
        // example accepted input: "0" or "1"
        public async Task<bool> SetDHCP_On(bool IsOn)
        {
            return await this.CmdSetStrAsyncIgnoreErrors("*I_DHCP", IsOn ? "1" : "0", MessagePriority.Critical);
        }

        // example returns: ""
        // example accepted input: "192.168.1.1"
        public async Task<bool> SetGateway(string value)
        {
            return await this.CmdSetStringAsync("*I_GATE", value, MessagePriority.Critical);
        }

        // example returns: ""
        // example accepted input: "192.168.1.2"
        public async Task<bool> SetIPAddress(string value)
        {
            return await this.CmdSetStringAsync("*I_IPAD", value, MessagePriority.Critical);
        }

        // example returns: ""
        // example accepted input: "255.255.255.0"
        public async Task<bool> SetNetMask(string value)
        {
            return await this.CmdSetStringAsync("*I_NETM", value, MessagePriority.Critical);
        }

        //Network Password, Network WPA2 passkey. Can be 8 to 64 characters in length, or 64 hex digits. This is a variable length string (not fixed length.)
        //Must end with a text Null character (binary 0) If password string is empty, network will be USEC.

        // example returns: ""
        //	example accepted input: "password"
        public async Task<bool> SetPassword(string value)
        {
            return await this.CmdSetStringAsync("*I_PWD_", value, MessagePriority.Critical);
        }

        /// <summary>
        /// Sends the same SP command as SetPin, but with the PIN as a 16-bit integer in host byte
        /// order instead of two digit-pair bytes. The local Pin is left unchanged.
        /// </summary>
        public async Task<bool> SetPinOldHardware(int iPin)
        {
            var bl = BitConverter.GetBytes((short)iPin);
            return await this.CmdSetBytesAsync("SP ", bl, MessagePriority.Critical);
        }

        /// <summary>
        /// Like the other network setters, this uses Critical priority and gets 20 attempts.
        /// </summary>
        public async Task<bool> SetSSID(string value)
        {
            return await this.CmdSetStringAsync("*I_SSID", value, MessagePriority.Critical);
        }

        public async Task<bool> SetNetworkType(string s)
        {
            return await this.CmdSetStringAsync("*I_NETT", s, MessagePriority.Critical);
        }

        public async Task<bool> StartNewWifiConnection()
        {
            return await this.CmdSetStringAsync("*W_CON_", "", MessagePriority.FastPing);
        }

        #endregion

        #region Send commands to the display 
        /// <summary>
        /// Queue, wait, then remove, so the finished entry does not stay around until the
        /// five-minute expiry. A negative ID from QueMessage produces an empty array without
        /// waiting.
        /// </summary>
        private async Task<byte[]> CmdGetReplyBytesAsync(string CmdStr, string args, MessagePriority pri)
        {
            var msgid = await this.QueMessage(CmdStr, args, pri);

            var result = await this.MessageWaitForReplyAsync(msgid);
            this.RemoveMessage(msgid);
            return result;
        }

        /// <summary>
        /// Any exception becomes an empty array. Queue-full messages and ones starting with "TCPCmd
        /// Error:" are not logged; everything else is.
        /// </summary>
        private async Task<byte[]> CmdGetReplyBytesAsyncIgnoreErrors(string CmdStr, string args, MessagePriority pri)
        {
            try
            {
                return await this.CmdGetReplyBytesAsync(CmdStr, args, pri);
            }
            catch (Exception ex)
            {
                if (ex.Message != "Polling Que Full" && ex.Message != "Standard Que Full")
                {
                    if (!ex.Message.Substring(0, 13).Equals("TCPCmd Error:"))
                    {
                        DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogError(ex);
                    }
                }

                return new byte[0];
            }
        }

        
        /// <summary>
        /// A null reply, from a failed or dropped message, becomes an empty string; otherwise the
        /// payload is decoded as UTF-8.
        /// </summary>
        public async Task<string> CmdGetReplyStringAsync(string CmdStr, string args, MessagePriority pri)
        {
            var msgid = await this.QueMessage(CmdStr, args, pri);
            var rb = await this.MessageWaitForReplyAsync(msgid);
            this.RemoveMessage(msgid);
            return rb == null ? string.Empty : Encoding.UTF8.GetString(rb);
        }
        

        /// <summary>
        /// Exceptions become an empty string. "no reply", queue-full and other "TCPCmd Error:"
        /// messages are not logged.
        /// </summary>
        private async Task<string> CmdGetReplyStringAsyncIgnoreErrors(string CmdStr, string args, MessagePriority pri)
        {
            try
            {
                return await this.CmdGetReplyStringAsync(CmdStr, args, pri);
            }
            catch (Exception ex)
            {
                if (ex.Message != "TCPCmd Error: no reply")
                {
                    if (ex.Message != "Polling Que Full" && ex.Message != "Standard Que Full")
                    {
                        if (!ex.Message.Substring(0, 13).Equals("TCPCmd Error:"))
                        {
                            DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogError(ex);
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// A set command succeeds when the first payload byte is 1 or 49 (the character '1'), so
        /// both binary and text acknowledgements count. A null or empty reply is false.
        /// </summary>
        public async Task<bool> CmdSetBytesAsync(string CmdStr, byte[] argBytes, MessagePriority pri)
        {
            var msgid = await this.QueMessage(CmdStr, argBytes, pri);
            var rb = await this.MessageWaitForReplyAsync(msgid);
            this.RemoveMessage(msgid);
            if (rb == null || rb.Length < 1)
            {
                return false;
            }

            if (rb[0] == 1 || rb[0] == 49)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any exception becomes false; only those whose message does not start with "TCPCmd
        /// Error:" are logged.
        /// </summary>
        public async Task<bool> CmdSetBytesAsyncIgnoreErrors(string CmdStr, byte[] argBytes, MessagePriority pri)
        {
            try
            {
                return await this.CmdSetBytesAsync(CmdStr, argBytes, pri);
            }
            catch (Exception ex)
            {
                if (!ex.Message.Substring(0, 13).Equals("TCPCmd Error:"))
                {
                    DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogError(ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Applies the same acknowledgement rule as CmdSetBytesAsync, with text arguments sent as
        /// UTF-8.
        /// </summary>
        private async Task<bool> CmdSetStringAsync(string CmdStr, string args, MessagePriority pri)
        {
            var msgid = await this.QueMessage(CmdStr, args, pri);
            var rb = await this.MessageWaitForReplyAsync(msgid);
            this.RemoveMessage(msgid);
            if (rb == null || rb.Length < 1)
            {
                return false;
            }

            if (rb[0] == 1 || rb[0] == 49)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any exception becomes false, logged only when its message does not start with "TCPCmd
        /// Error:".
        /// </summary>
        private async Task<bool> CmdSetStrAsyncIgnoreErrors(string CmdStr, string args, MessagePriority pri)
        {
            try
            {
                return await this.CmdSetStringAsync(CmdStr, args, pri);
            }
            catch (Exception ex)
            {
                if (!ex.Message.Substring(0, 13).Equals("TCPCmd Error:"))
                {
                    DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogError(ex);
                }
            }

            return false;
        }
        #endregion

        #region Device (Display Object) Configuration

        /// <summary>
        /// Fills in what the stored row lacks, in this order: model and firmware (returning false
        /// if that fails), the options, then MAC, name and SSID. Options are fetched when
        /// ForceOptionsRefresh is set or none were ever assigned. The result reports only whether
        /// options are available; an empty reply for MAC, name or SSID still sets that field and
        /// marks UpdateAction.
        /// </summary>
        public async Task<bool> LoadMissingSettings(bool ForceOptionsRefresh)
        {
            if (string.IsNullOrEmpty(this.IP))
            {
                return false;
            }
                
            // Firmware 0 also counts as missing, which covers entries built by GetDefaultDisplay.
            if (string.IsNullOrEmpty(this.ProdModel) || this.Firmware == 0)
            {
                var ret = await this.GetProdModelVersion(MessagePriority.Critical);
                if (!ret)
                {
                    return false;
                }
            }

            bool OptionsRetrieved;
            if (ForceOptionsRefresh || this._optionbytes == null)
            {
                OptionsRetrieved = await this.GetOptions();
            }
            else
            {
                OptionsRetrieved = true;
            }

            try
            {
                // The MAC address is only requested from firmware 200 upward.
                if (string.IsNullOrEmpty(this.MAC) && this.Firmware >= 200)
                {
                    this.MAC = await this.GetMACAddress();
                    this.UpdateAction = EnumUpdateAction.Update;
                }

                if (string.IsNullOrEmpty(this.Name))
                {
                    this.Name = await this.GetDeviceName();
                    this.UpdateAction = EnumUpdateAction.Update;
                }
                    
                if (string.IsNullOrEmpty(this.SSID))
                {
                    this.SSID = await this.GetSSID();
                    this.UpdateAction = EnumUpdateAction.Update;
                }
            }
            catch (Exception ex)
            {
                DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogError(ex);
            }

            return OptionsRetrieved;

        }

        /// <summary>
        /// Sends a network configuration as separate commands and returns false at the first
        /// required step that fails. Both sequences end by asking the device to join the new
        /// network, without checking that result, and then store the new PIN locally.
        /// </summary>
        public async Task<bool> ConfigureWiFi(string cSSID, string Password, string BSSID, string AppPin, string DeviceName, bool DHCP_On, string IP_Addr, string NetMask, string Gateway)
        {
            // The firmware number decides which command sequence is sent, so it is fetched first
            // when unknown.
            if (this.Firmware == 0)
            {
                bool db1 = await this.GetProdModelVersion(MessagePriority.Standard);
                if (!db1)
                {
                    return false;
                }
            }

            // Firmware up to 104 gets plain strings and no security mode or static addressing.
            // Later firmware gets each text argument with a NUL character appended, plus security
            // mode, DHCP and static addressing.
            if (this.Firmware <= 104)
            {
                var b4 = await this.SetSSID(cSSID);
                if (!b4)
                {
                    Config.ShowToast("Failed to set SSID", false);
                    return false;
                }

                // Set BSSID - Optional
                if (BSSID.Trim().Length > 0)
                {
                    var b3 = await this.SetBSSID(BSSID);
                    if (!b3)
                    {
                        Config.ShowToast("Failed to set BSSID", false);
                        return false;
                    }
                }

                // Set Password
                var b2 = await this.SetPassword(Password);
                if (!b2)
                {
                    Config.ShowToast("Failed to set Password", false);
                    return false;
                }

                // Set the DeviceName - optional
                if (DeviceName.Trim().Length > 0)
                {
                    // A failed name only shows a toast and configuration continues; the same holds
                    // on the newer path.
                    var b1 = await this.SetDeviceName(DeviceName);
                    if (!b1)
                    {
                        Config.ShowToast("Failed to set display name", false);
                    }
                }

                // Set DHCP
                if (!DHCP_On)
                {
                    // On this path static addressing is never sent; only a warning is shown when
                    // DHCP is off.
                    Config.ShowToast("Old hardware doesn't support Static IP", false);
                }


                // Set AppPin - optional
                if (!string.IsNullOrEmpty(AppPin))
                {
                    // A PIN failure returns false before the connect command is sent and before
                    // Pin changes locally.
                    var b = await this.SetDevicePin(AppPin);
                    if (!b)
                    {
                        Config.ShowToast("Failed to set AppPin", false);
                        return false;
                    }
                }
            }
            else
            {
                // Set the DeviceName - optional
                if (DeviceName.Trim().Length > 0)
                {
                    // Set the DeviceName - optional
                    var b1 = await this.SetDeviceName(DeviceName + "\0");
                    if (!b1)
                    {
                        Config.ShowToast("Failed to set display name", false);
                    }
                }

                // Set SSID
                var b4 = await this.SetSSID(cSSID + "\0");
                if (!b4)
                {
                    return false;
                }

                // Set BSSID - Optional
                if (!string.IsNullOrEmpty(BSSID))
                {
                    var b3 = await this.SetBSSID(BSSID + "\0");
                    if (!b3)
                    {
                        return false;
                    }
                }

                // Set Security
                // 0 = Disable
                // 1= WEP 
                //8 = WPA2 AES
                // 9 = WPA/WPA2 AUTO + AES
                if (!string.IsNullOrEmpty(Password))
                {
                    // Security mode 8 is chosen when a password is given and 0 when not. The
                    // result of either command does not affect the outcome.
                    var b2 = await this.CmdSetStringAsync("*I_SECM", "8\0", MessagePriority.Critical);
                    if (!b2)
                    {
                    }
                }
                else
                {
                    await this.CmdSetStringAsync("*I_SECM", "0\0", MessagePriority.Critical);
                }

                // Set Password

                if (!string.IsNullOrEmpty(Password))
                {
                    // A non-empty password is sent NUL-terminated. An empty one is still sent as a
                    // lone NUL, and a failure of either aborts.
                    var b2 = await this.SetPassword(Password + "\0");
                    if (!b2)
                    {
                        return false;
                    }
                }

                else if (!await this.SetPassword("\0"))
                {
                    return false;
                }

                // Set DHCP
                bool dhcpSet = await this.SetDHCP_On(DHCP_On);
                // DHCP is set before the static fields. When it is off, address, netmask and
                // gateway follow in that order, and each failure aborts.
                if (!dhcpSet)
                {
                    return false;
                }

                // If Static IP - configure address
                if (!DHCP_On)
                {
                    var b = await this.SetIPAddress(IP_Addr);
                    if (!b)
                    {
                        return false;
                    }

                    b = await this.SetNetMask(NetMask);
                    if (!b)
                    {
                        return false;
                    }

                    b = await this.SetGateway(Gateway);
                    if (!b)
                    {
                        return false;
                    }
                }

                // Set AppPin - optional
                if (!string.IsNullOrEmpty(AppPin))
                {
                    // A PIN failure is logged rather than toasted here, and returns false before
                    // the connect command.
                    var b = await this.SetDevicePin(AppPin + "\0");
                    if (!b)
                    {
                        DependencyService.Get<IDependencyServices.IDependencyService>().WriteLogInfo("Failed to set AppPin");
                        return false;
                    }
                }
            }

            // Start New WiFi Connection
            await this.CmdSetStrAsyncIgnoreErrors("*W_CON_", "1", MessagePriority.FastPing);
                
            // Pin changes locally only after every step above has passed, so later frames carry
            // the new PIN; the connect command just sent still used the old one.
            if (!string.IsNullOrEmpty(AppPin))
            {
                this.Pin = AppPin;
            }
            return true;
        }

        #endregion Display Action

        /// <summary>
        /// Goes through the OptionBytes setter, so a wrong-length array is only printed and the
        /// options keep their previous contents.
        /// </summary>
        private void BuildOptions(byte[] optionBytes)
        {
            this.OptionBytes = optionBytes;
        }
        

        /// <summary>
        /// Negative spans show as "-1". In Time format the span is printed as
        /// days.hours:minutes:seconds.hundredths, so 1 h 2 min 3.45 s gives "00.01:02:03.45". In
        /// Interval format it is the whole count of the chosen unit, truncated: 1.5 s gives "150"
        /// in hundredths and "1" in seconds. An unknown unit falls back to the Time layout.
        /// </summary>
        private string CreateFormattedTimeString(TimeSpan t)
        {

            if (t < TimeSpan.Zero)
            {
                return "-1";
            }
            // Valmezo Format
            if (this._optionBits.Timer_TimeFmt == TimeFormat.Time)
            {
                return (t >= TimeSpan.FromSeconds(0) ? "" : "-") + t.ToString(@"dd\.hh\:mm\:ss\.ff");
            }
            
            switch (this._optionBits.Timer_IntervalUnit)
            {
                case IntervalUnit.hSec:
                    return ((long)(t.TotalMilliseconds / 10)).ToString();
                case IntervalUnit.Sec:
                    return ((long)(t.TotalSeconds)).ToString();
                case IntervalUnit.Min:
                    return ((long)(t.TotalMinutes)).ToString(); ;
                case IntervalUnit.Hour:
                    return ((long)(t.TotalHours)).ToString(); ;
                case IntervalUnit.Day:
                    return ((long)(t.TotalDays)).ToString(); ;
                default:
                    return t.ToString(@"dd\.hh\:mm\:ss\.ff");
            }
        }

        /// <summary>
        /// Builds an entry with fixed values, ID -1 and Firmware 0, so LoadMissingSettings and
        /// ConfigureWiFi will query the model and firmware first. The initializer runs the setters
        /// in order, so Active = true also sets the entry colour.
        /// </summary>
        public static Display GetDefaultDisplay()
        {
            return new Display {Active = true, Firmware = 0, ID = -1, IP = "192.168.1.2", MAC = "01:02:03:04:05:06", Name = "DEMO", Pin = "1234", ProdModel = "D6500", SSID = "YourWiFiNetwork"};
        }

        /// <summary>
        /// True only for two exact model strings. The match is case-sensitive, and a null model
        /// returns false.
        /// </summary>
        public bool IsTargetDisp()
        {
            switch (this._ProdModel)
            {
                case "D6500":
                case "D6500T":
                    return true;
                default: return false;
            }

        }
        /// <summary>
        /// Picks one colour for an inactive entry regardless of connection, and one of two colours
        /// for an active entry depending on Isconnected. The result goes through EntryColor, so
        /// only a real change raises a notification.
        /// </summary>
        private void SetEntryColor()
        {
            Color tmpcolor;
            if (!this._Active)
            {
                tmpcolor = Color.FromHex("#646464");
            }
            else
            {
                tmpcolor = this._Isconnected ? Color.FromHex("#2DCC70") : Color.FromHex("#E84C3D");
            }

            this.EntryColor = tmpcolor;
        }

        /// <summary>
        /// Shows only the time of day: whole days and the millisecond part are removed, and the
        /// rest is printed in TimeSpan's constant format, which the culture does not change.
        /// Example: 1.13:05:07.250 becomes "13:05:07".
        /// </summary>
        public void UpdateClockTimeText()
        {
            TimeSpan ts;
            var ci = new CultureInfo("en-US");
            ts = this.RealTimeClockTime.Subtract(TimeSpan.FromDays(this.RealTimeClockTime.Days));
            ts = ts.Subtract(TimeSpan.FromMilliseconds(ts.Milliseconds));
            this.ClockTimeText = ts.ToString("T", ci);
        }

        /// <summary>
        /// Counting up always truncates to whole days. Counting down rounds up when the RoundUp
        /// status bit is set: 2.5 days shows "2" counting up, and "3" counting down with RoundUp
        /// set.
        /// </summary>
        public void UpdateDailyCounterText(TimerObj TO)
        {
            this.DailyCounterTimeText = TO.RunFlags.IsCountUp == 1 ? ((int)TO.Time.TotalDays).ToString() : this.TimerStatus.RoundUp == 1 ? ((int)Math.Ceiling(TO.Time.TotalDays)).ToString() : ((int)TO.Time.TotalDays).ToString();
        }

        public void UpdateT1ArrowDirection()
        {
            this.IsT1CountUp = this.TimerList[0].RunFlags.IsCountUp == 1;
        }

        public void UpdateT1ReloadTimeText()
        {
            this.T1ReloadTimeText = this.CreateFormattedTimeString(this.T1ReloadTime);
        }

        /// <summary>
        /// While the timer runs with the flash bit set, the text is blank during 0-249 ms and
        /// 500-749 ms of each second, so the digits blink twice a second: 12.100 s shows nothing,
        /// 12.300 s shows the time.
        /// </summary>
        public void UpdateT1TimeText(TimerObj ot)
        {
            var tf = ot.RunFlags;
            var t = ot.Time;
            if (tf.IsFlash0 == 1 && tf.IsRunning == 1)
            {
                if ((t.Milliseconds >= 0 && t.Milliseconds < 250) || (t.Milliseconds >= 500 && t.Milliseconds < 750))
                {
                    this.T1TimeText = "";
                    return;
                }
            }

            this.T1TimeText = this.CreateFormattedTimeString(t);
        }

        public void UpdateT2ArrowDirection()
        {
            this.IsT2CountUp = this.TimerList[1].RunFlags.IsCountUp == 1;
        }

        public void UpdateT2ReloadTimeText()
        {
            this.T2ReloadTimeText = this.CreateFormattedTimeString(this.T2ReloadTime);
        }

        /// <summary>
        /// Applies the same blanking rule as UpdateT1TimeText, for timer 2's text.
        /// </summary>
        public void UpdateT2TimeText(TimerObj ot)
        {

            var tf = ot.RunFlags;
            var t = ot.Time;
            if (tf.IsFlash0 == 1 && tf.IsRunning == 1)
            {
                if ((t.Milliseconds >= 0 && t.Milliseconds < 250) || (t.Milliseconds >= 500 && t.Milliseconds < 750))
                {
                    this.T2TimeText = "";
                    return;
                }
            }

            this.T2TimeText = this.CreateFormattedTimeString(t);
        }

        /// <summary>
        /// Packs one display-format byte: bits 0-2 hold the decimal position, clamped to 0-6, bit 5
        /// the right colon, bit 6 the left colon and bit 7 the minus sign. No accessor touches bits
        /// 3-4. Decimal 2 with LeftColon 1 gives 66 (0x42).
        /// </summary>
        public class SCDopts
        {
            private int ival;

            public int value
            {
                get => this.ival;
                set => this.ival = value;
            }

            public int Decimal
            {
                get => this.ival & 7;
                set
                {
                    if (value < 0)
                    {
                        value = 0;
                    }

                    if (value > 6)
                    {
                        value = 6;
                    }

                    // Each setter clears its own bits before OR-ing in the new value, so the other
                    // fields keep their state; every flag class below follows the same pattern.
                    this.ival &= ~7;
                    this.ival |= value & 7;
                }
            }

            public int RightColon
            {
                get => (this.ival >> 5) & 1;
                set
                {
                    this.ival &= ~(1 << 5);
                    this.ival |= (value & 1) << 5;
                }
            }

            public int LeftColon
            {
                get => (this.ival >> 6) & 1;
                set
                {
                    this.ival &= ~(1 << 6);
                    this.ival |= (value & 1) << 6;
                }
            }

            public int Minus
            {
                get => (this.ival >> 7) & 1;
                set
                {
                    this.ival &= ~128;
                    this.ival |= (value & 1) << 7;
                }
            }
        }

        /// <summary>
        /// Bits 0, 1 and 2 mark start, stop and reset. SetTimerEvent sends the value as one byte,
        /// so EventStart plus EventReset gives 5.
        /// </summary>
        public class TimerEventFlags
        {
            private int ival;

            public int value
            {
                get => this.ival;
                set => this.ival = value;
            }

            public int EventStart
            {
                get => this.ival & 1;
                set
                {
                    this.ival &= ~1;
                    this.ival |= value & 1;
                }
            }

            public int EventStop
            {
                get => (this.ival >> 1) & 1;
                set
                {
                    this.ival &= ~2;
                    this.ival |= (value & 1) << 1;
                }
            }

            public int EventReset
            {
                get => (this.ival >> 2) & 1;
                set
                {
                    this.ival &= ~4;
                    this.ival |= (value & 1) << 2;
                }
            }
        }

        /// <summary>
        /// Per-timer cache: ReloadTime comes from GMF, and Time and RunFlags come from GT1 or GT2.
        /// </summary>
        public class TimerObj
        {
            public TimeSpan ReloadTime = TimeSpan.Zero;
            public TimerRunFlags RunFlags = new TimerRunFlags();
            public TimeSpan Time = TimeSpan.Zero;
        }

        /// <summary>
        /// Holds the 16 option bytes as ints, one per device byte, with properties that read and
        /// write bit ranges inside them. bytevalue and intvalue convert the whole block and require
        /// exactly 16 entries.
        /// </summary>
        public class TimerOptions
        {
            private int[] ival;

            public TimerOptions()
            {
                this.ival = new int[16];
            }

            public int[] intvalue
            {
                get => this.ival;
                // The array is kept by reference, so later changes the caller makes to it show
                // through here.
                set
                {
                    if (value.Length != 16)
                    {
                        throw new Exception("Expected 16 bytes of data");
                    }
                    this.ival = value;
                }
            }

            public byte[] bytevalue
            {
                get
                {
                    // Each int is cast to a byte, so only its low 8 bits are sent.
                    var result = new byte[this.ival.Length];


                    for (var i = 0 ; i < 16 ; i++)
                    {
                        result[i] = (byte)this.ival[i];
                    }

                    return result;
                }
                set
                {
                    // Any length other than 16 throws before anything is copied, leaving the
                    // current options intact.
                    if (value.Length != 16)
                    {
                        throw new Exception("Expected 16 bytes of data");
                    }

                    for (var i = 0 ; i < 16 ; i++)
                    {
                        this.ival[i] = value[i];
                    }
                }
            }

            /// <summary>
            /// Writes every decoded field to the console with a GO prefix, in byte order.
            /// </summary>
            public void PrintAllValues()
            {
                GenFunc.WriteConsoleMsg("GO  WallClock_Is24hr " + this.WallClock_Is24hr);
                GenFunc.WriteConsoleMsg("GO  WallClock_UseDST " + this.WallClock_UseDST);
                GenFunc.WriteConsoleMsg("GO  WallClock_ZeroSup " + this.WallClock_ZeroSup);
                GenFunc.WriteConsoleMsg("GO  WallClock_SynchNTP " + this.WallClock_SynchNTP);
                GenFunc.WriteConsoleMsg("GO  WallClock_DSTstartMon " + this.WallClock_DSTstartMon);
                GenFunc.WriteConsoleMsg("GO  WallClock_DSTendMon " + this.WallClock_DSTendMon);
                GenFunc.WriteConsoleMsg("GO  WallClock_DSTstartDay " + this.WallClock_DSTstartDay);
                GenFunc.WriteConsoleMsg("GO  WallClock_DSTendDay " + this.WallClock_DSTendDay);
                GenFunc.WriteConsoleMsg("GO  WallClock_NTPTimeZone " + this.WallClock_NTPTimeZone);
                GenFunc.WriteConsoleMsg("GO  Timer_TimeFmt " + this.Timer_TimeFmt);
                GenFunc.WriteConsoleMsg("GO  Timer_IntervalUnit " + this.Timer_IntervalUnit);
                GenFunc.WriteConsoleMsg("GO  Timer_ZeroSup " + this.Timer_ZeroSup);
                GenFunc.WriteConsoleMsg("GO  Timer_OnZero_Chime " + this.Timer_OnZero_Chime);
                GenFunc.WriteConsoleMsg("GO  Timer_OnZero_Flash " + this.Timer_OnZero_Flash);
                GenFunc.WriteConsoleMsg("GO  Timer_OnZero_Reset " + this.Timer_OnZero_Reset);
                GenFunc.WriteConsoleMsg("GO  Timer_OnZero_Start " + this.Timer_OnZero_Start);
                GenFunc.WriteConsoleMsg("GO  Timer_OnZero_StartNT " + this.Timer_OnZero_StartNT);
                GenFunc.WriteConsoleMsg("GO  Timer_OnZero_CountUp " + this.Timer_OnZero_CountUp);
                GenFunc.WriteConsoleMsg("GO  Chime_IntCyc " + this.Chime_IntCyc);
                GenFunc.WriteConsoleMsg("GO  Chime_IntVol " + this.Chime_IntVol);
                GenFunc.WriteConsoleMsg("GO  Chime_ExtTime " + this.Chime_ExtTime);
                GenFunc.WriteConsoleMsg("GO  Display_STU " + this.Display_STU);
                GenFunc.WriteConsoleMsg("GO  Display_LTU " + this.Display_LTU);
                GenFunc.WriteConsoleMsg("GO  Display_Size " + this.Display_Size);
                GenFunc.WriteConsoleMsg("GO  Display_AutoBoffset " + this.Display_AutoBoffset);
                GenFunc.WriteConsoleMsg("GO  BtnDebounceTim " + this.BtnDebounceTime);
                GenFunc.WriteConsoleMsg("GO  Input1_IsNC " + this.Input1_IsNC);
                GenFunc.WriteConsoleMsg("GO  Input1_IsCS " + this.Input1_IsCS);
                GenFunc.WriteConsoleMsg("GO  Input1_Action " + this.Input1_Action);
                GenFunc.WriteConsoleMsg("GO  Input2_IsNC " + this.Input2_IsNC);
                GenFunc.WriteConsoleMsg("GO  Input2_IsCS " + this.Input2_IsCS);
                GenFunc.WriteConsoleMsg("GO  Input2_Action " + this.Input2_Action);
            }

            /// <summary>
            /// Byte 0 holds four wall-clock flags in bits 0 to 3.
            /// </summary>
            public int WallClock_Is24hr
            {
                get => this.ival[0] & 1;
                set
                {
                    this.ival[0] &= ~1;
                    this.ival[0] |= value & 1;
                }
            }

            public int WallClock_UseDST
            {
                get => (this.ival[0] >> 1) & 1;
                set
                {
                    this.ival[0] &= ~2;
                    this.ival[0] |= (value & 1) << 1;
                }
            }

            public int WallClock_ZeroSup
            {
                get => (this.ival[0] >> 2) & 1;
                set
                {
                    this.ival[0] &= ~4;
                    this.ival[0] |= (value & 1) << 2;
                }
            }

            public int WallClock_SynchNTP
            {
                get => (this.ival[0] >> 3) & 1;
                set
                {
                    this.ival[0] &= ~8;
                    this.ival[0] |= (value & 1) << 3;
                }
            }

            /// <summary>
            /// Byte 1 holds two months as nibbles, the start month in the low four bits and the end
            /// month in the high four: start 3 and end 11 give 0xB3 (179).
            /// </summary>
            public int WallClock_DSTstartMon
            {
                get => this.ival[1] & 15;
                set
                {
                    this.ival[1] &= ~15;
                    this.ival[1] |= value & 15;
                }
            }

            public int WallClock_DSTendMon
            {
                get => (this.ival[1] >> 4) & 15;
                set
                {
                    this.ival[1] &= ~240;
                    this.ival[1] |= (value & 15) << 4;
                }
            }

            /// <summary>
            /// Bytes 2 and 3 hold the DST start and end days as whole bytes.
            /// </summary>
            public int WallClock_DSTstartDay
            {
                get => this.ival[2] & 255;
                set => this.ival[2] = value & 255;
            }

            public int WallClock_DSTendDay
            {
                get => this.ival[3] & 255;
                set => this.ival[3] = value & 255;
            }

            /// <summary>
            /// Bytes 4-5 form a signed 16-bit value in host byte order. On a little-endian host, -5
            /// is stored as 0xFB, 0xFF and reads back as -5. The setter keeps only the low two
            /// bytes of the int.
            /// </summary>
            public int WallClock_NTPTimeZone
            {
                get
                {
                    var b = new byte[2];
                    b[0] = (byte)this.ival[4];
                    b[1] = (byte)this.ival[5];
                    return BitConverter.ToInt16(b, 0);
                }
                set
                {
                    var bt = BitConverter.GetBytes(value);
                    this.ival[4] = bt[0];
                    this.ival[5] = bt[1];
                }
            }

            /// <summary>
            /// Byte 6, bit 0: 0 is Time and 1 is Interval.
            /// </summary>
            public TimeFormat Timer_TimeFmt
            {
                get => (TimeFormat)(this.ival[6] & 1);
                set
                {
                    this.ival[6] &= ~1;
                    this.ival[6] |= (int)value & 1;
                }
            }

            /// <summary>
            /// Byte 6, bits 1-3 hold the IntervalUnit, so Day (4) is stored as 8 in the byte.
            /// </summary>
            public IntervalUnit Timer_IntervalUnit
            {
                get => (IntervalUnit)((this.ival[6] >> 1) & 7);
                set
                {
                    this.ival[6] &= ~0xE;
                    this.ival[6] |= ((int)value & 7) << 1;
                }
            }

            /// <summary>
            /// Byte 6, bit 4.
            /// </summary>
            public int Timer_ZeroSup
            {
                get => (this.ival[6] >> 4) & 1;
                set
                {
                    this.ival[6] &= ~0x10;
                    this.ival[6] |= (value & 1) << 4;
                }
            }

            /// <summary>
            /// Byte 7: bits 0-1 hold the on-zero chime mode, and bits 2-6 hold the on-zero actions
            /// below.
            /// </summary>
            public int Timer_OnZero_Chime
            {
                get => this.ival[7] & 3;
                set
                {
                    this.ival[7] &= ~3;
                    this.ival[7] |= value & 3;
                }
            }

            public int Timer_OnZero_Flash
            {
                get => (this.ival[7] >> 2) & 1;
                set
                {
                    this.ival[7] &= ~4;
                    this.ival[7] |= (value & 1) << 2;
                }
            }

            public int Timer_OnZero_Reset
            {
                get => (this.ival[7] >> 3) & 1;
                set
                {
                    this.ival[7] &= ~8;
                    this.ival[7] |= (value & 1) << 3;
                }
            }

            public int Timer_OnZero_Start
            {
                get => (this.ival[7] >> 4) & 1;
                set
                {
                    this.ival[7] &= ~0x10;
                    this.ival[7] |= (value & 1) << 4;
                }
            }

            public int Timer_OnZero_StartNT
            {
                get => (this.ival[7] >> 5) & 1;
                set
                {
                    this.ival[7] &= ~0x20;
                    this.ival[7] |= (value & 1) << 5;
                }
            }

            public int Timer_OnZero_CountUp
            {
                get => (this.ival[7] >> 6) & 1;
                set
                {
                    this.ival[7] &= ~0x40;
                    this.ival[7] |= (value & 1) << 6;
                }
            }

            /// <summary>
            /// Byte 8: bits 0-1 hold the internal chime cycles and bits 2-5 the volume, 0 to 15.
            /// Volume 10 with cycles 1 gives 41.
            /// </summary>
            public int Chime_IntCyc
            {
                get => this.ival[8] & 3;
                set
                {
                    this.ival[8] &= ~3;
                    this.ival[8] |= value & 3;
                }
            }

            public int Chime_IntVol
            {
                get => (this.ival[8] >> 2) & 15;
                set
                {
                    this.ival[8] &= ~0x3C;
                    this.ival[8] |= (value & 15) << 2;
                }
            }

            /// <summary>
            /// Byte 9 is used whole; UpdateDisplayedOptions shows it divided by ten.
            /// </summary>
            public int Chime_ExtTime
            {
                get => this.ival[9];
                set => this.ival[9] = value & 255;
            }

            /// <summary>
            /// Byte 10: the smallest unit in bits 0-2 and the largest in bits 3-5, so STU 1 with
            /// LTU 3 gives 25.
            /// </summary>
            public int Display_STU
            {
                get => this.ival[10] & 7;
                set
                {
                    this.ival[10] &= ~7;
                    this.ival[10] |= value & 7;
                }
            }

            public int Display_LTU
            {
                get => (this.ival[10] >> 3) & 7;
                set
                {
                    this.ival[10] &= ~0x38;
                    this.ival[10] |= (value & 7) << 3;
                }
            }

            /// <summary>
            /// Byte 11 accepts only the four DisplaySize values; any other value replaces the whole
            /// byte with SixDigit. The getter returns the whole byte.
            /// </summary>
            public int Display_Size
            {
                get
                {
                    return this.ival[11];
                }
                set
                {
                    switch (value)
                    {
                        case (int)DisplaySize.TwoDigit:
                        case (int)DisplaySize.ThreeDigit:
                        case (int)DisplaySize.FourDigit:
                        case (int)DisplaySize.SixDigit:
                            this.ival[11] &= ~7;
                            this.ival[11] |= value & 7;
                            return;
                    }

                    this.ival[11] = (int)DisplaySize.SixDigit;
                }
            }

            /// <summary>
            /// Bytes 12 and 13 are whole-byte values, and the 255 mask keeps each stored int within
            /// a byte.
            /// </summary>
            public int Display_AutoBoffset
            {
                get => this.ival[12];
                set
                {
                    this.ival[12] &= ~0xFF;
                    this.ival[12] |= value & 255;
                }
            }

            public int BtnDebounceTime
            {
                get => this.ival[13] & 255;
                set
                {
                    this.ival[13] &= ~0xFF;
                    this.ival[13] |= value & 255;
                }
            }

            /// <summary>
            /// Bytes 14 and 15 describe the two inputs in the same way: IsNC in bit 0, IsCS in bit
            /// 1 and the action in bits 2-4.
            /// </summary>
            public int Input1_IsNC
            {
                get => this.ival[14] & 1;
                set
                {
                    this.ival[14] &= ~1;
                    this.ival[14] |= value & 1;
                }
            }

            public int Input1_IsCS
            {
                get => (this.ival[14] >> 1) & 1;
                set
                {
                    this.ival[14] &= ~2;
                    this.ival[14] |= (value & 1) << 1;
                }
            }

            public int Input1_Action
            {
                get => (this.ival[14] >> 2) & 7;
                set
                {
                    this.ival[14] &= ~0x1C;
                    this.ival[14] |= (value & 7) << 2;
                }
            }

            public int Input2_IsNC
            {
                get => this.ival[15] & 1;
                set
                {
                    this.ival[15] &= ~1;
                    this.ival[15] |= value & 1;
                }
            }

            public int Input2_IsCS
            {
                get => (this.ival[15] >> 1) & 1;
                set
                {
                    this.ival[15] &= ~2;
                    this.ival[15] |= (value & 1) << 1;
                }
            }

            public int Input2_Action
            {
                get => (this.ival[15] >> 2) & 7;
                set
                {
                    this.ival[15] &= ~0x1C;
                    this.ival[15] |= (value & 7) << 2;
                }
            }
        }

        /// <summary>
        /// One byte of timer state: bit 0 running, bit 1 counting up, bit 2 direction reversed, bit
        /// 3 continue, bit 4 flash. GetTimer reads it and SetTimer sends it back; running and
        /// counting up together is 3.
        /// </summary>
        public class TimerRunFlags
        {
            private int ival;

            public int value
            {
                get => this.ival;
                set => this.ival = value;
            }

            public int IsRunning
            {
                get => this.ival & 1;
                set
                {
                    this.ival &= ~1;
                    this.ival |= value & 1;
                }
            }

            public int IsCountUp
            {
                get => (this.ival >> 1) & 1;
                set
                {
                    this.ival &= ~2;
                    this.ival |= (value & 1) << 1;
                }
            }

            public int IsDirReversed
            {
                get => (this.ival >> 2) & 1;
                set
                {
                    this.ival &= ~4;
                    this.ival |= (value & 1) << 2;
                }
            }

            public int IsContinue
            {
                get => (this.ival >> 3) & 1;
                set
                {
                    this.ival &= ~8;
                    this.ival |= (value & 1) << 3;
                }
            }

            public int IsFlash0
            {
                get => (this.ival >> 4) & 1;
                set
                {
                    this.ival &= ~0x10;
                    this.ival |= (value & 1) << 4;
                }
            }
        }

        /// <summary>
        /// Status byte: bits 0-2 hold the mode, bit 3 RoundUp, bit 4 IsSlave and bits 5-6 the
        /// viewed timer. 33 (0x21) decodes to Mode Timer and ViewTmr T2.
        /// </summary>
        public class TMRSTAT
        {
            private int ival;

            public int value
            {
                get => this.ival;
                set => this.ival = value;
            }


            public override string ToString()
            {
                return "TMRSTAT Mode=" + this.Mode + ", ViewTmr=" + this.ViewTmr + ", RoundUp=" + this.RoundUp + ", IsSlave=" + this.IsSlave;
            }

            public TmrMode Mode
            {
                get => (TmrMode)(this.ival & 7);
                set
                {
                    this.ival &= ~7;
                    this.ival |= (int)value & 7;
                }
            }

            public int RoundUp
            {
                get => (this.ival >> 3) & 1;
                set
                {
                    this.ival &= ~8;
                    this.ival |= (value & 1) << 3;
                }
            }

            public int IsSlave
            {
                get => (this.ival >> 4) & 1;
                set
                {
                    this.ival &= ~0x10;
                    this.ival |= (value & 1) << 4;
                }
            }

            public TmrView ViewTmr
            {
                get => (TmrView)((this.ival >> 5) & 3);
                set
                {
                    this.ival &= ~0x60;
                    this.ival |= ((int)value & 3) << 5;
                }
            }
        }

        /// <summary>
        /// The values match the 3-bit field in option byte 6 and select the unit that
        /// CreateFormattedTimeString counts in.
        /// </summary>
        public enum IntervalUnit
        {
            hSec = 0,
            Sec = 1,
            Min = 2,
            Hour = 3,
            Day = 4
        }

        /// <summary>
        /// Sets the attempt count and duplicate handling in QueMessage.
        /// </summary>
        public enum MessagePriority
        {
            Polling = 0,
            FastPing = 1,
            Standard = 2,
            Critical = 3
        }

        /// <summary>
        /// SendMessages moves a message from WaitingToSend to Sending, then to Completed or
        /// Faulted. Only the last two count as finished for RemoveMessage and for
        /// MessageWaitForReplyAsync's polling.
        /// </summary>
        public enum MessageState
        {
            WaitingToSend = 0,
            Sending = 1,
            Completed = 2,
            Faulted = 3
        }

        public enum TimeFormat
        {
            Time = 0,
            Interval = 1
        }

        public enum TmrMode
        {
            Clock = 0,
            Timer = 1,
            UnitCounter = 2,
            TaktCount = 3
        }

        /// <summary>
        /// The values double as TimerList indexes and as the 2-bit view field in TMRSTAT.
        /// </summary>
        public enum TmrView
        {
            T1 = 0,
            T2 = 1
        }
    }
}
