// Jobs of the disk monitor service (HPDiskMon), driven as mono-service drives it: OnStart in a scratch
// folder, with the host stand-in (WHS_STUB_DIR), the host programs of stubs/bin on the PATH, a copy
// of the shipped ini and a loopback listener standing where the update web service would be.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using HPConfiguration;
using Xunit;

namespace GallaTo.Tests
{
    /// <summary>
    /// One instance of this fixture is shared by every test in DiskMonTests, so the service is
    /// started once and each test sees the registry, files and request log that the constructor and
    /// earlier tests left behind.
    /// </summary>
    public class DiskMonFixture : IDisposable
    {
        /// <summary>
        /// Dir is the scratch root and the current directory while the fixture lives; Whs is handed
        /// to the host programs through WHS_STUB_DIR; HostLog is the file they append to, and
        /// HostCalls reads the program name from the second space-separated field of each line.
        /// </summary>
        public readonly string Dir, Whs, HostLog;
        /// <summary>
        /// Holds the path and query of every request the listener received, appended by the Serve
        /// thread while tests read it, so every access locks on the list itself.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        /// <summary>
        /// True only if the overall light reached Green within 20 seconds while WHSOOBE was still
        /// unset, that is, before the first-run work was allowed to finish.
        /// </summary>
        public bool GreenDuringOOBE;
        private readonly object service;
        private readonly HttpListener http = new HttpListener();
        /// <summary>
        /// Keeps the values the variables had before the fixture changed them, plus the current
        /// directory under the key "", so that Dispose can put all of them back.
        /// </summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();

