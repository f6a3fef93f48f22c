/*
 * Pins down the low-level rules the app's features rest on, without a running app. It checks how
 * CmdUnwrap reads replies and error codes and how CmdWrap frames a command with a pin. It checks
 * that TimerOptions and the status and flag structs pack into exact bytes and read back. It also
 * checks that DBHelper applies each display's UpdateAction to the displays table.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Valmezo;
using Valmezo.Helpers;
using Valmezo.Models;
using Xunit;
using static Valmezo.Models.Display;

namespace D6500.Tests
{
    // The rules the app's features rest on: the reply framing, the option and status bit packing, the displays table
    public class RulesTests
    {
        /// <summary>
        /// Builds a reply frame: a length byte that counts itself, the command in ASCII, then the
        /// payload; Reply("GSS", 1, 2, 3) gives {7, 'G', 'S', 'S', 1, 2, 3}.
        /// </summary>
        static byte[] Reply(string cmd, params byte[] payload)
        {
            var bytes = new byte[] { 0 }.Concat(Encoding.ASCII.GetBytes(cmd)).Concat(payload).ToArray();
            bytes[0] = (byte)bytes.Length;
            return bytes;
        }

        [Fact]
        public void CmdUnwrap_ReturnsThePayload_ThrowsOnErrorCodesAndForeignReplies_RefusesAWrongLength()
        {
            Assert.Equal(new byte[] { 1, 2, 3 }, CmdUnwrap("GSS", Reply("GSS", 1, 2, 3)));
            Assert.Equal("Lobby", Encoding.ASCII.GetString(CmdUnwrap("?M_DID_", Reply("?M_DID_", Encoding.ASCII.GetBytes("Lobby")))));
            // A reply echoing only "*M_" still matches "*M_PIN_"; the trailing zero in the payload
            // is trimmed before comparing.
            Assert.Equal("1", Encoding.ASCII.GetString(CmdUnwrap("*M_PIN_", Reply("*M_", (byte)'1', 0))).TrimEnd('\0'));

            // A single-byte payload of 100 to 103 is an error code, thrown as an Exception whose
            // message names it.
            Assert.Equal("TCPCmd Error: Invalid Pin", Assert.Throws<Exception>(() => CmdUnwrap("GSS", Reply("GSS", 100))).Message);
            Assert.Equal("TCPCmd Error: Bad Cmd A", Assert.Throws<Exception>(() => CmdUnwrap("XYZ", Reply("XYZ", 101))).Message);
            Assert.Equal("TCPCmd Error: Bad Cmd B", Assert.Throws<Exception>(() => CmdUnwrap("?I_XX_", Reply("?I_", 102))).Message);
            Assert.Equal("TCPCmd Error: Syntax Error", Assert.Throws<Exception>(() => CmdUnwrap("SO ", Reply("SO ", 103))).Message);
            // A reply for a different command is refused, not read as this one's data.
            Assert.StartsWith("TCPCmd Error: Command GT1: reply doesn't match", Assert.Throws<Exception>(() => CmdUnwrap("GT1", Reply("GT2", 0, 0, 0, 0))).Message);

            var cut = Reply("GSS", 1, 2, 3);
            // A length byte one higher than the bytes present yields an empty payload, not an
            // exception.
            cut[0]++;
            Assert.Empty(CmdUnwrap("GSS", cut));
            // A frame with only the command and no payload yields null.
            Assert.Null(CmdUnwrap("GSS", new byte[] { 4, (byte)'G', (byte)'S', (byte)'S' }));
            // CmdWrap puts a length byte, two pin bytes, then the command and payload: 1 + 2 + 6 =
            // 9.
            Assert.Equal(new byte[] { 9, 0, 0, (byte)'S', (byte)'O', (byte)' ', 7, 8, 9 }, CmdWrap(Encoding.ASCII.GetBytes("SO ").Concat(new byte[] { 7, 8, 9 }).ToArray(), 0));
            // Pin 1234 is packed as the two bytes 12 and 34.
            Assert.Equal(new byte[] { 6, 12, 34 }, CmdWrap(Encoding.ASCII.GetBytes("GV "), 1234).Take(3));
        }

        [Fact]
        public void OptionStatusAndRunFlagBits_PackIntoTheirOwnBits()
        {
            var opt = new TimerOptions();
            opt.WallClock_Is24hr = 1;
            opt.WallClock_ZeroSup = 1;
            opt.Timer_TimeFmt = Display.TimeFormat.Interval;
            opt.Timer_IntervalUnit = IntervalUnit.Day;
            opt.Timer_OnZero_Chime = 2;
            opt.Timer_OnZero_StartNT = 1;
            opt.Chime_IntVol = 9;
            opt.Display_STU = 1;
            opt.Display_LTU = 5;
            opt.Display_Size = 5;           // not a size: six digits
            opt.Input2_IsCS = 1;
            opt.WallClock_NTPTimeZone = -300;
            // The expected array holds all 16 bytes, so a field spilling into another field's bits
            // changes it.
            Assert.Equal(new byte[] { 0x05, 0, 0, 0, 0xD4, 0xFE, 0x09, 0x22, 0x24, 0, 0x29, 6, 0, 0, 0, 0x02 }, opt.bytevalue);
            // Reading the bytes back restores fields that lie in different bytes, including the
            // negative time zone.
            var back = new TimerOptions { bytevalue = opt.bytevalue };
            Assert.Equal((IntervalUnit.Day, -300, 5, 9), (back.Timer_IntervalUnit, back.WallClock_NTPTimeZone, back.Display_LTU, back.Chime_IntVol));
            // An array of the wrong length is refused.
            Assert.Throws<Exception>(() => back.bytevalue = new byte[15]);

            var status = new TMRSTAT { Mode = TmrMode.TaktCount, ViewTmr = TmrView.T2, RoundUp = 1 };
            Assert.Equal(0x2B, status.value);
            // Changing Mode must leave the other fields in the same value as they were.
            status.Mode = TmrMode.Timer;
            Assert.Equal((TmrView.T2, 1, 0), (status.ViewTmr, status.RoundUp, status.IsSlave));

            var run = new TimerRunFlags { IsRunning = 1, IsDirReversed = 1, IsFlash0 = 1 };
            Assert.Equal(0x15, run.value);
            Assert.Equal(0x04, new TimerEventFlags { EventReset = 1 }.value);
        }

        [Fact]
        public void UpdateDisplaysTable_InsertsUpdatesAndDeletesAsEachDisplayAsks_ThenNothingIsPending()
        {
            // A fresh temporary folder is set before DBHelper is built, so the table this test
            // opens starts empty.
            Environment.SetEnvironmentVariable("STANDIN_APPDATA", Directory.CreateTempSubdirectory("d6500-db-").FullName);
            var db = new DBHelper();
            var hall = new Display { IP = "10.1.1.2", Name = "Hall", Pin = "0000", UpdateAction = EnumUpdateAction.Add };
            var gym = new Display { IP = "10.1.1.3", Name = "Gym", Pin = "0000", UpdateAction = EnumUpdateAction.Add };
            db.UpdateDisplaysTable(new[] { hall, gym });
            Assert.Equal(new[] { "Hall", "Gym" }, db.LoadDisplayTable().Select(d => d.Name));
            // Once applied, a display's UpdateAction goes back to None.
            Assert.Equal(EnumUpdateAction.None, hall.UpdateAction);

            hall.Name = "Lobby";
            hall.UpdateAction = EnumUpdateAction.Update;
            gym.UpdateAction = EnumUpdateAction.Delete;
            // An Update for a row never stored still ends up in the table, as the next assertion
            // shows.
            var pool = new Display { IP = "10.1.1.4", Name = "Pool", Pin = "0000", UpdateAction = EnumUpdateAction.Update };   // never stored
            db.UpdateDisplaysTable(new[] { hall, gym, pool });
            Assert.Equal(new[] { "Lobby", "Pool" }, db.LoadDisplayTable().Select(d => d.Name));

            // With nothing pending, a second call must leave the table as it is.
            db.UpdateDisplaysTable(new[] { hall });   // nothing pending: nothing changes
            db.TruncateTable<Display>();
            Assert.Empty(db.LoadDisplayTable());
        }
    }
}
