/*
 * Turns request files dropped into the Mac backup share into files created by a native helper.
 * Three FileSystemWatcher levels chain together. One on ShareLoc reacts to the Mac folder, one on
 * MacShare reacts to the Backup folder and starts or stops the third, which watches MacBackupShare
 * for *.req files. Request events are debounced by a one-shot half-second timer, after which every
 * .req file is processed: renamed to .wrk, checked, passed to CreateBigFile, then renamed to .ok
 * or .err. The constructor sets up only the outer two watchers; Start and Stop are public.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using HPConfiguration;
using System.Timers;

namespace GallaTo
{
    class MacFileCreator
    {
        private const string ShareLoc = @"D:\shares";
        private const string MacShare = @"D:\shares\Mac";
        private const string MacBackupShare = @"D:\shares\Mac\Backup";

        /// <summary>
        /// Request watcher on MacBackupShare. Null means not running, which is what Start checks
        /// and Stop restores.
        /// </summary>
        private FileSystemWatcher m_watcher;
        /// <summary>
        /// Watches ShareLoc for the Mac entry; backupWatch watches MacShare for the Backup entry.
        /// </summary>
        private FileSystemWatcher macWatch;
        private FileSystemWatcher backupWatch;
        /// <summary>
        /// Pending debounce timer. It is non-null while a run is scheduled or in progress, which
        /// makes further request events no-ops.
        /// </summary>
        private System.Timers.Timer runTimer;
        private HpAppLog log = new HpAppLog("MacFileCreator");

        /// <summary>
        /// Returns 0 on success. SetLastError lets the failure path read the Win32 error through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("IXVEVO.DiskUtils.dll", SetLastError = true)]
        public static extern int CreateBigFile(string fileName, string fileSize);

        /// <summary>
        /// Constructor - starts the watching process
        /// </summary>
        public MacFileCreator()
        {
            // Start is not called here. The request watcher starts once the backup watcher reports
            // a change to Backup, or when a caller invokes Start.
            WatchForShare();
            WatchForBackupDir();
        }

        /// <summary>
        /// Starts watching for D:\shares
        /// </summary>
        private void WatchForShare()
        {
            try
            {
                // If ShareLoc does not exist the watcher constructor throws, the failure is
                // logged, and the outer watcher is never created.
                macWatch = new FileSystemWatcher(ShareLoc);
                // The filter limits events to the entry named Mac directly under ShareLoc.
                macWatch.Filter = "Mac";
                macWatch.NotifyFilter = NotifyFilters.LastAccess
                    | NotifyFilters.LastWrite
                    | NotifyFilters.FileName
                    | NotifyFilters.DirectoryName
                    | NotifyFilters.Attributes
                    | NotifyFilters.Size
                    | NotifyFilters.CreationTime
                    | NotifyFilters.Security;
                macWatch.Changed += new FileSystemEventHandler(macWatch_Changed);
                macWatch.Deleted += new FileSystemEventHandler(macWatch_Deleted);
                macWatch.EnableRaisingEvents = true;
            }
            catch
            {
                log.Error("Failed to watch D:\\shares");
            }
       }

        /// <summary>
        /// Occurs when D:\shares\Mac is deleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void macWatch_Deleted(object sender, FileSystemEventArgs e)
        {
            log.Debug(e.FullPath + " " + e.ChangeType);
            // Losing the Mac folder stops the request watcher and drops the Backup watcher, so
            // WatchForBackupDir can build a new one when Mac reappears.
            Stop();
            if ( backupWatch != null )
            {
                backupWatch.EnableRaisingEvents = false;
                backupWatch = null;
            }
        }

        /// <summary>
        /// Occurs when D:\shares\Mac is added/removed/renamed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void macWatch_Changed(object sender, FileSystemEventArgs e)
        {
            log.Debug(e.FullPath + " " + e.ChangeType);
            // Does nothing while backupWatch exists or MacShare is absent.
            WatchForBackupDir();
        }

        /// <summary>
        /// bind to D:\shares\Mac
        /// </summary>
        private void WatchForBackupDir()
        {
            // D:\shares exists
            // detect when D:\shares\Mac/Backup is added/removed/renamed
            if (backupWatch == null && Directory.Exists(MacShare))
            {
                try
                {
                    backupWatch = new FileSystemWatcher(MacShare);
                    backupWatch.Filter = "Backup";
                    backupWatch.NotifyFilter = NotifyFilters.LastAccess
                        | NotifyFilters.LastWrite
                        | NotifyFilters.FileName
                        | NotifyFilters.DirectoryName
                        | NotifyFilters.Attributes
                        | NotifyFilters.Size
                        | NotifyFilters.CreationTime
                        | NotifyFilters.Security;
                    backupWatch.Changed += new FileSystemEventHandler(backupWatch_Changed);
                    backupWatch.Deleted += new FileSystemEventHandler(backupWatch_Deleted);
                    backupWatch.EnableRaisingEvents = true;
                }
                catch
                {
                    // A failed setup leaves backupWatch null, so the next Mac change retries it.
                    backupWatch = null;
                }
            }
        }

        /// <summary>
        /// Occurs when D:\shares\Mac\Backup is deleted
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backupWatch_Deleted(object sender, FileSystemEventArgs e)
        {
            log.Debug(e.FullPath + " " + e.ChangeType);
            // Stops request handling only. backupWatch stays, so a recreated Backup folder
            // restarts the watcher through backupWatch_Changed.
            Stop();
        }

        /// <summary>
        /// Occurs when D:\shares\Mac\Backup is added/removed/renamed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void backupWatch_Changed(object sender, FileSystemEventArgs e)
        {
            log.Debug(e.FullPath + " " + e.ChangeType);
            // Start checks both folders and any existing watcher, so repeated change events start
            // at most one request watcher.
            Start();
        }

        /// <summary>
        /// Start creating sparce files
        /// </summary>
        public void Start()
        {
            // attempt to start the watching process when:
            // D:\shares\Mac exists; D:\shares\Mac\Backup exists; and the watcher is not already bound
            if (Directory.Exists(MacShare) && Directory.Exists(MacBackupShare) && m_watcher == null)
            {
                try
                {
                    log.Debug("Start request watcher.");
                    // Only names ending in .req are watched, and only name and last-write changes
                    // are reported.
                    m_watcher = new FileSystemWatcher(MacBackupShare, "*.req");
                    m_watcher.Changed += new FileSystemEventHandler(m_watcher_Changed);
                    m_watcher.Renamed += new RenamedEventHandler(m_watcher_Renamed);
                    m_watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                    m_watcher.EnableRaisingEvents = true;
                }
                catch
                {
                    m_watcher = null;
                }
            }
        }

        /// <summary>
        /// Occurs when a watched directory or file is renamed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_watcher_Renamed(object sender, RenamedEventArgs e)
        {
            log.Debug(e.FullPath + " " + e.ChangeType);
            ScheduleCreationRun();
        }

        /// <summary>
        /// Occurs when a watched file is modified added/removed (or Copy operation completed)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_watcher_Changed(object sender, FileSystemEventArgs e)
        {
            log.Debug(e.FullPath + " " + e.ChangeType);
            ScheduleCreationRun();
        }

        /// <summary>
        /// Schedule a creation request to complete in 0.5 seconds
        /// Prevents multiple processing occurs from watchers
        /// </summary>
        private void ScheduleCreationRun()
        {
            // Only the first event in a burst creates the timer. Later events before the run ends
            // are absorbed, since the run scans every .req file anyway.
            if (runTimer == null)
            {
                runTimer = new System.Timers.Timer(500); // half a second
                // One-shot: the elapsed handler fires once and clears runTimer itself.
                runTimer.AutoReset = false;
                runTimer.Elapsed += new ElapsedEventHandler(runTimer_Elapsed);
                runTimer.Start();
            }
        }

        /// <summary>
        /// Handles creation request
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void runTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Processes all request files present when the timer fires. A failure on one file is
            // logged and the loop moves on to the next.
            DirectoryInfo dir = new DirectoryInfo(MacBackupShare);
            FileInfo[] files = dir.GetFiles("*.req");
            if (files != null && files.Length > 0)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    string size = "";
                    string orgFilePathName = files[i].FullName;

                    try
                    {
                        // read the file create request
                        StreamReader sr = new StreamReader(orgFilePathName);
                        // Only the first line is read; it holds a name and a size separated by a
                        // space.
                        string line = sr.ReadLine();
                        sr.Close();

                        log.Debug("Read file create request - " + line);

                        // create a progress work file, by renaming current file <file>.req to <file>.wrk
                        string workFilePathName = orgFilePathName.Substring(0, orgFilePathName.Length - 3) + "wrk";
                        string okFilePathName = orgFilePathName.Substring(0, orgFilePathName.Length - 3) + "ok";
                        string errorFilePathName = orgFilePathName.Substring(0, orgFilePathName.Length - 3) + "err";
                        // Dropping "req" and keeping the dot gives the sibling names; backup.req
                        // becomes backup.wrk, backup.ok and backup.err. Old copies are deleted
                        // first so the moves below don't fail on an existing target.
                        File.Delete(workFilePathName);
                        File.Delete(okFilePathName);
                        File.Delete(errorFilePathName);
                        File.Move(orgFilePathName, workFilePathName);

                        // split the file name and size
                        string[] entries = line.Split(' ');
                        // A line with no space, such as a bare file name, has one entry and is
                        // moved to .err.
                        if (entries.Length < 2)
                        {
                            File.Move(workFilePathName, errorFilePathName);
                            log.Error("Invalid create file request - " + line);
                            continue;
                        }

                        // validate the size as a 64bit integer
                        try
                        {
                            // The round trip through Int64 normalizes the text, so +0042 becomes
                            // 42; a value beyond the Int64 range goes to .err.
                            size = Convert.ToString(Convert.ToInt64(entries[1]));
                        }
                        catch (OverflowException x)
                        {
                            log.Error("Create filesize " + entries[1] + " is too large", x);
                            File.Move(workFilePathName, errorFilePathName);
                            continue;
                        }

                        // creates the sparce file
                        String fFileName = Path.GetFullPath(Path.Combine(MacBackupShare, entries[0]));
                        // The name is resolved against MacBackupShare and must stay inside it. A
                        // name such as ..\other.img resolves into MacShare, fails the prefix test
                        // and goes to .err.
                        if (!fFileName.StartsWith(MacBackupShare + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Move(workFilePathName, errorFilePathName);
                            log.Error("Invalid create file request - " + line);
                            continue;
                        }
                        log.Debug("Creating " + fFileName + " of size " + size);

                        // 0 for success
                        if (CreateBigFile(fFileName, size) == 0)
                        {
                            File.Move(workFilePathName, okFilePathName);
                        }
                        else
                        {
                            // The error text is written into the .wrk file, replacing the request
                            // line, and that file becomes the .err result, so the .err file
                            // carries the Win32 message.
                            StreamWriter errLog = new StreamWriter(workFilePathName);
                            string err = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                            log.Error("Create file " + fFileName + " of size " + size + " failed with error " + err);
                            errLog.WriteLine(err);
                            errLog.Close();
                            errLog.Dispose();
                            File.Move(workFilePathName, errorFilePathName);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.ToString(), ex);
                    }
                }
            }

            // Clearing runTimer lets the next request event schedule a new run.
            runTimer.Stop();
            runTimer.Dispose();
            runTimer = null;
        }

        /// <summary>
        /// Stop watching
        /// </summary>
        public void Stop()
        {
            // Disabling events before dropping the reference stops further callbacks; Start can
            // then create a fresh watcher.
            if (m_watcher != null)
            {
                log.Debug("Stop request watcher.");
                m_watcher.EnableRaisingEvents = false;
                m_watcher = null;
            }
        }
    }
}