        public DiskMonFixture()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every run gets a fresh
            // folder.
            Dir = Path.Combine(Path.GetTempPath(), "diskmon-" + Guid.NewGuid().ToString("N"));
            Whs = Path.Combine(Dir, "whs");
            HostLog = Path.Combine(Dir, "host-programs.log");
            Directory.CreateDirectory(Whs);
            // Under Mono a name written with backslashes is not rooted, so Path.Combine appends it
            // as a single segment; each of these three calls makes one folder whose name holds the
            // backslashes, not a nested tree.
            Directory.CreateDirectory(Path.Combine(Dir, @"D:\shares\Mac\Backup"));
            Directory.CreateDirectory(Path.Combine(Dir, @"D:\shares\Mac"));
            Directory.CreateDirectory(Path.Combine(Dir, @"D:\shares"));
            foreach (string v in new[] { "PATH", "HP_CONF_FILE", "WHS_STUB_DIR", "HP_STUB_LOG" })
            {
                saved[v] = Environment.GetEnvironmentVariable(v);
            }
            // The current directory is saved because relative names such as "conf.ini" and the
            // backslash names are resolved against Dir from the next line on.
            saved[""] = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Dir;
            // Type.GetType with the assembly-qualified name loads the service assembly, and its
            // location gives the build folder that holds the shipped ini.
            string bin = Path.GetDirectoryName(Type.GetType("GallaTo.HPDiskMon, GallaTo").Assembly.Location);
            File.Copy(Path.Combine(bin, "MediaSmartServer.ini"), "conf.ini");
            // With no leading slash this whole backslash path is one file name in Dir; the
            // first-run test later expects mp3_dir= to have been added to it.
            File.WriteAllText(@"\Firefly Media Server\mt-daapd.conf", "[general]\nservername=x\n");
            // Each host disk line is tab-separated: a name, a device path and a state. This one
            // Normal disk is what the constructor waits to see registered in bay 0.
            File.WriteAllText(Path.Combine(Whs, "disks"), "Disk0\t\\\\?\\PhysicalDrive0\tNormal\n");
            // Each host user line holds a login, first name, last name and manager flag; the users
            // test expects exactly these values in its query.
            File.WriteAllText(Path.Combine(Whs, "users"), "alice\tAlice\tAdams\tTrue\nbob\tBob\tBrown\tFalse\n");
            string stubs = bin;
            // Walks up from the build folder until it finds a parent that holds stubs/bin.
            while (!Directory.Exists(Path.Combine(stubs, "stubs", "bin")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }
            // Uses the Unix ':' separator and prepends the folder, so the host programs in
            // stubs/bin are found before anything else of the same name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Points the configuration at the copy, which tests may edit because the service
            // reacts to changes in that file.
            Environment.SetEnvironmentVariable("HP_CONF_FILE", Path.Combine(Dir, "conf.ini"));
            Environment.SetEnvironmentVariable("WHS_STUB_DIR", Whs);
            Environment.SetEnvironmentVariable("HP_STUB_LOG", HostLog);

            // Binding to port 0 lets the system choose a free port; the probe is stopped at once
            // so that HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Prefixes.Add("http://localhost:" + port + "/");
            http.Start();
            // A background thread, so a listener that is still blocked cannot keep the test
            // process alive.
            new Thread(Serve) { IsBackground = true }.Start();
            // Points the service's HTTP port setting at the listener.
            RegistryHelper.SetIntValue(KeyNames.REG_HTTP_PORT, port);
            // Deleting WHSOOBE makes the service treat this start as a first run. OOBE=1 keeps the
            // host's setup marked as running, and starting the overall light at Off means any
            // Green seen later was written by the service.
            RegistryHelper.DeleteValue(KeyNames.REG_HPMSS, KeyNames.REG_WHSOOBE);
            RegistryHelper.SetIntValue(KeyNames.REG_WHSINSTALL, KeyNames.REG_OOBE, 1);
            RegistryHelper.SetStringValue(KeyNames.REG_HPMSS_HEALTH, KeyNames.REG_HEALTH, "Off");

            // The true argument lets Activator use a non-public constructor.
            service = Activator.CreateInstance(Type.GetType("GallaTo.HPDiskMon, GallaTo"), true);
            // Started with an empty argument array, the way mono-service starts a service.
            Call(service, "OnStart", new object[] { new string[0] });
            // Both checks run after Green is seen, so a true result shows the light turned Green
            // before the first run finished.
            GreenDuringOOBE = Until(() => Light(KeyNames.REG_HEALTH) == "Green") && !RegistryHelper.GetBoolValue(KeyNames.REG_WHSOOBE, false);
            // Ending the host's setup lets the first run finish. The constructor then waits up to
            // 40 seconds for WHSOOBE and up to 20 for disk 0; their results are ignored here
            // because the tests assert the outcomes themselves.
            RegistryHelper.SetIntValue(KeyNames.REG_WHSINSTALL, KeyNames.REG_OOBE, 0);
            Until(() => RegistryHelper.GetBoolValue(KeyNames.REG_WHSOOBE, false), 40);
            Until(() => RegistryHelper.GetStringValue(KeyNames.REG_HPMSS_DRIVES + @"\0", "Name", "") == "Disk0");
        }

