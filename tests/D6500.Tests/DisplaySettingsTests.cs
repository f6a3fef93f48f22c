/*
 * Drives the display settings pages, the display info page and Wi-Fi setup, then checks what each
 * display received and what the app saved in its SQLite file. Tests walk the pages with text
 * commands, read each emulated display's state and its Commands log, and clear that log where only
 * later commands matter. Sent turns the log into the ordered Wi-Fi settings commands, and Saved
 * reads the displays table from the session's AppData folder. Several tests open a second session
 * on the same folder to prove values survived a restart.
 */
using System.IO;
using System.Linq;
using D6500Display;
using SQLite;
using Valmezo.Models;
using Xunit;

namespace D6500.Tests
{
    // Display settings (settings0, settings1), display info and Wi-Fi setup (wifi, wifiscan);
    // the phone on 127.0.80-82.1 and 127.0.84.1, displays on 127.0.80-84.x
    public class DisplaySettingsTests
    {
        [Fact]
        public void DisplaySettings_PinNameModeActive_SentToTheDisplaysAndSaved()
        {
            using var displays = new Displays();
            var hall = displays.Start("127.0.80.2", name: "Hall");
            var lobby = displays.Start("127.0.80.3", pin: 1234, name: "Lobby");
            using var app = new AppSession("127.0.80.1");
            Assert.Contains("\"127.0.80.3\"", app.Do("wait 1"));   // an empty list scans by itself on start

            // Lobby's pin is not known yet: the app says it, the pin is set on settings0 (a bad one refused)
            app.Do("select lstVw_DisplayList_ItemSelected 127.0.80.3");
            // Lobby's pin is 1234 but the app still holds 0000, so reading its settings fails; the
            // page opens anyway and shows 0000.
            string settings0 = app.Do("tap SETTINGS");
            Assert.Contains("TOAST Failed to read settings from 127.0.80.3", settings0);
            Assert.Contains("=== pgDisplaySettings_L0 \"Display Settings\" //displays/settings0 ===", settings0);
            Assert.Contains("Label lblPin \"0000\"", settings0);
            Assert.StartsWith("PROMPT Set Pin: Pin Number (0000)", app.Do("tap SetPin_Tapped"));
            // "12a4" is not four digits, so it is refused and the label keeps 0000.
            Assert.StartsWith("ALERT Set Pin Error: Pin must be in format '0000' [OK]", app.Do("12a4"));
            Assert.Contains("Label lblPin \"0000\"", app.Do("OK"));
            app.Do("tap SetPin_Tapped");
            Assert.Contains("Label lblPin \"1234\"", app.Do("1234"));

            // the name goes to the display with that pin, and is saved there
            Assert.StartsWith("PROMPT Set Display Name: Display Name", app.Do("tap SetDisplayName_Tapped"));
            // The name goes out with the pin just set, so Lobby accepts it and saves it exactly
            // once.
            Assert.Contains("Label lblDisplayName \"Reception\"", app.Do("Reception"));
            Assert.Equal("Reception", lobby.DeviceName);
            Assert.Equal(1, lobby.CountOf("*M_SAVE"));

            // Options: the mode from the action sheet, sent with STS
            Assert.StartsWith("=== pgDisplaySettings_L1 \"Options\"", app.Do("tap DisplaySettings_Tapped"));
            // The action sheet lists four modes and takes its answer by label text here.
            Assert.StartsWith("ACTIONS Mode: 1) Clock 2) Timer 3) Unit Counter 4) Takt Count (Cancel)", app.Do("tap Mode_Tapped"));
            Assert.Contains("Label \"Takt Count\"", app.Do("Takt Count"));
            // Only TimerStatus & 7 is compared, the bits the mode is checked in.
            Assert.Equal((byte)Display.TmrMode.TaktCount, lobby.TimerStatus & 7);
            // One display was chosen, so Hall must get no STS at all.
            Assert.Equal(0, hall.CountOf("STS"));
            app.Do("back");
            // Two backs lead from Options through settings0 to the display list.
            Assert.StartsWith("=== pgDisplayList", app.Do("back"));
            // leaving settings0 saves the settings on the display (OSE), sent with the new pin
            Assert.True(lobby.CountOf("OSE") >= 1);
            Assert.DoesNotContain(lobby.Commands, c => c.Command == "OSE" && c.Error != 0);

            // all displays: one name for several is refused; the mode goes to each of them
            app.Do("tap ALL DISPLAYS");
            // With several displays the name cannot show one value, so a placeholder is shown.
            Assert.Contains("Label lblDisplayName \"<Multiple Displays>\"", app.Do("tap SETTINGS"));
            app.Do("tap SetDisplayName_Tapped");
            // One name for many displays is refused, and neither display is renamed.
            Assert.StartsWith("ALERT Error: Cannot set same display name on multiple displays [OK]", app.Do("Same"));
            app.Do("OK");
            Assert.Equal("Reception", lobby.DeviceName);
            Assert.Equal("Hall", hall.DeviceName);
            app.Do("tap DisplaySettings_Tapped");
            app.Do("tap Mode_Tapped");
            // Here the action sheet is answered by its number; 2 picks Timer and each display gets
            // it.
            Assert.Contains("Label \"Timer\"", app.Do("2"));
            Assert.Equal((byte)Display.TmrMode.Timer, lobby.TimerStatus & 7);
            Assert.Equal((byte)Display.TmrMode.Timer, hall.TimerStatus & 7);
            app.Do("back");
            app.Do("back");

            // the active switch: one display at once; all of them only after asking
            app.Do("select lstVw_DisplayList_ItemSelected 127.0.80.3");
            Assert.Contains("Switch IsActiveToggle on", app.Do("tap SETTINGS"));
            // On a single display the switch takes effect at once, with no question.
            Assert.Contains("Switch IsActiveToggle off", app.Do("toggle IsActiveToggle"));
            app.Do("back");
            app.Do("tap ALL DISPLAYS");   // only the active ones now
            app.Do("tap SETTINGS");
            // For all displays the app asks first; No below leaves them all active.
            Assert.StartsWith("ALERT Alerts: Do you want to set all displays to Inactive? [Yes/No]", app.Do("toggle IsActiveToggle"));
            app.Do("No");
            app.Do("back");
            Assert.True(app.Exited());

            // saved: the next start knows Lobby's pin, name and that it is inactive; Hall stays active
            using var again = new AppSession("127.0.80.1", app.AppData);
            again.Do("go //displays");
            again.Do("select lstVw_DisplayList_ItemSelected 127.0.80.3");
            string saved = again.Do("tap SETTINGS");
            Assert.Contains("Label lblPin \"1234\"", saved);
            Assert.Contains("Label lblDisplayName \"Reception\"", saved);
            Assert.Contains("Switch IsActiveToggle off", saved);
            again.Do("back");
            again.Do("select lstVw_DisplayList_ItemSelected 127.0.80.2");
            // Hall was never switched off, so it stays active after the restart.
            Assert.Contains("Switch IsActiveToggle on", again.Do("tap SETTINGS"));
        }

