/*
 * Tests the HPHealthMon service, giving each test its own ServiceRun built from an ini text and an
 * optional callback that writes files into the run folder before Start. Tests drive the service
 * through files, registry values and a local TCP connection, then use ServiceRun.Until to poll for
 * the notices it posts, its log and the registry and ini values it writes. Notices are read with
 * run.Notice, which the code treats as text of key=value lines, or null once a notice is gone.
 * Tests that change a shared registry value set it before the run and put it back near the end.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using HPConfiguration;
using HPMediaSmartServer;
using Microsoft.Win32;
using Xunit;

namespace GallaTo.Tests
{
    public class HealthMonTests
    {
        /// <summary>
        /// Polling intervals of 1 let the tests see changes within seconds. With these bounds the
        /// tests expect a BottomFan reading of 100 (below 300) to be critical, 1200 to be fine, and
        /// a V33 reading of 3.1 (between 3.0 and 3.14) to be only a warning.
        /// </summary>
        internal const string Ini = "[env]\nHP_DATA_DIR=$DIR/data\n[Server]\n[Webshare]\n[HealthMon]\nPollingInterval=1\n" +
            "BottomFan=300,500,,\nV33=3.0,3.14,3.47,3.6\nSMPollInterval=1\nNMPollInterval=1\n";
        /// <summary>
        /// Every reading here is one the tests expect to count as in range, so writing this text
        /// back clears all hardware notices.
        /// </summary>
        private const string Readings = "UpperFan=1200\nBottomFan=1200\nCPUTemp=50\nVCCP=1.2\nV33=3.3\nV18=1.8\nV12=12\nV5=5\nVAUX=3.3\n";

        internal static bool Has(string notice, params string[] lines)
        {
            // A missing notice never matches; a present notice matches only if it contains every
            // given line as a substring, so passing no lines matches any notice.
            return notice != null && Array.TrueForAll(lines, notice.Contains);
        }

        private static string IniValue(string section, string key)
        {
            // A new IniFile is built and loaded on every call, so each poll sees whatever the
            // service wrote last.
            IniFile ini = new IniFile();
            ini.WorkingSection = section;
            ini.Load();
            return ini.GetString(key, null);
        }

        private static string HardwareLight()
        {
            // Returns null, not an empty string, while the service has not yet written the
            // hardware light.
            return RegistryHelper.GetStringValue(KeyNames.REG_HPMSS_HEALTH, KeyNames.REG_HEALTH_HW, null);
        }

        [Fact]
        public void SensorsOutOfBoundsPostNoticesAndTurnTheHardwareLightCritical()
        {
            // Voltage warnings are switched on before the run so the out-of-band V33 reading
            // yields a warning notice; the test switches them back off at its end.
            RegistryHelper.SetBoolValue(KeyNames.REG_VOLTAGE_WARNINGS, true);
            using (ServiceRun run = new ServiceRun(Ini, dir => File.WriteAllText(dir + "/sensors.txt",
                Readings.Replace("BottomFan=1200", "BottomFan=100").Replace("V33=3.3", "V33=3.1"))))
            {
                run.Start("HPHealthMon");
                Assert.True(ServiceRun.Until(() => Has(run.Notice("HPMediaSmart-Fan-Speeds"), "Severity=Error", "Header=Hardware critical")));
                Assert.True(ServiceRun.Until(() => Has(run.Notice("HPMediaSmart-Voltages"), "Severity=Warning", "Header=Hardware warning")));
                Assert.True(ServiceRun.Until(() => HardwareLight() == "Red"));

                // Writing the in-range readings back should turn both notices to Info and the
                // hardware light to Green in the same poll window.
                File.WriteAllText(run.At("sensors.txt"), Readings);
                Assert.True(ServiceRun.Until(() => Has(run.Notice("HPMediaSmart-Fan-Speeds"), "Severity=Info", "Header=Hardware OK")
                    && Has(run.Notice("HPMediaSmart-Voltages"), "Severity=Info") && HardwareLight() == "Green"));
                RegistryHelper.SetBoolValue(KeyNames.REG_VOLTAGE_WARNINGS, false);
            }
        }

        [Fact]
        public void ServiceThatCannotReachTheHomeServerStops()
        {
            // A file where the host keeps its state: the service cannot reach the Home Server.
            using (ServiceRun run = new ServiceRun(Ini, dir => File.WriteAllText(dir + "/whs", "")))
            {
                run.Start("HPHealthMon");
                // The test passes once this message appears in the service log.
                Assert.True(ServiceRun.Until(() => run.Log().Contains("Could not connect to the home server")));
            }
        }

        [Fact]
        public void UpdateNoticeFollowsTheNotifyFile()
        {
            // Under Mono the start-up check looks for the file named HP_DATA_DIR + @"\.updates\.notify"
            // beside the watched folder HP_DATA_DIR + @"\.updates\".
            using (ServiceRun run = new ServiceRun(Ini, dir => File.WriteAllText(dir + @"/data\.updates\.notify", "")))
            {
                run.Start("HPHealthMon");
                const string Id = "HPMediaSmart-Software-Updates";
                Assert.True(ServiceRun.Until(() => Has(run.Notice(Id), "Severity=Warning", "Header=Software updates available")));

                // Path.Combine adds "/.notify" under the backslash-named folder that the service
                // watches, so this is a different file from the one the setup wrote.
                string notify = Path.Combine(run.At(@"data\.updates\"), ".notify");
                File.WriteAllText(notify, "");
                // The file stays for a second before it is deleted; the deletion is what should
                // turn the notice to Info, and creating the file again turns it back to Warning.
                System.Threading.Thread.Sleep(1000);
                File.Delete(notify);
                Assert.True(ServiceRun.Until(() => Has(run.Notice(Id), "Severity=Info", "Header=No software updates available")));
                File.WriteAllText(notify, "");
                Assert.True(ServiceRun.Until(() => Has(run.Notice(Id), "Severity=Warning")));
            }
        }

        [Fact]
        public void StartUpWritesVersionLanguageAndDomainUrl()
        {
            RegistryHelper.DeleteValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_DOMAINURL);
            using (ServiceRun run = new ServiceRun(Ini))
            {
                run.Start("HPHealthMon");
                Assert.True(ServiceRun.Until(() => IniValue("Webshare", "DomainUrl") == "https://" + Dns.GetHostName()));
                Assert.False(string.IsNullOrEmpty(IniValue("Server", "ProductVersion")));
                Assert.Equal(IniValue("Server", "ProductVersion"), IniValue("Server", "SoftwareVersion"));
                // The language goes to the TORRALIO section as the two-letter code of the
                // installed UI culture.
                Assert.Equal(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName, IniValue("TORRALIO", "Language"));
                // The BIOS query (serial, BIOS version) is Windows-only: Mono's System.Management
                // throws, and the service logs it and carries on.
                Assert.Contains("System.Management", run.Log());

                // Changing the registry value should be copied into the ini while the service
                // runs.
                RegistryHelper.SetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_DOMAINURL, "https://home.example.org");
                Assert.True(ServiceRun.Until(() => IniValue("Webshare", "DomainUrl") == "https://home.example.org"));
            }
        }

        [Fact]
        public void QoSCombinesBackupNetworkAndStreaming()
        {
            // The -1 default tells a missing flag apart from a written 0.
            Func<int> qos = () => RegistryHelper.GetIntValue(KeyNames.REG_QOSFLAG, -1);
            RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_BACKUPACTIVE, 0);
            // NETWORKACTIVE is set to 1 before the start so the first wait proves that the service
            // resets it.
            RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_NETWORKACTIVE, 1);
            using (ServiceRun run = new ServiceRun(Ini))
            {
                run.Start("HPHealthMon");
                // The network monitor starts from a known false.
                Assert.True(ServiceRun.Until(() => qos() == 0 && RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_NETWORKACTIVE, -1) == 0));

                RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_BACKUPACTIVE, 1);
                RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_NETWORKACTIVE, 1);
                // Backup and network active together give 6, an added streaming client raises it
                // to 7, and the flag drops back to 6 once the client closes.
                Assert.True(ServiceRun.Until(() => qos() == 6));

                // A client connected to the media-center streaming port.
                TcpListener listener = new TcpListener(IPAddress.Loopback, 10243);
                listener.Start();
                using (TcpClient client = new TcpClient("127.0.0.1", 10243))
                using (TcpClient server = listener.AcceptTcpClient())
                {
                    Assert.True(ServiceRun.Until(() => qos() == 7));
                    Assert.Equal(1, RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_STREAMINGACTIVE, -1));
                }
                listener.Stop();
                Assert.True(ServiceRun.Until(() => qos() == 6));
                RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_BACKUPACTIVE, 0);
                RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_NETWORKACTIVE, 0);
            }
        }

        [Fact]
        public void AddInNotInstalledHasANoticeUntilItIsInstalled()
        {
            const string Code = "{6A0C4B1E-0D5F-4C39-9E51-2B7C3F1A9D10}";
            const string Added = @"SOFTWARE\Microsoft\Windows Home Server\RegisteredAdditions\" + Code;
            // Removing any uninstall entry for the product code first makes sure the package
            // counts as not installed when the run starts.
            Registry.LocalMachine.DeleteSubKeyTree(KeyNames.REG_UNINSTALL + @"\" + Code, false);
            using (ServiceRun run = new ServiceRun(Ini, dir =>
            {
                string addIns = Path.Combine(dir, MsiPackage.AddInsDir);
                Directory.CreateDirectory(addIns);
                File.WriteAllText(dir + "/addin.wxs", "<?xml version=\"1.0\"?><Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\">" +
                    "<Product Id=\"" + Code + "\" Name=\"Test Add-in\" Language=\"1033\" Version=\"1.0.0\" Manufacturer=\"Test\" UpgradeCode=\"{6A0C4B1E-0D5F-4C39-9E51-2B7C3F1A9D11}\">" +
                    "<Package Compressed=\"yes\"/><Property Id=\"ARPCOMMENTS\" Value=\"Adds a test page\"/>" +
                    "<Directory Id=\"TARGETDIR\" Name=\"SourceDir\"/><Feature Id=\"F\" Level=\"1\"/></Product></Wix>");
                // wixl builds an MSI from the wxs into the add-ins folder, and the setup waits for
                // it so the package exists before the service starts.
                Process wixl = Process.Start(new ProcessStartInfo("wixl", "-o \"" + addIns + "/addin.msi\" addin.wxs") { UseShellExecute = false, WorkingDirectory = dir });
                wixl.WaitForExit();
                // The host fails to post the notice at first: a folder stands where it goes.
                Directory.CreateDirectory(dir + "/whs/notifications/HPAddInMonitor-" + new Guid(Code));
            }))
            {
                run.Start("HPHealthMon");
                string id = "HPAddInMonitor-" + new Guid(Code);
                string notice = run.At("whs/notifications/" + id);
                Assert.True(ServiceRun.Until(() => run.Log().Contains("Failed add-in check")));
                // Removing the blocking folder lets the service's next check post the notice.
                Directory.Delete(notice);
                Assert.True(ServiceRun.Until(() => Has(run.Notice(id), "Severity=Warning", "Test Add-in", "Adds a test page")));

                // Installed: its product code is listed, and the host records the addition.
                Registry.LocalMachine.CreateSubKey(KeyNames.REG_UNINSTALL + @"\" + Code).Close();
                Registry.LocalMachine.CreateSubKey(Added).Close();
                Assert.True(ServiceRun.Until(() => run.Notice(id) == null));

                // Removed and installed again; the host fails to withdraw the notice at first, so
                // the monitor tries again.
                Registry.LocalMachine.DeleteSubKeyTree(KeyNames.REG_UNINSTALL + @"\" + Code);
                Registry.LocalMachine.DeleteSubKeyTree(Added);
                Assert.True(ServiceRun.Until(() => run.Notice(id) != null));
                // Replacing the notice file with a folder makes the host's withdrawal fail, so the
                // monitor has to keep retrying.
                File.Delete(notice);
                Directory.CreateDirectory(notice);
                Registry.LocalMachine.CreateSubKey(KeyNames.REG_UNINSTALL + @"\" + Code).Close();
                Registry.LocalMachine.CreateSubKey(Added).Close();
                // Split returns one more part than the number of matches, so a length above 3
                // means the removal message has been logged at least three times, for example 3
                // matches giving 4 parts.
                Assert.True(ServiceRun.Until(() => run.Log().Split(new[] { "Removing notice: ID: " + id }, StringSplitOptions.None).Length > 3));
                // The blocking folder is deleted last so the run folder ends without it.
                Directory.Delete(notice);
            }
        }
    }
}