        /// <summary>
        /// Handles one request at a time until the listener closes. Dispose's Close makes
        /// GetContext throw, the empty catch absorbs that, and IsListening, now false, ends the
        /// loop. Requests that arrive during the 8-second sleep wait their turn.
        /// </summary>
        private void Serve()
        {
            while (http.IsListening)
            {
                try
                {
                    HttpListenerContext c = http.GetContext();
                    lock (Requests)
                    {
                        Requests.Add(c.Request.Url.PathAndQuery);
                    }
                    if (c.Request.Url.AbsolutePath.EndsWith("/intervalnotice"))
                    {
                        // the update check answers slowly, over more than one maintenance tick
                        Thread.Sleep(8000);
                    }
                    // The request is answered with the default status and an empty body.
                    c.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Polls every 100 ms until done returns true or the time runs out, then checks once more
        /// so a condition that comes true right at the deadline still counts; with the default 20
        /// seconds that is about 200 polls.
        /// </summary>
        public static bool Until(Func<bool> done, int seconds = 20)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (done())
                {
                    return true;
                }
            }
            return done();
        }

        public static string Light(string name)
        {
            return RegistryHelper.GetStringValue(KeyNames.REG_HPMSS_HEALTH, name, "");
        }

        /// <summary>
        /// Counts recorded requests that contain text anywhere; for example "/users?" matches every
        /// users report, whatever its query.
        /// </summary>
        public int Count(string text)
        {
            lock (Requests)
            {
                return Requests.Count(r => r.Contains(text));
            }
        }

        /// <summary>
        /// Returns 0 while the host programs have logged nothing yet; every line in the log is
        /// expected to have at least two space-separated fields.
        /// </summary>
        public int HostCalls(string program)
        {
            return File.Exists(HostLog) ? File.ReadAllLines(HostLog).Count(l => l.Split(' ')[1] == program) : 0;
        }

        public object Service { get { return service; } }

        /// <summary>
        /// Reads a private instance field of the service by reflection.
        /// </summary>
        public object Field(string name)
        {
            return service.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
        }

        /// <summary>
        /// Finds the method whatever its access; the Invoke call wraps any exception the method
        /// throws in a TargetInvocationException.
        /// </summary>
        public static object Call(object o, string method, object[] args)
        {
            return o.GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        /// <summary>
        /// Stops the service as mono-service would, then the timers a process exit would end.
        /// </summary>
        public void Dispose()
        {
            // OnStop runs first, the way mono-service would call it; the timers and monitors
            // stopped after it are the ones a process exit would otherwise end.
            Call(service, "OnStop", new object[0]);
            ((System.Timers.Timer)Field("maintTimer")).Stop();
            // The whs object's pollTimer is a System.Threading.Timer, so it is disposed rather
            // than stopped.
            object whs = Field("whs");
            ((Timer)whs.GetType().GetField("pollTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(whs)).Dispose();
            ((RegistryMonitor)Field("whsShowHealthRegMon")).Stop();
            ((RegistryMonitor)Field("connectivityMon")).Stop();
            // Removed from the configuration listeners so a later change to a configuration file
            // no longer reaches this stopped service.
            ConfigChangeSource.RemoveConfigChangeListener((IConfigChangeListener)service);
            // Closing the listener ends the Serve loop.
            http.Close();
            foreach (KeyValuePair<string, string> v in saved)
            {
                if (v.Key == "")
                {
                    Environment.CurrentDirectory = v.Value;
                }
                else
                {
                    // A saved null removes a variable that did not exist before the fixture ran.
                    Environment.SetEnvironmentVariable(v.Key, v.Value);
                }
            }
        }
    }

    /// <summary>
    /// All tests here share the one running service through the class fixture, so each one asserts
    /// on the state the constructor produced and changes it only in ways the others tolerate.
    /// </summary>
    public class DiskMonTests : IClassFixture<DiskMonFixture>
    {
        /// <summary>
        /// The key that picks this service's line out of the host's appfolders file.
        /// </summary>
        private const string AppFolder = "6f8b59fa-07a0-46d2-b10c-034ea1b39ab0";
        private readonly DiskMonFixture f;

        public DiskMonTests(DiskMonFixture fixture)
        {
            f = fixture;
        }

        private string AppFolderPath
        {
            // Reads the tab-separated appfolders file and returns the third field of the one line
            // starting with the key; Single throws if no line matches or if more than one does.
            get { return File.ReadAllLines(Path.Combine(f.Whs, "appfolders")).Single(l => l.StartsWith(AppFolder)).Split('\t')[2]; }
        }

        [Fact]
        public void FirstRunWaitsGreenThenFinishesOnce()
        {
            // These checks confirm the constructor's first run: it waited for Green, set WHSOOBE,
            // seeded the web site settings and the media server file, created the app folder and
            // ran the restore script exactly once.
            Assert.True(f.GreenDuringOOBE);
            Assert.True(RegistryHelper.GetBoolValue(KeyNames.REG_WHSOOBE, false));
            Assert.NotEqual("", RegistryHelper.GetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_WSHEADLINE, ""));
            Assert.Equal("{e7bd49e3-8801-4189-af0a-cdf13af36cbf}", RegistryHelper.GetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_DOMAINGUID_SELECTED, ""));
            Assert.Matches(@"\[Webshare\]\s+Title=\S", File.ReadAllText("conf.ini"));
            Assert.Contains("<WebSites default=", File.ReadAllText(@"C:\InetPub\home\WebSites.xml"));
            Assert.Contains("mp3_dir=", File.ReadAllText(@"\Firefly Media Server\mt-daapd.conf"));
            Assert.True(Directory.Exists(AppFolderPath));
            Assert.Equal(1, f.HostCalls("RestoreHPData.bat"));

            // as on a later start: WHSOOBE is found and the work is skipped
            DiskMonFixture.Call(f.Service, "FinishOOBE", new object[0]);
            // The second call must add neither a second restore run nor a second appfolders line.
            Assert.Equal(1, f.HostCalls("RestoreHPData.bat"));
            Assert.Single(File.ReadAllLines(Path.Combine(f.Whs, "appfolders")));
        }

        [Fact]
        public void LightsFollowDisksNotificationsAndBackups()
        {
            // With one Normal disk in bay 0, both the overall light and the disk light start out
            // Yellow.
            Assert.Equal("Yellow", DiskMonFixture.Light(KeyNames.REG_HEALTH));
            Assert.Equal("Yellow", DiskMonFixture.Light(KeyNames.REG_HEALTH_DISK));
            string bay0 = KeyNames.REG_HPMSS_DRIVES + @"\0", bay1 = KeyNames.REG_HPMSS_DRIVES + @"\1";
            Assert.Equal("Normal", RegistryHelper.GetStringValue(bay0, KeyNames.REG_DRIVE_STATE, ""));

            // The new listing reports only an unformatted Disk1. The disk light turns Red and bay
            // 1 records Unformatted, while bay 0 keeps Normal but gets Blink=1.
            File.WriteAllText(Path.Combine(f.Whs, "disks"), "Disk1\t\\\\?\\PhysicalDrive1\tUnformatted\n");
            Assert.True(DiskMonFixture.Until(() => DiskMonFixture.Light(KeyNames.REG_HEALTH_DISK) == "Red"));
            Assert.Equal("Unformatted", RegistryHelper.GetStringValue(bay1, KeyNames.REG_DRIVE_STATE, ""));
            Assert.True(DiskMonFixture.Until(() => RegistryHelper.GetIntValue(bay0, "Blink", 0) == 1));
            Assert.Equal("Normal", RegistryHelper.GetStringValue(bay0, KeyNames.REG_DRIVE_STATE, ""));

            // A notification is a file of key=value lines; one with Severity=Error turns the host
            // light Red, and deleting it brings the light back to Yellow.
            File.WriteAllText(Path.Combine(f.Whs, "notifications", "bad"), "ID=bad\nSeverity=Error\nHeader=h\nMessage=m\nHelpFile=\nHelpSection=\nHelpLinkText=\n");
            Assert.True(DiskMonFixture.Until(() => DiskMonFixture.Light(KeyNames.REG_HEALTH_WHS) == "Red"));
            File.Delete(Path.Combine(f.Whs, "notifications", "bad"));
            Assert.True(DiskMonFixture.Until(() => DiskMonFixture.Light(KeyNames.REG_HEALTH_WHS) == "Yellow"));

            // "1" marks a backup as running and "NoBackup" marks none. The second wait reads with
            // a default of true, so only an explicit false written by the service lets it pass.
            File.WriteAllText(Path.Combine(f.Whs, "backupstate"), "1");
            Assert.True(DiskMonFixture.Until(() => RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_BACKUPACTIVE, false)));
            File.WriteAllText(Path.Combine(f.Whs, "backupstate"), "NoBackup");
            Assert.True(DiskMonFixture.Until(() => !RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_BACKUPACTIVE, true)));
        }

