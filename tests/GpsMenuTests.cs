/*
 * Exercises GPS following, GPS Setup, Radio Detection and the main-menu account and storage forms,
 * with fake receivers fed from temporary text files named in environment settings. Results are
 * checked in device.cfg, the screen dump and GpsController fields. Two tests call GpsController
 * and DeviceSettings directly, and GpsFixAndFollowRules runs entirely on the UI thread through
 * FeatureTests.Ui. The iOS test switches the reported platform by reflection and sets Android back
 * in finally, so later tests in the process see the usual platform.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using NorvoRo.Phone;
using Xamarin.Forms;
using Xunit;

namespace NorvoRo.Tests
{
    /// <summary>
    /// GPS sources and following, the Radio Detection test, and the main menu's account and
    /// storage forms, with the GPS rules they rest on.
    /// </summary>
    public class GpsMenuTests
    {
        static string tempFile(string text)
        {
            // A GUID in the name gives each call its own file, so tests never share a feed.
            string path = Path.Combine(Path.GetTempPath(), "norvoro-dev-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        static JObject deviceCfg()
        {
            // Throws when the file is missing or is not a JSON object.
            return JObject.Parse(File.ReadAllText(Path.Combine(TestPhone.PhoneData, "device.cfg")));
        }

        /// <summary>
        /// Starts with no map and goes from the Offline Maps list to the main menu.
        /// </summary>
        static void mainMenu(params string[] env)
        {
            TestPhone.Launch(null, env);
            TestPhone.Do("tap btnBack.png");
            TestPhone.Do("tap btnMenu.png");
        }

        [Fact]
        public void OnboardGpsIsFollowedUntilTheMapIsPanned()
        {
            // fixes 0.02 degrees apart, each one off the screen of the one before
            string fixes = tempFile(String.Concat(Enumerable.Range(0, 30).Select(i => (45.43 + 0.02 * i).ToString("0.00") + " -75.68 70 3\n")));
            TestPhone.Launch(() =>
            {
                TestPhone.PlaceMap(1);
                File.WriteAllText(Path.Combine(TestPhone.PhoneData, "device.cfg"), "{\"mid\":1,\"user\":\"demo\",\"pwd\":\"demo1234\",\"did\":3,\"gpsSource\":\"Device's Onboard GPS\"}");
            }, "NORVORO_GPS_FIXES=" + fixes);
            TestPhone.Do("tap btnGps.png");
            GpsController gps = MainPage.Current.m_gps;
            // Reads the extents on the UI thread and tests the current fix against them.
            Func<bool> fixInView = () => FeatureTests.Ui(() => MainPage.Current.m_view.GetExtents().Contains(new LatLon(gps.lat, gps.lon)));
            // lat above 45.44 means at least the second line has been taken while following is on.
            Assert.True(TestPhone.WaitFor(() => FeatureTests.Ui(() => gps.following && gps.lat > 45.44)));
            Assert.True(fixInView());

            // A 2000 px pan ends following; after two more seconds of fixes 0.02 degrees apart,
            // the fix has left the screen, so the view no longer tracks it.
            TestPhone.Do("pan 2000 0");
            Assert.False(FeatureTests.Ui(() => gps.following));
            TestPhone.Do("wait 2");
            Assert.False(fixInView());

            // the setup form shows the running onboard source, not GPS Off
            TestPhone.Do("tap btnMenu.png");
            // The newlines on both sides make this match a whole screen line.
            Assert.Contains("\nDevice's Onboard GPS\n", TestPhone.Do("tap \"GPS Setup\"") + TestPhone.Do("screen"));
        }

        [Fact]
        public void IosGpsTurnedOffInSetupLetsTheGpsButtonOpenSetup()
        {
            string fixes = tempFile("45.421 -75.699 70 3\n45.422 -75.699 70 3\n");
            TestPhone.Launch(() =>
            {
                TestPhone.PlaceMap(1);
                File.WriteAllText(Path.Combine(TestPhone.PhoneData, "device.cfg"), "{\"mid\":1,\"gpsSource\":\"Device's Onboard GPS\"}");
            }, "NORVORO_GPS_FIXES=" + fixes);
            // the phone as NORVORO_PLATFORM=iOS makes it, for this test only
            PropertyInfo platform = typeof(PlatformServices).GetProperty("RuntimePlatform");
            // Sets RuntimePlatform on Device.PlatformServices so the app sees iOS; finally
            // restores Android even when an assertion fails.
            platform.SetValue(Device.PlatformServices, Device.iOS);
            try
            {
                TestPhone.Do("tap btnGps.png");
                // hasFix(5, 5) needs a fix at most 5 s old with uncertainty within 5.
                Assert.True(TestPhone.WaitFor(() => FeatureTests.Ui(() => MainPage.Current.m_gps.hasFix(5, 5))));
                TestPhone.Do("tap btnMenu.png");
                TestPhone.Do("tap \"GPS Setup\"");
                TestPhone.Do("pick \"GPS Off\"");
                TestPhone.Do("tap Close");
                // After GPS Off is chosen in setup, the GPS button opens the source picker and
                // following stays off.
                Assert.Contains("Select a GPS source", TestPhone.Do("tap btnGps.png") + TestPhone.Do("screen"));
                Assert.False(FeatureTests.Ui(() => MainPage.Current.m_gps.following));
            }
            finally
            {
                platform.SetValue(Device.PlatformServices, Device.Android);
            }
        }

        [Fact]
        public void BluetoothReceiverIsChosenInSetup()
        {
            string rx = tempFile("45.411 -75.691 10 2\n");
            // The value names a receiver Rx1 read from rx, so Rx1 appears as a pick in GPS Setup.
            mainMenu("NORVORO_BT_GPS=Rx1=" + rx);
            TestPhone.Do("tap \"GPS Setup\"");
            TestPhone.Do("pick Rx1");
            // The status line shows seven decimals, and the chosen receiver is saved as gpsSource.
            Assert.True(TestPhone.WaitFor(() => TestPhone.Do("screen").Contains("Quality: Bluetooth GPS | Lat: 45.4110000 | Lon:-75.6910000")));
            Assert.Equal("Rx1", (string)deviceCfg()["gpsSource"]);
        }

        [Fact]
        public void RadioDetectionTestShowsTheLatestLineUntilClosed()
        {
            string rd = tempFile("Signal 10\nSignal 20\nDepth 1.2m\n");
            mainMenu("NORVORO_RD=RD8100=" + rd);
            TestPhone.Do("tap \"Radio Detection Test\"");
            TestPhone.Do("pick RD8100");
            // Waits for the file's last line to show as a whole line.
            Assert.True(TestPhone.WaitFor(() => TestPhone.Do("screen").Contains("\nDepth 1.2m\n")));
            TestPhone.Do("tap Close");

            // A line appended after Close never shows: on reopening, the form still has 1.2m and
            // no 9.9m within the waits.
            File.AppendAllText(rd, "Depth 9.9m\n");
            TestPhone.Do("wait 2");
            TestPhone.Do("tap btnMenu.png");
            TestPhone.Do("tap \"Radio Detection Test\"");
            TestPhone.Do("wait 1.5");
            string s = TestPhone.Do("screen");
            Assert.Contains("\nDepth 1.2m\n", s);
            Assert.DoesNotContain("9.9m", s);
        }

        /// <summary>
        /// hasFix age and accuracy limits, following versus zoomToNextFix in UpdatePosition,
        /// OnViewChanged, and the cleared state after Connect.
        /// </summary>
        [Fact]
        public void GpsFixAndFollowRules()
        {
            TestPhone.Launch();
            MapView view = MainPage.Current.m_view;
            FeatureTests.Ui(() =>
            {
                // Null for the last two constructor arguments is enough to exercise hasFix and
                // UpdatePosition against the live view.
                GpsController g = new GpsController(MainPage.Current, null, null);
                g.timeOfFix = DateTime.Now.AddSeconds(-3);
                g.uncertainty = 4.2;
                // A fix 3 s old with uncertainty 4.2 passes hasFix(5, 5) but fails an age limit of
                // 2. With uncertainty 60, a limit of 50 fails, while 0 lifts the uncertainty
                // check.
                Assert.True(g.hasFix(5, 5));
                Assert.False(g.hasFix(2, 5));
                g.uncertainty = 60;
                Assert.False(g.hasFix(5, 50));
                Assert.True(g.hasFix(5, 0));

                // following: a fix well inside leaves the view, one near the edge pans to it
                view.SetView(45.42, -75.70, 16);
                LatLonBox before = view.GetExtents();
                g.following = true;
                g.zoomToNextFix = false;
                // A fix 0.0001 degree from the centre leaves the extents unchanged to 9 places.
                g.lat = 45.4201;
                g.lon = -75.7001;
                g.UpdatePosition();
                Assert.Equal(before.min.lat, view.GetExtents().min.lat, 9);
                // Puts the fix 5% of the view height below the top edge. After the pan it lies
                // inside Expand(-0.1) of the view, zoom stays 16 and zoomToNextFix stays false.
                g.lat = before.max.lat - (before.max.lat - before.min.lat) * 0.05;
                g.UpdatePosition();
                Assert.True(view.GetExtents().Expand(-0.1).Contains(new LatLon(g.lat, g.lon)));
                Assert.False(g.zoomToNextFix);
                Assert.Equal(16, MapView.CalculateZoomPerScale(view.yscale));

                // not following: zoomToNextFix zooms in on the next fix once
                g.following = false;
                // Without following, zoomToNextFix centres the next fix at zoom 18 to 19. The fix
                // after that, at 45.50, moves nothing, because the flag is used up.
                g.zoomToNextFix = true;
                g.lat = 45.40;
                g.lon = -75.72;
                g.UpdatePosition();
                Assert.True(view.GetExtents().Contains(new LatLon(45.40, -75.72)));
                Assert.InRange(MapView.CalculateZoomPerScale(view.yscale), 18, 19);
                g.lat = 45.50;
                g.UpdatePosition();
                Assert.False(view.GetExtents().Contains(new LatLon(45.50, -75.72)));

                // a suppressed follow does not pan; the view change then ends following
                g.following = true;
                // suppressFollow blocks the pan; OnViewChanged then clears both following and
                // suppressFollow.
                g.suppressFollow = true;
                g.UpdatePosition();
                Assert.False(view.GetExtents().Contains(new LatLon(45.50, -75.72)));
                g.OnViewChanged(view);
                Assert.False(g.following);
                Assert.False(g.suppressFollow);

                MainPage.Current.m_deviceSettings.gpsSource = GpsController.NONE;
                g.following = true;
                g.timeOfFix = DateTime.Now;
                // With source NONE, Connect returns false and resets lat, lon, uncertainty,
                // timeOfFix and following. After that, hasFix fails even with a huge age limit.
                Assert.False(g.Connect().Result);
                Assert.Equal((0.0, 0.0, 999.9, DateTime.MinValue, false), (g.lat, g.lon, g.uncertainty, g.timeOfFix, g.following));
                Assert.False(g.hasFix(1e9, 0));
            });
        }

        [Fact]
        public void DeviceSettingsDefaults()
        {
            TestPhone.Launch();
            string path = DeviceSettings.GetConfigPath();
            // A missing file gives mid 0, user null and did 0. An empty file still loads, {} gives
            // gpsSource NONE, and the unknown key newer does not stop mid and gpsSource from being
            // read.
            File.Delete(path);
            DeviceSettings s = DeviceSettings.LoadFromFile();
            Assert.Equal((0, null, 0), (s.mid, s.user, s.did));
            File.WriteAllText(path, "");
            Assert.Equal(0, DeviceSettings.LoadFromFile().mid);
            File.WriteAllText(path, "{}");
            Assert.Equal(GpsController.NONE, DeviceSettings.LoadFromFile().gpsSource);
            File.WriteAllText(path, "{\"mid\":2,\"gpsSource\":\"Rx1\",\"newer\":5}");
            s = DeviceSettings.LoadFromFile();
            Assert.Equal((2, "Rx1"), (s.mid, s.gpsSource));
        }

        [Fact]
        public void AccountIsSavedAndUsedByTheNextLogin()
        {
            mainMenu();
            TestPhone.Do("tap Account");
            TestPhone.Do("type User demo");
            TestPhone.Do("type Password demo1234");
            TestPhone.Do("type \"Device Number\" 3");
            // Save shows Saved as its own line and writes user, pwd and did to device.cfg.
            Assert.Contains("\nSaved\n", TestPhone.Do("tap Save") + TestPhone.Do("screen"));
            JObject cfg = deviceCfg();
            Assert.Equal(("demo", "demo1234", 3), ((string)cfg["user"], (string)cfg["pwd"], (int)cfg["did"]));

            // Download New Map then lists the online maps, using the saved account.
            TestPhone.Do("tap btnBack.png");
            TestPhone.Do("tap \"Offline Maps\"");
            TestPhone.Do("tap \"Download New Map\"");
            string s = TestPhone.Do("screen");
            Assert.Contains("My Online Maps", s);
            Assert.Contains(" Sample Town", s);
        }

        [Fact]
        public void StorageShowsAndDeletesTheTileCache()
        {
            TestPhone.Launch(() =>
            {
                Directory.CreateDirectory(Path.Combine(TestPhone.PhoneData, "OSM"));
                // The 5000-byte file counts towards both the background and the street tile
                // totals.
                File.WriteAllBytes(Path.Combine(TestPhone.PhoneData, "OSM", "old.tile"), new byte[5000]);
            });
            TestPhone.Do("tap btnBack.png");
            TestPhone.Do("tap btnMenu.png");
            string s = TestPhone.Do("tap Storage") + TestPhone.Do("screen");
            // The lambda reads s as it stands when called, so the checks after the delete parse
            // the new screen; thousands commas are dropped before parsing.
            Func<string, long> bytes = label => long.Parse(Regex.Match(s, label + ": ([0-9,]+) bytes").Groups[1].Value.Replace(",", ""));
            Assert.InRange(bytes("Background tiles"), 5000, long.MaxValue);
            Assert.InRange(bytes("Street tiles"), 5000, long.MaxValue);
            Assert.Contains("Free space: ", s);

            // Deleting the cache brings both totals to 0 and removes the file itself.
            s = TestPhone.Do("tap \"Delete cached tiles\"") + TestPhone.Do("screen");
            Assert.Equal(0, bytes("Background tiles"));
            Assert.Equal(0, bytes("Street tiles"));
            Assert.False(File.Exists(Path.Combine(TestPhone.PhoneData, "OSM", "old.tile")));
        }
    }
}
