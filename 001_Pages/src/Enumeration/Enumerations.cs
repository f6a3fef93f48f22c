/*
 * Groups the numeric codes for time units, display ranges and sizes, chime modes, Wi-Fi security
 * and network types, product modes and button inputs under one class. Each enum sets its values
 * explicitly, and those numbers differ from one enum to the next even where the names match.
 */
namespace Valmezo.Enumeration
{
    public class Enumerations
    {
        public enum AdvancedintervalUnit
        {
            HundredthsOfSecs = 0,
            Seconds = 1,
            Minutes = 2,
            Hours = 3,
            Days = 4,
        }

        public enum ChimeMode
        {
            Off = 0,
            ChimeOnce = 1,
            ChimeContinuous = 2,
        }

        public enum DisplayRangeLock
        {
            HundredthsOfSecs = 0,
            Seconds = 1,
            Minutes = 2,
            Hours = 3,
            Days2Digit = 4,
            Days4Digit = 5,
        }

        public enum DisplaySize
        {
            /// <summary>
            /// Each value equals its digit count, so casting to int gives the number of digits
            /// directly, for example FourDigit gives 4.
            /// </summary>
            TwoDigit = 2,
            ThreeDigit = 3,
            FourDigit = 4,
            SixDigit = 6,
        }

        public enum EncryptType
        {
            SECURITY_OPEN = 0,
            SECURITY_WEP_PSK = 1,
            SECURITY_WPA_TKIP_PSK = 2,
            SECURITY_WPA_AES_PSK = 2,
            SECURITY_WPA2_AES_PSK = 3,
            SECURITY_WPA2_TKIP_PSK = 3,
            INVALID = 4,
            SECURITY_WPA2_MIXED_PSK = 5,
        }

        public enum InternalChimePlayCycle
        {
            ChimeOff = 0,
            SingleChime = 1,
            DoubleChime = 2,
        }

        public enum NetworkType
        {
            infrastructure = 0,
            Ad_Hoc = 1,
        }

        public enum ProductMode
        {
            none = 0,
            clock = 1,
            timer = 2,
            takt = 3,
            day = 4,
            displays = 5,
        }

        public enum TimeFormat
        {
            /// <summary>
            /// AsTime is 0, so an unset TimeFormat field defaults to AsTime.
            /// </summary>
            AsInterval = 1,
            AsTime = 0,
        }

        public enum TimeType
        {
            Time = 0,
            Day = 1,
            Hours = 2,
            Minutes = 3,
            Seconds = 4,
            HundredthsOfSecs = 5,
        }

        public enum btnInputState
        {
            Momentary = 0,
            ChangeOfState = 1,
        }

        public enum btnInputType
        {
            NormallyOpen = 0,
            NormallyClosed = 1,
        }
    }
}