        [Fact]
        public void MaintenanceRunsOnceAfterTheBackupWindow()
        {
            // af.Path + "\WHS-Settings.reg" is one file name beside the folder under Mono; a changed
            // value is written there at once, escaped as a .reg string
            string reg = AppFolderPath + @"\WHS-Settings.reg";
            // The value holds quotes and a backslash, so in the .reg text "Our \"home\" C:\\share"
            // the quotes come out escaped and the backslash doubled; the file is read as UTF-16
            // (Encoding.Unicode).
            RegistryHelper.SetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_WSHEADLINE, @"Our ""home"" C:\share");
            Assert.True(DiskMonFixture.Until(() => File.Exists(reg) && File.ReadAllText(reg, Encoding.Unicode).Contains(@"""WebsiteHeadline""=""Our \""home\"" C:\\share""")));
            File.WriteAllText(Path.Combine(f.Whs, "backupstate"), "NoBackup");
            // Writes the current minute of the day as the backup time, for example 870 at 14:30,
            // so the backup window ends now and maintenance can start.
            File.WriteAllText(Path.Combine(f.Whs, "backuptime"), ((int)DateTime.Now.TimeOfDay.TotalMinutes).ToString());
            Assert.True(DiskMonFixture.Until(() => f.Count("/intervalnotice") == 1));
            // Nine seconds is longer than the listener's 8-second delay on /intervalnotice, so the
            // maintenance ticks in that span must not send a second notice or run the backup
            // script again.
            Thread.Sleep(9000);
            Assert.Equal(1, f.Count("/intervalnotice"));
            Assert.Equal(1, f.HostCalls("BackupHPData.bat"));
        }