        /// <summary>
        /// Setting the pin in settings0 must carry to the clock page, which reads the display with
        /// it.
        /// </summary>
        [Fact]
        public void SetPin_TheDisplayInViewIsReadWithTheNewPin()
        {
            using var displays = new Displays();
            var lobby = displays.Start("127.0.84.2", pin: 1234, name: "Lobby");
            using var app = new AppSession("127.0.84.1");
            Assert.Contains("\"127.0.84.2\"", app.Do("wait 1"));
            app.Do("select lstVw_DisplayList_ItemSelected 127.0.84.2");
            app.Do("tap SETTINGS");
            app.Do("tap SetPin_Tapped");
            app.Do("1234");
            app.Do("back");
            // The log is cleared so only what the clock page sends is counted.
            lobby.ClearCommands();
            Assert.DoesNotContain("TOAST Failed to read current clock time", app.Do("go //clock"));
            // Exactly one GRT and no failure toast: the time was read once, with the new pin.
            Assert.Equal(1, lobby.CountOf("GRT"));
        }

        [Fact]
        public void DisplayInfo_ListsTheDisplay_UpdateFirmwareAsksThenSendsOta()
        {
            using var displays = new Displays();
            var hall = displays.Start("127.0.81.2", name: "Hall");
            // A firmware number is set so the info page has a value to show.
            hall.Firmware = 305;
            using var app = new AppSession("127.0.81.1");
            Assert.Contains("\"127.0.81.2\"", app.Do("wait 1"));

            app.Do("select lstVw_DisplayList_ItemSelected 127.0.81.2");
            app.Do("tap SETTINGS");
            string info = app.Do("tap InfoIconTapped");
            Assert.StartsWith("=== pgDisplayInfo \"Display Info\" //displays/settings0/displayinfo ===", info);
            Assert.Contains("Label \"Firmware = 305\"", info);
            Assert.Contains("Label \"IP = 127.0.81.2\"", info);
            Assert.Contains($"Label \"MAC = {hall.Mac}\"", info);
            Assert.Contains("Label \"Name = Hall\"", info);
            Assert.Contains("Label \"Pin = 0000\"", info);
            Assert.Contains("Label \"ProdModel = D6500\"", info);
            // The SSID is empty because this display was never connected to a network.
            Assert.Contains("Label \"SSID = \"", info);

            const string ask = "ALERT Update Firmware: If an update is available, the display will be offline for 3-5 minutes. [Update/Cancel]";
            // Update Firmware asks first; Cancel returns to the info page and sends no OTA.
            Assert.StartsWith(ask, app.Do("tap UPDATE FIRMWARE"));
            Assert.StartsWith("=== pgDisplayInfo", app.Do("Cancel"));
            Assert.Equal(0, hall.Commands.Count(c => c.Command == "OTA"));
            Assert.StartsWith(ask, app.Do("tap UPDATE FIRMWARE"));
            app.Do("Update");
            // Update sends exactly one OTA.
            Assert.Equal(1, hall.CountOf("OTA"));
            // Back from the info page lands on settings0.
            Assert.StartsWith("=== pgDisplaySettings_L0", app.Do("back"));
        }

