// Stand-in for the home-server host object (Microsoft.HomeServer.SDK.Interop.v1.WHSInfoClass). The
// host's state lives in plain text files under the folder named by the environment variable
// WHS_STUB_DIR (default: whs-stub in the temp folder), so a run can set what the host reports and
// read what the programs posted. Lines starting with # and empty lines are skipped; fields are
// separated by tabs.
//   disks          SystemName  DevicePath  Status (a WHSDiskStatus name)
//   backupstate    NoBackup, or a number (anything but 0 means a backup is running)
//   backuptime     estimated backup completion, minutes after midnight
//   users          Name  FirstName  LastName  IsManager (True/False)
//   volumes        Path  Size (bytes)
//   appfolders     Guid  Name  Path (CreateApplicationFolder adds a line and makes the folder)
//   notifications/ one file per posted notification: ID=, Severity= (Info, Warning or Error),
//                  Header=, Message=, HelpFile=, HelpSection=, HelpLinkText= lines; a line break
//                  inside a value is written as \n
// RegisterForNotifications reports the disks, the backup state and the notifications held, then
// polls the files twice a second and reports each change, from this or any other process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Microsoft.HomeServer.SDK.Interop.v1
{
    public class WHSInfoClass
    {
        public const string ENV_STUB_DIR = "WHS_STUB_DIR";
        private static readonly string[] SeverityNames = { "Info", "Warning", "Error" };

        private INotificationCallback callback;
        private Timer pollTimer;
        private Dictionary<string, string> lastDisks;
        private Dictionary<string, string> lastNotifications;
        private string lastBackupState;
        private string lastUsers;

        /// <summary>
        /// The folder holding the host's state.
        /// </summary>
        public static string StateDir
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable(ENV_STUB_DIR);
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Path.GetTempPath(), "whs-stub");
                }
                return dir;
            }
        }

        private static string NotificationsDir
        {
            get { return Path.Combine(StateDir, "notifications"); }
        }

        public void Init(string applicationName)
        {
            Directory.CreateDirectory(NotificationsDir);
        }

        public void AddNotification(string uniqueID, WHS_Notification_Severity severity, string header,
            string description, string helpFilename, string helpSection, string helpLinkText)
        {
            StringBuilder sb = new StringBuilder();
            AppendValue(sb, "ID", uniqueID);
            AppendValue(sb, "Severity", SeverityNames[(int)severity]);
            AppendValue(sb, "Header", header);
            AppendValue(sb, "Message", description);
            AppendValue(sb, "HelpFile", helpFilename);
            AppendValue(sb, "HelpSection", helpSection);
            AppendValue(sb, "HelpLinkText", helpLinkText);

            Directory.CreateDirectory(NotificationsDir);
            string file = NotificationFile(uniqueID);
            string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, sb.ToString());
            if (File.Exists(file))
            {
                File.Replace(temp, file, null);
            }
            else
            {
                File.Move(temp, file);
            }
        }

        public void RemoveNotification(string uniqueID)
        {
            File.Delete(NotificationFile(uniqueID));
        }

        public void RegisterForNotifications(INotificationCallback callback)
        {
            this.callback = callback;
            lastDisks = new Dictionary<string, string>();
            lastNotifications = new Dictionary<string, string>();
            lastBackupState = null;
            lastUsers = ReadFile("users");
            Poll(null);
            pollTimer = new Timer(new TimerCallback(Poll), null, 500, 500);
        }

        /// <summary>
        /// Minutes after midnight at which the host expects its nightly backup to end.
        /// </summary>
        public uint GetBackupEstimatedCompletionTime()
        {
            string text = ReadFile("backuptime").Trim();
            return text.Length == 0 ? 0 : uint.Parse(text);
        }

        public IApplicationFolder GetApplicationFolder(Guid folderGuid)
        {
            foreach (string[] f in ReadTable("appfolders", 3))
            {
                if (new Guid(f[0]) == folderGuid)
                {
                    return new Record(f[2], 0);
                }
            }
            return null;
        }

        public IApplicationFolder CreateApplicationFolder(Guid folderGuid, string name)
        {
            string path = Path.Combine(Path.Combine(StateDir, "folders"), name);
            Directory.CreateDirectory(path);
            File.AppendAllText(Path.Combine(StateDir, "appfolders"),
                folderGuid.ToString("D") + "\t" + name + "\t" + path + Environment.NewLine);
            return new Record(path, 0);
        }

        public IVolumeInfo[] GetVolumeInfo()
        {
            List<IVolumeInfo> volumes = new List<IVolumeInfo>();
            foreach (string[] f in ReadTable("volumes", 2))
            {
                volumes.Add(new Record(f[0], long.Parse(f[1])));
            }
            return volumes.ToArray();
        }

        public WHS_UserInfo[] GetUserInfo()
        {
            List<WHS_UserInfo> users = new List<WHS_UserInfo>();
            foreach (string[] f in ReadTable("users", 4))
            {
                WHS_UserInfo user = new WHS_UserInfo();
                user.Name = f[0];
                user.FirstName = f[1];
                user.LastName = f[2];
                user.IsManager = bool.Parse(f[3]);
                users.Add(user);
            }
            return users.ToArray();
        }

        /// <summary>
        /// Compares the files with what was last reported and tells the callback what changed. A
        /// disk whose line is gone is reported Missing. A file caught half written is read again
        /// on the next poll; a callback that throws is not told the same change again.
        /// </summary>
        private void Poll(object state)
        {
            lock (this)
            {
                List<Action> reports = new List<Action>();
                Dictionary<string, string> disks = new Dictionary<string, string>();
                Dictionary<string, string> notes = new Dictionary<string, string>();
                string backupState;
                string users;
                try
                {
                    foreach (string[] f in ReadTable("disks", 3))
                    {
                        disks[f[0]] = f[1] + "\t" + f[2];
                        Enum.Parse(typeof(WHSDiskStatus), f[2], true);
                    }
                    backupState = ReadFile("backupstate").Trim();
                    if (backupState.Length == 0)
                    {
                        backupState = "NoBackup";
                    }
                    Enum.Parse(typeof(WHSBackupState), backupState, true);
                    users = ReadFile("users");
                    if (Directory.Exists(NotificationsDir))
                    {
                        foreach (string file in Directory.GetFiles(NotificationsDir))
                        {
                            if (!file.EndsWith(".tmp"))
                            {
                                notes[Path.GetFileName(file)] = File.ReadAllText(file);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    return;
                }

                foreach (KeyValuePair<string, string> disk in disks)
                {
                    string old;
                    if (!lastDisks.TryGetValue(disk.Key, out old) || old != disk.Value)
                    {
                        string[] f = disk.Value.Split('\t');
                        Record info = new Record(disk.Key, f[0], (WHSDiskStatus)Enum.Parse(typeof(WHSDiskStatus), f[1], true));
                        reports.Add(delegate { callback.PhysicalDiskChanged(info); });
                    }
                }
                foreach (KeyValuePair<string, string> disk in lastDisks)
                {
                    if (!disks.ContainsKey(disk.Key))
                    {
                        Record info = new Record(disk.Key, disk.Value.Split('\t')[0], WHSDiskStatus.Missing);
                        reports.Add(delegate { callback.PhysicalDiskChanged(info); });
                    }
                }
                if (backupState != lastBackupState)
                {
                    WHSBackupState backup = (WHSBackupState)Enum.Parse(typeof(WHSBackupState), backupState, true);
                    reports.Add(delegate { callback.BackupStateChanged(backup); });
                }
                if (users != lastUsers)
                {
                    reports.Add(delegate { callback.UserInfoChanged(); });
                }
                foreach (KeyValuePair<string, string> note in notes)
                {
                    string old;
                    if (!lastNotifications.TryGetValue(note.Key, out old) || old != note.Value)
                    {
                        string text = note.Value;
                        reports.Add(delegate { Report(WHS_Notification_Type.WHS_Notification_Type_Alert, text); });
                    }
                }
                foreach (KeyValuePair<string, string> note in lastNotifications)
                {
                    if (!notes.ContainsKey(note.Key))
                    {
                        string text = note.Value;
                        reports.Add(delegate { Report(WHS_Notification_Type.WHS_Notification_Type_Removed, text); });
                    }
                }
                lastDisks = disks;
                lastBackupState = backupState;
                lastUsers = users;
                lastNotifications = notes;

                foreach (Action report in reports)
                {
                    try
                    {
                        report();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void Report(WHS_Notification_Type type, string text)
        {
            Dictionary<string, string> v = new Dictionary<string, string>();
            foreach (string line in text.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    v[line.Substring(0, eq)] = line.Substring(eq + 1).Replace("\\n", "\n");
                }
            }
            callback.NotificationChanged(v["ID"], type,
                (WHS_Notification_Severity)Array.IndexOf(SeverityNames, v["Severity"]), 0,
                v["Header"], v["Message"], v["HelpFile"], v["HelpSection"], v["HelpLinkText"]);
        }

        private static void AppendValue(StringBuilder sb, string name, string value)
        {
            sb.Append(name).Append('=').Append((value ?? string.Empty).Replace("\r", "").Replace("\n", "\\n")).Append('\n');
        }

        private static string NotificationFile(string uniqueID)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                uniqueID = uniqueID.Replace(c, '_');
            }
            return Path.Combine(NotificationsDir, uniqueID);
        }

        private static string ReadFile(string name)
        {
            string file = Path.Combine(StateDir, name);
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        private static List<string[]> ReadTable(string name, int fields)
        {
            List<string[]> rows = new List<string[]>();
            foreach (string line in ReadFile(name).Split('\n'))
            {
                string row = line.TrimEnd('\r');
                if (row.Trim().Length == 0 || row.StartsWith("#"))
                {
                    continue;
                }
                string[] f = row.Split('\t');
                if (f.Length < fields)
                {
                    throw new FormatException(name + ": expected " + fields + " tab-separated fields: " + row);
                }
                rows.Add(f);
            }
            return rows;
        }

        /// <summary>
        /// A disk, volume or application folder as the host hands it out.
        /// </summary>
        private class Record : IDiskInfo, IVolumeInfo, IApplicationFolder
        {
            private string name;
            private string path;
            private WHSDiskStatus status;
            private long size;

            public Record(string name, string path, WHSDiskStatus status)
            {
                this.name = name;
                this.path = path;
                this.status = status;
            }

            public Record(string path, long size)
            {
                this.path = path;
                this.size = size;
            }

            public string SystemName { get { return name; } }
            public string DevicePath { get { return path; } }
            public WHSDiskStatus Status { get { return status; } }
            public string Path { get { return path; } }
            public long Size { get { return size; } }
        }
    }
}