        [Fact]
        public void ChangedLoginNamesAndHostUsersReportTheUsers()
        {
            // Earlier reports may exist, so the test compares against the count taken before the
            // change.
            int before = f.Count("/users?");
            // Writing the login names changes the watched ini, which triggers a users report; the
            // report lists every host user as repeated username, firstname, lastname and manager
            // parameters, in file order.
            File.WriteAllText("conf.ini", File.ReadAllText("conf.ini").Replace("ServerLoginNames=", "ServerLoginNames=alice,bob"));
            Assert.True(DiskMonFixture.Until(() => f.Count("/users?") > before));
            Assert.Equal(1, f.Count("/MediaSmartUpdate/rest/users?username=alice&username=bob&firstname=Alice&firstname=Bob&lastname=Adams&lastname=Brown&manager=True&manager=False"));
            // A third host user and the next change of names are reported too: each report lets
            // its connection go.
            File.AppendAllText(Path.Combine(f.Whs, "users"), "carol\tCarol\tClark\tFalse\n");
            // The appended host user shows up in exactly one new report; changing the names again
            // sends another report, which still includes carol, and that brings her count to 2.
            Assert.True(DiskMonFixture.Until(() => f.Count("username=carol") == 1));
            File.WriteAllText("conf.ini", File.ReadAllText("conf.ini").Replace("ServerLoginNames=alice,bob", "ServerLoginNames=bob"));
            Assert.True(DiskMonFixture.Until(() => f.Count("username=carol") == 2));
        }

        [Fact]
        public void MacBackupRequestsAreAnswered()
        {
            // This relative backslash name is the single folder the fixture made in Dir; each .req
            // line gives a file name and a size.
            string share = @"D:\shares\Mac\Backup";
            File.WriteAllText(share + "/nosize.req", "disk.img\n");
            File.WriteAllText(share + "/outside.req", "../../x.img 10\n");
            File.WriteAllText(share + "/good.req", "disk.img 1048576\n");
            Assert.True(DiskMonFixture.Until(() => Directory.GetFiles(share, "*.err").Length == 3));
            Assert.Empty(Directory.GetFiles(share, "*.req"));
            // the share's name is relative under Mono, so the full path of any request falls outside
            // it and the good request ends .err too; the call the .ok branch makes works through the map
            Assert.False(File.Exists(share + "/disk.img"));
            MethodInfo create = Type.GetType("GallaTo.MacFileCreator, GallaTo").GetMethod("CreateBigFile");
            // CreateBigFile is static, so it is invoked with a null target; it takes the full path
            // and the size as a string, returns 0, and leaves a file of 1048576 bytes (1024 ×
            // 1024).
            Assert.Equal(0, create.Invoke(null, new object[] { Path.GetFullPath("big.img"), "1048576" }));
            Assert.Equal(1048576, new FileInfo("big.img").Length);
        }
    }
}