        [Fact]
        public void WiFiSetup_ScanListBySignal_PickFillsSsidAndBssid_ConnectSendsConfigureWiFi()
        {
            // Each entry is a comma-separated network; the scan page is checked on its first three
            // fields, name, BSSID and signal.
            string[] seen = { "Office,aa:bb:cc:dd:ee:01,-60,0,6,3", "Lab,aa:bb:cc:dd:ee:02,-40,0,11,3", "Tom&Jerry,aa:bb:cc:dd:ee:03,-75,0,1,0" };
            using var displays = new Displays();
            var hall = displays.Start("127.0.82.2", name: "Hall", wifi: seen);
            var gym = displays.Start("127.0.83.3", pin: 1234, name: "Gym", wifi: seen);   // on another /24: added by IP
            using var app = new AppSession("127.0.82.1");
            Assert.Contains("\"127.0.82.2\"", app.Do("wait 1"));
            app.Do("tap +");
            app.Do("127.0.83.3");
            // Gym is on another /24, so it is added by IP and becomes row 2.
            Assert.Contains("Row 2 \"Gym\" \"127.0.83.3\"", app.Do("1234"));
            // The log is cleared so Sent shows only the Wi-Fi commands that follow.
            gym.ClearCommands();

            // one display, a static address: a blank SSID gets its alert, then the scan list, the pick, the address
            app.Do("select lstVw_DisplayList_ItemSelected 127.0.83.3");
            app.Do("tap SETTINGS");
            string wifi = app.Do("tap WiFiSettings_Tapped");
            Assert.StartsWith("=== WiFiConfiguration \"WiFi Configuration\" //displays/settings0/wifi ===", wifi);
            // The Wi-Fi page shows 0000 until a pin is set, and Connect sends the pin shown.
            Assert.Contains("Label lblPin \"0000\"", wifi);
            app.Do("tap SetPin_Tapped");
            Assert.Contains("Label lblPin \"1234\"", app.Do("1234"));   // Connect sends the pin shown: keep Gym's own
            // Connect with a blank SSID is refused, and no * command reaches Gym.
            Assert.StartsWith("ALERT Alert: SSID cannot be blank [OK]", app.Do("tap CONNECT"));
            app.Do("OK");
            Assert.DoesNotContain(gym.Commands, c => c.Command.StartsWith("*"));

            string scan = app.Do("tap Browse_Tapped");
            Assert.StartsWith("=== WiFiScan \"WiFi Configuration\" //displays/settings0/wifi/wifiscan ===", scan);
            // The title counts the networks, and rows come strongest signal first: -40, -60, -75.
            Assert.Contains("Label lblAwnTitle \"Available WiFi Networks (3)\"", scan);
            Assert.Matches("Row 1 \"Lab\" \"-40\"\\n *\\[#\\d+\\] Row 2 \"Office\" \"-60\"\\n *\\[#\\d+\\] Row 3 \"Tom&Jerry\" \"-75\"", scan);
            // Picking a network returns to the Wi-Fi page with its SSID and BSSID filled in.
            string picked = app.Do("select lstVw_WifiNetworks Tom&Jerry");
            Assert.StartsWith("=== WiFiConfiguration", picked);
            Assert.Contains("Label lblSSID \"Tom&Jerry\"", picked);
            Assert.Contains("Label lblBSSID \"aa:bb:cc:dd:ee:03\"", picked);

            // This toggle makes the address static, as the *I_DHCP 0 in the sequence below shows.
            app.Do("toggle dhcpEnabled");
            app.Do("tap SetIP_Tapped");
            // An octet of 999 is refused with a format alert, and the address is asked again.
            Assert.StartsWith("ALERT Error: Format should be 192.168.100.100 [OK]", app.Do("127.0.83.999"));
            app.Do("OK");
            app.Do("tap SetIP_Tapped");
            app.Do("127.0.83.3");
            app.Do("tap SetSubnet_Tapped");
            app.Do("255.255.255.0");
            app.Do("tap SetGateway_Tapped");
            Assert.Contains("Label lblGateway \"127.0.83.1\"", app.Do("127.0.83.1"));
            // Connect sends the settings to Gym and reports the display name and the SSID.
            Assert.Contains("ALERT Saved: Connected display 'Gym' to WiFi Tom&Jerry [OK]", app.Do("tap CONNECT"));
            Assert.Contains("=== pgDisplaySettings_L0", app.Do("OK"));   // back on settings0
            // The order is fixed: no *I_BSSD because chkBSSID is off, no *M_DID_ because no name
            // was set, and the pin goes just before *W_CON_.
            Assert.Equal(new[]
            {
                "*I_SSID Tom&Jerry", "*I_SECM 0", "*I_PWD_ ", "*I_DHCP 0", "*I_IPAD 127.0.83.3", "*I_NETM 255.255.255.0",
                "*I_GATE 127.0.83.1", "*M_PIN_ 1234", "*W_CON_ 1",
            }, Sent(gym));
            Assert.Equal("Tom&Jerry", gym.ConnectedSsid);
            Assert.False(gym.Dhcp);
            Assert.Equal("127.0.83.3", gym.IpAddress);
            Assert.Equal("127.0.83.1", gym.Gateway);
            Assert.Equal(1234, gym.Pin);
            // Only Gym was chosen, so Hall gets no settings command.
            Assert.Equal(0, hall.Commands.Count(c => c.Command.StartsWith("*")));
            Assert.StartsWith("=== pgDisplayList", app.Do("back"));
            // The static address chosen is the one saved for Gym, found by its MAC.
            Assert.Equal("127.0.83.3", Saved(app).Single(d => d.MAC == gym.Mac).IP);   // the static address saved

            // all displays, DHCP, the BSSID kept, a new name, password and pin: each display takes the whole sequence,
            // the new pin in force from *W_CON_ on (sent with the pin each display had)
            gym.ClearCommands();
            app.Do("tap ALL DISPLAYS");
            app.Do("tap SETTINGS");
            app.Do("tap WiFiSettings_Tapped");
            app.Do("tap Browse_Tapped");
            app.Do("select lstVw_WifiNetworks Office");
            // Checking chkBSSID makes the sequence carry *I_BSSD with the picked network's BSSID.
            app.Do("toggle chkBSSID");
            app.Do("tap SetPassword_Tapped");
            app.Do("secret123");
            app.Do("tap SetDisplayName_Tapped");
            app.Do("Stage");
            app.Do("tap SetPin_Tapped");
            string filled = app.Do("4321");
            Assert.Contains("Label lblSSID \"Office\"", filled);
            Assert.Contains("CheckBox chkBSSID checked", filled);
            Assert.Contains("Label lblBSSID \"aa:bb:cc:dd:ee:01\"", filled);
            Assert.Contains("Label lblWiFiPwd \"secret123\"", filled);
            Assert.Contains("Label lblDisplayName \"Stage\"", filled);
            Assert.Contains("Label lblPin \"4321\"", filled);
            Assert.Contains("Switch dhcpEnabled on", filled);

            // one alert for each display
            string first = app.Do("tap CONNECT"), second = app.Do("OK");
            Assert.Matches("ALERT Saved: Connected display '(Hall|Gym)' to WiFi Office \\[OK\\]", first);
            Assert.Matches("^ALERT Saved: Connected display '(Hall|Gym)' to WiFi Office \\[OK\\]", second);
            Assert.NotEqual(first.Contains("'Hall'"), second.Contains("'Hall'"));
            Assert.Contains("=== pgDisplaySettings_L0", app.Do("OK"));
            // For all displays the name goes first, *I_DHCP is 1 and no static address is sent;
            // *I_SECM differs from the Tom&Jerry run.
            var expected = new[]
            {
                "*M_DID_ Stage", "*I_SSID Office", "*I_BSSD aa:bb:cc:dd:ee:01", "*I_SECM 8", "*I_PWD_ secret123", "*I_DHCP 1",
                "*M_PIN_ 4321", "*W_CON_ 1",
            };
            foreach (var disp in new[] { hall, gym })
            {
                Assert.Equal(expected, Sent(disp));
                Assert.Equal("Office", disp.ConnectedSsid);
                Assert.Equal("aa:bb:cc:dd:ee:01", disp.ConnectedBssid);
                Assert.Equal("secret123", disp.Password);
                Assert.True(disp.Dhcp);
                Assert.Equal("Stage", disp.DeviceName);
                Assert.Equal(4321, disp.Pin);
            }
            Assert.True(app.Exited());

            // saved: the new pin; a display that took DHCP is kept by its MAC without an address (its new one is not known yet)
            var saved = Saved(app);
            // Both displays stay saved, with the new pin, matched by MAC.
            Assert.Equal(2, saved.Length);
            Assert.All(saved, d => Assert.Equal("4321", d.Pin));
            Assert.Equal(new[] { hall.Mac, gym.Mac }, saved.Select(d => d.MAC).OrderBy(m => m));
            // The address is empty or null: after DHCP the app cannot know the new one.
            Assert.All(saved, d => Assert.Equal("", d.IP ?? ""));
        }

        // the displays the app saved in its SQLite file
        static Display[] Saved(AppSession app)
        {
            // The database is opened read-only from the session's AppData folder, so the check
            // cannot change what the app saved.
            using var db = new SQLiteConnection(Path.Combine(app.AppData, "D6500.db3"), SQLiteOpenFlags.ReadOnly);
            return db.Table<Display>().ToArray();
        }

        // the Wi-Fi module's settings commands a display took, in order: "command argument" (each answered without error)
        static string[] Sent(EmulatedDisplay disp) =>
            disp.Commands.Where(c => c.Command.StartsWith("*"))
                .Select(c => c.Error == 0 ? $"{c.Command} {c.ArgsText}" : $"{c.Command} {c.ArgsText} -> error {c.Error}").ToArray();
    }
}
