/*
 * Tests the shared server classes, each test in its own temporary folder that Dispose deletes.
 * Sensor checks point HP_CONF_FILE and the sensor file into that folder. Rate rewrites sensors.txt
 * with one reading per call and returns the status that HW assigns. The add-in test builds a real
 * package with wixl. The notification test points WHSInfoClass at the folder and listens through
 * Recorder. The light tests write through one object and read back through the registry or through
 * a second object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using HPConfiguration;
using HPMediaSmartServer;
using Microsoft.HomeServer.SDK.Interop.v1;
using Microsoft.Win32;
using Xunit;

namespace HPConfiguration.Tests
{
    /// <summary>
    /// The server classes the services and the console share: sensor bounds, add-in packages,
    /// notifications posted to the host, and the front panel's registry values.
    /// </summary>
    public class HPMediaSmartServerTests : IDisposable
    {
        /// <summary>
        /// Matches the HW getters, which return the reading and set the status through the ref
        /// argument, so Rate can drive any of them.
        /// </summary>
        private delegate double Reading(ref SensorStatus status);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private string dir = Path.Combine(Path.GetTempPath(), "mss-" + Guid.NewGuid().ToString("N"));

        public HPMediaSmartServerTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HP_CONF_FILE", null);
            Directory.Delete(dir, true);
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Up to 50 checks 100 ms apart, about five seconds, then a last check whose result is
            // returned.
            for (int i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        private SensorStatus Rate(Reading read, string sensor, string value)
        {
            // Overwrites the file with a single line, for example BottomFan=450, so only that
            // sensor has a reading.
            File.WriteAllText(Path.Combine(dir, "sensors.txt"), sensor + "=" + value + "\n");
            // Starts at SensorOK, so a getter that leaves the status alone reads as OK.
            SensorStatus status = SensorStatus.SensorOK;
            read(ref status);
            return status;
        }

        [Fact]
        public void HW_RatesEachSensorKindAgainstItsIniBounds()
        {
            string ini = Path.Combine(dir, "test.ini");
            // Each bound is four comma-separated fields. The asserts below show them as critical
            // low, warning low, warning high and critical high, and an empty field sets no bound
            // on that side. For V12, 12.1 lies inside 11.5 to 12.5 and is OK, 12.7 lies between
            // 12.5 and 13.0 and warns, and 10.9 lies below 11.0 and is critical.
            File.WriteAllText(ini, "[HealthMon]\nPollingInterval=30\nBottomFan=300,500,,\nCPUTemp=,,65,75\nV12=11.0,11.5,12.5,13.0\n");
            Environment.SetEnvironmentVariable("HP_CONF_FILE", ini);
            Environment.SetEnvironmentVariable(SensorChip.Sensors.ENV_SENSOR_FILE, Path.Combine(dir, "sensors.txt"));
            HW hw = new HW();
            // PollingInterval=30 reads as 30 seconds.
            Assert.Equal(TimeSpan.FromSeconds(30), hw.PollingInterval);

            Reading fan = delegate(ref SensorStatus s) { return hw.GetBottomFanRPM(ref s); };
            Assert.Equal(SensorStatus.SensorOK, Rate(fan, "BottomFan", "1200"));
            Assert.Equal(SensorStatus.SensorWarn, Rate(fan, "BottomFan", "450"));
            Assert.Equal(SensorStatus.SensorCrit, Rate(fan, "BottomFan", "250"));

            Reading cpu = delegate(ref SensorStatus s) { return hw.GetCPUTemp(ref s); };
            Assert.Equal(SensorStatus.SensorOK, Rate(cpu, "CPUTemp", "40"));
            Assert.Equal(SensorStatus.SensorWarn, Rate(cpu, "CPUTemp", "70"));
            Assert.Equal(SensorStatus.SensorCrit, Rate(cpu, "CPUTemp", "80.5"));

            Reading volts = delegate(ref SensorStatus s) { return hw.GetVolts12V(ref s); };
            Assert.Equal(SensorStatus.SensorOK, Rate(volts, "V12", "12.1"));
            Assert.Equal(SensorStatus.SensorWarn, Rate(volts, "V12", "12.7"));
            Assert.Equal(SensorStatus.SensorCrit, Rate(volts, "V12", "10.9"));
            SensorStatus status = SensorStatus.SensorOK;
            // sensors.txt still holds V12=10.9 from the last Rate call, and the getter returns
            // that reading, compared to three decimal places.
            Assert.Equal(10.9, volts(ref status), 3);

            // bounds are read again on LoadSensorBounds; a sensor without bounds is not checked
            File.WriteAllText(ini, "[HealthMon]\n");
            hw.LoadSensorBounds();
            Assert.Equal(SensorStatus.SensorOK, Rate(volts, "V12", "10.9"));
            // With no PollingInterval in the ini, the interval falls back to 60 seconds.
            Assert.Equal(TimeSpan.FromSeconds(60), hw.PollingInterval);
        }

        [Fact]
        public void MsiPackage_ReadsAWixlPackageAndItsUninstallKey()
        {
            const string code = "{A1B2C3D4-2222-3333-4444-555555555555}";
            string wxs = Path.Combine(dir, "addin.wxs");
            File.WriteAllText(wxs, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\">\n" +
                "<Product Id=\"" + code + "\" Name=\"Sample Add-In\" Language=\"1033\" Version=\"1.0.0\" Manufacturer=\"Test\" UpgradeCode=\"{A1B2C3D4-2222-3333-4444-666666666666}\">\n" +
                "<Package InstallerVersion=\"200\" Compressed=\"yes\"/>\n" +
                "<Property Id=\"ARPCOMMENTS\" Value=\"Adds a sample tab\"/>\n" +
                "<Directory Id=\"TARGETDIR\" Name=\"SourceDir\"/>\n<Feature Id=\"Main\" Level=\"1\"/>\n</Product>\n</Wix>\n");
            Directory.CreateDirectory(MsiPackage.AddInsDir);
            try
            {
                // wixl builds a real package from the wxs file straight into the add-ins folder
                // that GetAddIns scans.
                Process wixl = Process.Start(new ProcessStartInfo("wixl",
                    "-o \"" + Path.Combine(MsiPackage.AddInsDir, "Sample.msi") + "\" \"" + wxs + "\"") { UseShellExecute = false });
                wixl.WaitForExit();
                Assert.Equal(0, wixl.ExitCode);

                // Name comes from the Product element, ProductCode from its Id, and Description
                // from the ARPCOMMENTS property.
                MsiPackage pak = Assert.Single(MsiPackage.GetAddIns());
                Assert.Equal(new Guid(code), pak.ProductCode);
                Assert.Equal("Sample Add-In", pak.Name);
                Assert.Equal("Adds a sample tab", pak.Description);
                // IsInstalled is read again on each access. It is false until an uninstall key
                // named by the product code exists under LocalMachine, and true once that key
                // exists.
                Assert.False(pak.IsInstalled);
                Registry.LocalMachine.CreateSubKey(KeyNames.REG_UNINSTALL + @"\" + code).Close();
                Assert.True(pak.IsInstalled);
                Registry.LocalMachine.DeleteSubKey(KeyNames.REG_UNINSTALL + @"\" + code);

                File.WriteAllText(Path.Combine(MsiPackage.AddInsDir, "Broken.msi"), "not a package");
                // One unreadable .msi makes the whole scan throw, rather than being skipped.
                Assert.Throws<IOException>(() => MsiPackage.GetAddIns());
            }
            finally
            {
                // The add-ins folder is shared rather than per test, so it is removed whatever the
                // outcome.
                Directory.Delete(MsiPackage.AddInsDir, true);
            }
        }

        /// <summary>
        /// Records each notification as one string: type, id and severity as a number, then header,
        /// description and help section separated by bars.
        /// </summary>
        private class Recorder : INotificationCallback
        {
            public List<string> Heard = new List<string>();

            public bool Has(string s)
            {
                // Calls may arrive on another thread, so reads and writes of Heard share one lock.
                lock (Heard) return Heard.Contains(s);
            }

            public void NotificationChanged(string UniqueID, WHS_Notification_Type Type, WHS_Notification_Severity Severity,
                int IsSuppressed, string textHeader, string textDescription, string helpFilename, string helpSection,
                string helpLinkText)
            {
                lock (Heard) Heard.Add(Type + " " + UniqueID + " " + (int)Severity + " " + textHeader + "|" + textDescription + "|" + helpSection);
            }

            public void PhysicalDiskChanged(IDiskInfo pDiskInfo) { }
            public void BackupStateChanged(WHSBackupState State) { }
            public void UserInfoChanged() { }
        }

        [Fact]
        public void WHSNotification_AddRepostRemove_AreRecordedByTheHostAndHeard()
        {
            // WHSInfoClass keeps notifications as files under this folder, one file per id in
            // notifications.
            Environment.SetEnvironmentVariable(WHSInfoClass.ENV_STUB_DIR, dir);
            WHSInfoClass whs = new WHSInfoClass();
            whs.Init("test");
            Recorder heard = new Recorder();
            whs.RegisterForNotifications(heard);
            string file = Path.Combine(Path.Combine(dir, "notifications"), "Fan-Speeds");

            WHSNotification n = new WHSNotification("Fan-Speeds", "OK", "All fans turn",
                WHS_Notification_Severity.WHSNotification_Informational, "help.chm", "fans", "More");
            n.Add(whs);
            // Informational is written as Severity=Info and is heard with severity 0.
            Assert.Contains("Severity=Info\nHeader=OK\nMessage=All fans turn\n", File.ReadAllText(file));
            // The callback arrives asynchronously, hence the wait.
            Assert.True(WaitFor(() => heard.Has("WHS_Notification_Type_Alert Fan-Speeds 0 OK|All fans turn|fans")));

            n.Severity = WHS_Notification_Severity.WHSNotification_Warning;
            n.Header = "Fan slow";
            n.Message = "Upper fan\nbelow bound";
            n.Repost();
            // In the file the message's newline is written as backslash-n, while the callback
            // hears the real newline. Warning is heard as severity 1.
            Assert.Contains("Severity=Warning\nHeader=Fan slow\nMessage=Upper fan\\nbelow bound\n", File.ReadAllText(file));
            Assert.True(WaitFor(() => heard.Has("WHS_Notification_Type_Alert Fan-Speeds 1 Fan slow|Upper fan\nbelow bound|fans")));

            n.Remove();
            // Remove deletes the file and is heard as a Removed notification carrying the last
            // header and message.
            Assert.False(File.Exists(file));
            Assert.True(WaitFor(() => heard.Has("WHS_Notification_Type_Removed Fan-Speeds 1 Fan slow|Upper fan\nbelow bound|fans")));
            // Reposting after Remove does not create the file again.
            n.Repost();
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void Lights_WriteTheRegistryValuesKeyNamesNameAndReadThemBack()
        {
            new HealthLED("Disk").State = HealthStatus.Red;
            // HS_OK is written as the text Green. The true form writes REG_HEALTH, while the named
            // form writes its own value, such as REG_HEALTH_DISK.
            new HealthLED(true).State = HealthStatus.HS_OK;
            Assert.Equal("Red", RegistryHelper.GetStringValue(KeyNames.REG_HPMSS_HEALTH, KeyNames.REG_HEALTH_DISK, ""));
            Assert.Equal("Green", RegistryHelper.GetStringValue(KeyNames.REG_HPMSS_HEALTH, KeyNames.REG_HEALTH, ""));
            Assert.Equal(HealthStatus.Red, new HealthLED("Disk").State);

            LEDBrightness brightness = new LEDBrightness(true);
            brightness.Brightness = 12;
            // 12 is stored as 9, the highest brightness kept.
            Assert.Equal(9, RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_LEDS, KeyNames.REG_LED_BRIGHTNESS, -1));
            brightness.Brightness = 0;
            brightness.SetVisible();
            // After brightness 0, SetVisible leaves 1 stored, as a fresh object reads it.
            Assert.Equal(1, new LEDBrightness().Brightness);

            new LEDTheme(false).RunningTheme = 2;
            Assert.Equal(2, RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_LEDS, KeyNames.REG_LED_THEME, -1));
            // A second object reads theme 2 back, which gives a theme named Red that does not use
            // the system LEDs.
            LEDTheme theme = new LEDTheme(true);
            Assert.False(theme.UseSystemLEDs);
            Assert.Equal("Red", theme.Name);

            DiskTray tray = new DiskTray(true, 1);
            tray.Name = "Disk 1";
            tray.State = WHSDiskStatus.Missing;
            tray.StartBlink();
            // Each tray has its own subkey under the drives key, named by its number.
            string key = KeyNames.REG_HPMSS_DRIVES + @"\1";
            Assert.Equal("Disk 1", RegistryHelper.GetStringValue(key, KeyNames.REG_DRIVE_NAME, ""));
            Assert.Equal("Missing", RegistryHelper.GetStringValue(key, KeyNames.REG_DRIVE_STATE, ""));
            // StartBlink sets a Blink value of 1 on the tray's key.
            Assert.Equal(1, RegistryHelper.GetIntValue(key, "Blink", 0));
            Assert.Equal(WHSDiskStatus.Missing, new DiskTray(false, 1).State);
        }

        [Fact]
        public void LEDBrightness_Changed_FiresWhenAnotherWriterChangesIt()
        {
            LEDBrightness console = new LEDBrightness();
            console.Brightness = 3;
            int heard = -1;
            // Hooked after this object's own write of 3.
            console.Changed = delegate(int b) { heard = b; };

            // A write from a second object is noticed and reported with the new value.
            new LEDBrightness(true).Brightness = 7;
            Assert.True(WaitFor(() => heard == 7));

            heard = -1;
            console.Brightness = 5;
            // This object's own write is not reported back to it. The pause gives any change event
            // time to arrive.
            Thread.Sleep(1200);
            Assert.Equal(-1, heard);
        }
    }
}
