/*
 * Runs as a Windows service that drives the server's status LEDs and performs one-time post-setup
 * configuration on a Windows Home Server. OnStart starts a worker thread in ServiceMain.
 * ServiceMain creates the LED objects, sets restart-on-failure policies with sc, maps the internal
 * disk ports, and waits for the OOBE registry flag to clear. It then initializes WHS access,
 * registry monitors, a 5-second maintenance timer and a region monitor, and blocks on the shutdown
 * event. From then on the instance reacts to callbacks: WHS notifications and disk changes set the
 * WHS and disk LEDs, backup state gates a short daily maintenance window, and config changes
 * trigger a web user-list report. OnStop signals both wait events so the worker can leave either
 * wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.ServiceProcess;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Reflection;
using System.Timers;
using System.Management;
using Microsoft.HomeServer.SDK.Interop.v1;
using HPMediaSmartServer;
using HPConfiguration;
using Microsoft.Win32;
using System.IO;
using System.Configuration.Install;
using System.Net;

namespace GallaTo
{
    /// <summary>
    /// One instance serves as the service, as the WHS notification callback registered in
    /// ServiceMain, and as the IConfigChangeListener; ServiceMain also passes it to the shared
    /// IniFile. Its fields are therefore written from the worker thread, timer threads and callback
    /// paths.
    /// </summary>
    class HPDiskMon : System.ServiceProcess.ServiceBase, INotificationCallback, IConfigChangeListener
    {
        /// <summary>
        /// Used as the ServiceName, the log source name and the name passed to WHSInfoClass.Init.
        /// </summary>
        private const string serviceName = "HPDiskMon";

        // number of internal ports to expose on LEDs
        private const int INTERNAL_PORTS = 4;

        // application folder name
        private const string APPFOLDER_GUID = "6f8b59fa-07a0-46d2-b10c-034ea1b39ab0";

        // services that must be restarted when region is changed
        private const string restartList = "Jetty,Firefly Media Server";

        // wait time in seconds for restarting a service
        private const int waitTime = 60;

        // thread stuff
        protected System.TimeSpan m_delay = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Worker thread running ServiceMain; OnStop joins it for up to 10 seconds and then drops
        /// the reference.
        /// </summary>
        protected Thread m_thread;
        /// <summary>
        /// Manual-reset, so once OnStop sets it, it stays signalled: the main wait in ServiceMain
        /// ends, and the 10-second pause in WaitForOOBE returns at once.
        /// </summary>
        protected ManualResetEvent m_shutdownEvent;

        /// <summary>
        /// Stays null until WHSInfoClass.Init succeeds; SetNextMaintenanceWindowTimes checks for
        /// null before using it.
        /// </summary>
        private WHSInfoClass whs = null;
        /// <summary>
        /// Created first in ServiceMain; the catch in ServiceMain recreates it if that first
        /// construction is what failed.
        /// </summary>
        private HpAppLog log = null;
        /// <summary>
        /// Shared instance read by UpdateWebshareUserList; other methods create and dispose their
        /// own IniFile.
        /// </summary>
        private IniFile iniFile = null;

        /// <summary>
        /// Set by the UserInfoChanged callback and by UpdateWebshareUserList; reportUserList clears
        /// it and reports only when it was set.
        /// </summary>
        private bool userInfoChanged = false;
        /// <summary>
        /// Set by OnStop so that ServiceMain and FinishOOBE stop after the OOBE wait instead of
        /// continuing setup.
        /// </summary>
        private bool shuttingDown = false;

        #region system health

        /// <summary>
        /// Main health LED, set to Green at start, Yellow once WHS is ready, and Off on exit or
        /// shutdown.
        /// </summary>
        private HPMediaSmartServer.HealthLED healthLED = null;
        /// <summary>
        /// LED channel named "Disk", turned red while problemDiskNames is non-empty.
        /// </summary>
        private HPMediaSmartServer.HealthLED diskHealth = null;
        /// <summary>
        /// Its SetVisible is called during OOBE and on exit; ResetDriveLEDs reassigns Brightness to
        /// reapply it.
        /// </summary>
        private HPMediaSmartServer.LEDBrightness brightness = null;
        /// <summary>
        /// Started after WHS init and stopped on exit; its Changed callback is ThemeChanged.
        /// </summary>
        private HPMediaSmartServer.LEDTheme theme;


        #endregion

        #region disk test

        /// <summary>
        /// Native lookup from a device path to an internal port number; callers treat negative or
        /// too-large results as "not on an internal port".
        /// </summary>
        [DllImport("HP.DiskUtils.dll", EntryPoint = "GetDiskPort", SetLastError = true)]
        public static extern int GetDiskPort(string driveName); 
        /// <summary>
        /// Port number (int) to DiskTray, filled with exactly INTERNAL_PORTS trays by initDiskTable
        /// and never resized.
        /// </summary>
        private Hashtable diskPortMap;
        /// <summary>
        /// WHS system name to the DiskTray it was matched to; an entry is added on the first report
        /// for a name and removed when that disk is reported Missing or Unallocated.
        /// </summary>
        private Hashtable diskNameMap;
        /// <summary>
        /// System names of disks currently reported Unallocated, Unformatted or Unsupported, each
        /// held at most once.
        /// </summary>
        private List<string> problemDiskNames;

        #endregion

        #region windows home server health
        /// <summary>
        /// Active alerts only: UniqueID to severity for unsuppressed alerts; UpdateHealth scans the
        /// values for errors.
        /// </summary>
        private Hashtable notifications;
        /// <summary>
        /// LED channel named "WHS", driven only by UpdateHealth after startup.
        /// </summary>
        HealthLED whsHealth;
        /// <summary>
        /// Watches the REG_HPMSS key so that changes to ShowWHSHealth take effect without a
        /// restart.
        /// </summary>
        RegistryMonitor whsShowHealthRegMon;
        /// <summary>
        /// When false, UpdateHealth ignores notifications and keeps the WHS LED yellow.
        /// </summary>
        bool showWHSHealth = false;
        #endregion windows home server health

        #region windows home server backup state
        /// <summary>
        /// Cached value so the BackupActive registry value is written only when the state actually
        /// changes.
        /// </summary>
        private bool backupActive = false;
        #endregion

        #region maintenance
        private System.Timers.Timer maintTimer;
        /// <summary>
        /// Starts as 0xff, which BackupStateChanged also counts as no active backup.
        /// DoServerMaintenance runs only when this equals WHSBackupState.NoBackup, so it waits for
        /// a reported state.
        /// </summary>
        private WHSBackupState backupState = (WHSBackupState)0xff;
        /// <summary>
        /// Last WHS estimated completion time, used as minutes after midnight when the window is
        /// built.
        /// </summary>
        private uint lastWHSStopTime = 0;
        /// <summary>
        /// Start and end of the next maintenance window; MinValue makes the first timer tick
        /// compute a real window.
        /// </summary>
        private DateTime hpMaintWindowStart = DateTime.MinValue;
        private DateTime hpMaintWindowEnd = DateTime.MinValue;
        /// <summary>
        /// Length of the window after the WHS completion time.
        /// </summary>
        private TimeSpan hpMaintWindowSize = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Allows at most one maintenance run per computed window; reset whenever the window is
        /// recomputed.
        /// </summary>
        private bool maintenanceHasRun = false;
        #endregion

        #region website connectivity
        /// <summary>
        /// Watches the Website Manager key; a change reapplies the HTTPS rule and rewrites the
        /// settings backup.
        /// </summary>
        private RegistryMonitor connectivityMon;
        #endregion

        #region OOBE
        /// <summary>
        /// Created only while waiting for OOBE and stopped as soon as the flag clears.
        /// </summary>
        private RegistryMonitor oobeRegMon;
        /// <summary>
        /// Stays null unless WaitForOOBE found the server in OOBE, which is why OnStop checks it
        /// before setting it.
        /// </summary>
        private ManualResetEvent m_OOBEDoneEvent;
        #endregion

        #region Webshare user monitor
        /// <summary>
        /// Last ServerLoginNames value seen, used to detect a change between config events.
        /// </summary>
        private string lastWSUserList = String.Empty;
        #endregion

        #region region change monitor
        /// <summary>
        /// Watches value changes under the service account's Control Panel\International key.
        /// </summary>
        private RegistryMonitor regionMon;
        /// <summary>
        /// Null when no restart is pending; a non-null value means a restart is already scheduled.
        /// </summary>
        private System.Threading.Timer restartTimer;
        #endregion

        /// <summary>
        /// Designer container; Dispose disposes it only when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        /// <summary>
        /// Only sets ServiceName; all real work is deferred to the worker thread so OnStart returns
        /// quickly.
        /// </summary>
        public HPDiskMon() 
        {
            InitializeComponent();
        }

        /// <summary>
        /// Creates the shutdown event before starting the thread, because ServiceMain and
        /// WaitForOOBE wait on it.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // create the thread
            ThreadStart job = new ThreadStart(ServiceMain);
            m_shutdownEvent = new ManualResetEvent(false);
            m_thread = new Thread(job);
            m_thread.Start();
        }

        /// <summary>
        /// Sets both events so the worker can leave either the OOBE polling loop or the main wait;
        /// a thread still busy after 10 seconds is abandoned, not aborted.
        /// </summary>
        protected override void OnStop()
        {
            shuttingDown = true;
            if (m_shutdownEvent != null)
            {
                m_shutdownEvent.Set();
            }
            if (m_OOBEDoneEvent != null)
            {
                m_OOBEDoneEvent.Set();
            }
            // Wait for the thread to exit.
            if (m_thread != null)
            {
                m_thread.Join(10000);
                m_thread = null;
            }
        }

        /// <summary>
        /// Turns the main LED off and restores visibility before the normal stop path runs. The
        /// healthLED check skips this when ServiceMain never created the LED objects.
        /// </summary>
        protected override void OnShutdown()
        {
            if (healthLED != null)
            {
                theme.Stop();
                if (healthLED != null)
                {
                    healthLED.State = HealthStatus.Off;
                }
                brightness.SetVisible();
            }
            OnStop();
            base.OnShutdown();
        }

        /// <summary>
        /// Worker thread body. The order matters: LEDs and the disk table are set up before OOBE so
        /// trays can be shown during setup, and WHS callbacks are registered last so they find
        /// every table already built. Every exit passes through the finally, which turns the LED
        /// off.
        /// </summary>
        protected void ServiceMain()
        {
            try
            {
                log = new HpAppLog(serviceName);
                iniFile = new IniFile(this);
                healthLED = new HealthLED(true);
                healthLED.State = HealthStatus.Green;
                diskHealth = new HealthLED("Disk");
                whsHealth = new HealthLED("WHS");
                brightness = new LEDBrightness(true);
                theme = new LEDTheme(true);
                theme.Changed = new ThemeChangedCallback(ThemeChanged);

                // set failure actions on this service so it gets restarted if we die
                HPDiskMon.RunCommand("sc", "failure HPDiskMon reset= 3600 actions= restart/60000/restart/60000/restart/60000/restart/60000",
                    true);
                // Applies the same policy to two companion services. With sc, reset is in seconds
                // and each restart delay is in milliseconds: the failure count clears after an
                // hour, and each of up to four failures restarts the service after 60 seconds.
                HPDiskMon.RunCommand("sc", "failure HPNetMon reset= 3600 actions= restart/60000/restart/60000/restart/60000/restart/60000",
                    true);
                HPDiskMon.RunCommand("sc", "failure HPHealthMon reset= 3600 actions= restart/60000/restart/60000/restart/60000/restart/60000",
                    true);

                // initialize tray to disk mapping
                initDiskTable();

                // wait for OOBE
                try
                {
                    // An exception from either call is logged and startup continues to the checks
                    // below, so a failed FinishOOBE does not stop LED monitoring.
                    WaitForOOBE();
                    FinishOOBE();
                }
                catch (Exception e)
                {
                    log.Error(GallaTo.Properties.Resources.msgWaitForOOBE, e);
                }

                // did we shutdown while OOBE?
                if (shuttingDown)
                {
                    // OnStop ran during the OOBE wait; returning lets the finally turn the LED
                    // off.
                    return;
                }

                // check registry flag again in case it was a restart, not a power off
                // that got us out of wait for OOBE, as may happen when restart after
                // OS upgrade
                if (IsInOOBE())
                {
                    // Stops monitoring when the wait ended without the flag clearing; the finally
                    // still turns the LED off.
                    log.Warn("Wait for OOBE returned, but still in OOBE mode.");
                    return;
                }

                // initialize the Windows Home Server Info
                try
                {
                    // WHS access is required for disk states and notifications, so a failure ends
                    // the service thread.
                    whs = new WHSInfoClass();
                    whs.Init(serviceName);
                }
                catch (Exception e)
                {
                    log.Error(GallaTo.Properties.Resources.msgWHSInitFailed, e);
                    return; // no reliable way to determine disk states and failures
                }


                // All three LEDs stay yellow until notifications or disk reports set them
                // otherwise.
                healthLED.State = HealthStatus.Yellow;
                diskHealth.State = HealthStatus.Yellow;
                whsHealth.State = HealthStatus.Yellow;
                theme.Start();

                // initialize stuff that requires notifications enabled
                InitializeWHSHealthMon();
                // Needs whs for BackupWHSRegistry, so it is started only after WHS init.
                InitWebsiteConnectivityMonitor();
                InitMaintenanceTimer();
                InitRegionMonitor();

                // create mac file creator, we don't need a reference to keep it alive
                MacFileCreator fc = new MacFileCreator();
                // MacFileCreator is started here and kept in a local only.
                fc.Start();

                // Registered after notifications, diskNameMap and problemDiskNames exist, so
                // NotificationChanged and PhysicalDiskChanged never see those tables unset.
                whs.RegisterForNotifications(this);

                while (true)
                {
                    try
                    {
                        // WaitOne with no timeout returns only when signalled, so the loop repeats
                        // only if the wait throws.
                        if (m_shutdownEvent.WaitOne())
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(e.Message, e);
                    }
                }
            }
            catch (Exception e)
            {
                // log is null here only if the very first HpAppLog construction threw.
                if (log == null)
                {
                    log = new HpAppLog(serviceName);
                }
                log.Error(e.Message, e);
            }
            finally
            {
                // Runs on every exit, including the early returns after OOBE and WHS init.
                theme.Stop();
                if (healthLED != null)
                {
                    healthLED.State = HealthStatus.Off;
                }
                brightness.SetVisible();
            }
        }

        #region notifications


        /// <summary>
        /// Required by INotificationCallback; nothing is done on disconnect.
        /// </summary>
        public void Disconnected()
        {

        }

        #endregion

        #region windows home server health

        /// <summary>
        /// Creates the notification table only once, so a repeated call keeps the current alerts.
        /// </summary>
        public void InitializeWHSHealthMon()
        {
            log.Debug("InitializeWHSHealthMon()");
            if (notifications == null)
            {
                notifications = new Hashtable();
            }
            // Reads the current ShowWHSHealth setting before the monitor starts, so the initial
            // state is known.
            showWHSHealth = RegistryHelper.GetBoolValue("ShowWHSHealth", false);
            whsShowHealthRegMon = RegistryHelper.MonitorKey(KeyNames.REG_HPMSS,
                new EventHandler(whsShowHealthRegMon_RegChanged));
        }

        /// <summary>
        /// Rereads the flag on any change under the monitored key and recomputes the WHS LED at
        /// once.
        /// </summary>
        void whsShowHealthRegMon_RegChanged(object sender, EventArgs e)
        {
            showWHSHealth = RegistryHelper.GetBoolValue("ShowWHSHealth", false);
            log.Debug("whsShowHealthRegmon: show=" + showWHSHealth);
            UpdateHealth();
        }

        /// <summary>
        /// Yellow is the default; red appears only when reporting is on and at least one stored
        /// alert has Error severity. With reporting off, the LED never turns red.
        /// </summary>
        private void UpdateHealth()
        {
            // Unless WHS Health reporting is enabled, we always
            // report warning level status. Needed for initial OOBE,
            // but it's desirable since the way notifications work, WHS
            // doesn't always tell us when a notification goes away.

            HealthStatus health = HealthStatus.Yellow;
            if (showWHSHealth && notifications != null)
            {
                // Stops at the first error, since one error is enough to make the LED red.
                foreach (WHS_Notification_Severity s in notifications.Values)
                {
                    if (s == WHS_Notification_Severity.WHS_Notification_Severity_Error)
                    {
                        health = HealthStatus.Red;
                        break;
                    }
                }
            }
            whsHealth.State = health;
        }

        /// <summary>
        /// Treats each report as the full current state for its UniqueID. Example: an unsuppressed
        /// Error alert "A" is added and the LED turns red. A later report of "A" with
        /// IsSuppressed=1 removes it, and the LED returns to yellow if no other errors remain.
        /// </summary>
        public void NotificationChanged(string UniqueID, WHS_Notification_Type Type, WHS_Notification_Severity Severity,
            int IsSuppressed, string textHeader, string textDescription, string helpFilename, string helpSection, string helpLinkText)
        {
            log.Debug("Notification: " + UniqueID + " Type=" + Type + " Severity=" + Severity + " IsSuppressed=" + IsSuppressed);

            // first remove any old entry
            if (notifications.ContainsKey(UniqueID))
            {
                log.Debug("Notification: Remove " + UniqueID);
                // Removed first so that a changed severity, a suppression or a non-alert type
                // replaces the old entry instead of adding a duplicate key.
                notifications.Remove(UniqueID);
            }
            // add it back in, if it's relevent
            if (Type == WHS_Notification_Type.WHS_Notification_Type_Alert && IsSuppressed == 0)
            {
                log.Debug("Notification: Add " + UniqueID);
                notifications.Add(UniqueID, Severity);
            }

            // Recomputed on every notification, whether or not anything was added or removed.
            UpdateHealth();
        }

        #endregion windows home server health

        #region disk monitoring

        /// <summary>
        /// Builds one tray per internal port and marks every port that currently has a disk as
        /// Normal; the name map and problem list start empty and are filled by PhysicalDiskChanged.
        /// </summary>
        protected void initDiskTable()
        {
            // Capacity hint only; the loop below adds keys 0 to INTERNAL_PORTS-1.
            diskPortMap = new Hashtable(INTERNAL_PORTS);

            for (int i = 0; i < INTERNAL_PORTS; i++)
            {
                diskPortMap.Add(i, new DiskTray(true, i));
            }

            ScanDiskPorts(WHSDiskStatus.Normal);
            diskNameMap = new Hashtable();
            problemDiskNames = new List<string>();
        }

        /// <summary>
        /// OOBE variant: disks present during setup are shown as Inactive.
        /// </summary>
        private void ScanDiskPorts()
        {
            ScanDiskPorts(WHSDiskStatus.Inactive);
        }

        /// <summary>
        /// Probes every PhysicalDrive number from 0 to 255 and sets the given state on the tray of
        /// each disk found on an internal port. Example: if PhysicalDrive3 maps to port 1, tray 1
        /// gets setState. Trays with no disk keep the state they had.
        /// </summary>
        private void ScanDiskPorts(WHSDiskStatus setState)
        {
            
            for (int i = 0; i < 256; i++)
            {
                // The \\?\ prefix names the device path directly, without drive letters.
                string device = @"\\?\PhysicalDrive" + i;

                int port = GetDiskPort(device);
                if (port >= 0 && port < INTERNAL_PORTS)
                {
                    DiskTray disk = (DiskTray)diskPortMap[port];
                    if (disk != null)
                    {
                        disk.State = setState;
                    }                    
                }
            }
            
        }

        /// <summary>
        /// Disks already known by system name are updated in place; unknown names are matched to a
        /// tray by their device path's port. Afterwards the problem list and the disk LED are
        /// updated for every report, including disks on no internal port.
        /// </summary>
        public void PhysicalDiskChanged(IDiskInfo pDiskInfo)
        {
            DiskTray disk;

            if (diskNameMap.ContainsKey(pDiskInfo.SystemName))
            {
                disk = (DiskTray)diskNameMap[pDiskInfo.SystemName];

                // A Missing report for a disk that is currently Normal only starts blinking; the
                // tray keeps its state until a later report for that name arrives.
                if (pDiskInfo.Status == WHSDiskStatus.Missing && disk.State == WHSDiskStatus.Normal)
                {
                    // don't believe this report until we see the disk first
                    disk.StartBlink();
                }
                else
                {
                    // Any other report ends a pending blink and takes the reported state.
                    disk.StopBlink();
                    disk.State = pDiskInfo.Status;

                    if (pDiskInfo.Status == WHSDiskStatus.Missing || pDiskInfo.Status == WHSDiskStatus.Unallocated)
                    {
                        log.Debug("PhysicalDiskChanged: Remove " + disk.Name);
                        // Dropping the name means the next report for this disk goes through the
                        // port lookup again, as for a new disk.
                        diskNameMap.Remove(disk.Name);
                    }
                    else
                    {
                        log.Debug(string.Format("PhysicalDiskChanged: Update {0} Status={1}", disk.Name, disk.State));
                    }
                }
            }
            else
            {
                // Reports whose device path is not on an internal port change no tray.
                int port = GetDiskPort(pDiskInfo.DevicePath);
                if (port >= 0 && port < INTERNAL_PORTS)
                {
                    DiskTray theDisk = (DiskTray)diskPortMap[port];
                    theDisk.StopBlink();
                    // The tray takes the new system name, so a disk moved to this port takes the
                    // tray over.
                    theDisk.Name = pDiskInfo.SystemName;
                    theDisk.State = pDiskInfo.Status;

                    log.Debug(string.Format("PhysicalDiskChanged: Add {0} Status={1}", theDisk.Name, theDisk.State));

                    if (diskNameMap.ContainsKey(theDisk.Name))
                    {
                        diskNameMap.Remove(theDisk.Name);
                    }
                    diskNameMap.Add(theDisk.Name, theDisk);
                }
            }

            // update list of disk names with problems
            if (pDiskInfo.Status == WHSDiskStatus.Unallocated ||
                pDiskInfo.Status == WHSDiskStatus.Unformatted ||
                pDiskInfo.Status == WHSDiskStatus.Unsupported)
            {
                // Contains check keeps each name at most once, so repeated problem reports do not
                // inflate the count.
                if (!problemDiskNames.Contains(pDiskInfo.SystemName))
                {
                    problemDiskNames.Add(pDiskInfo.SystemName);
                }
            }
            else if (problemDiskNames.Contains(pDiskInfo.SystemName))
            {
                // Any other status clears the name, including Missing.
                problemDiskNames.Remove(pDiskInfo.SystemName);
            }

            // set disk LED
            HealthStatus newStatus = (problemDiskNames.Count > 0) ? HealthStatus.Red : HealthStatus.Yellow;
            log.Debug("PhysicalDiskChanged: Set disk health status =" + newStatus);
            // Red while at least one disk is in the problem list, otherwise yellow.
            diskHealth.State = newStatus;
        }

        /// <summary>
        /// Required by INotificationCallback; nothing is done on reconnect.
        /// </summary>
        public void ReConnected()
        {
        }
        #endregion

        #region backup management

        /// <summary>
        /// Setter writes BackupActive under REG_HPMSS_QOS only when the value changes, so repeated
        /// identical states write nothing.
        /// </summary>
        bool IsBackupActive
        {
            get { return backupActive; }
            set
            {
                if (backupActive != value)
                {
                    backupActive = value;
                    RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_QOS,
                        "BackupActive", value);
                }
            }
        }
        public void BackupStateChanged(WHSBackupState State)
        {
            backupState = State;
            // Example: NoBackup gives false, 0xff gives false, and any other state gives true.
            IsBackupActive = (State != WHSBackupState.NoBackup && (int)State != 0xff);
        }
        /// <summary>
        /// Only sets the flag; the report is sent on the next timer tick or config change.
        /// </summary>
        public void UserInfoChanged()
        {
            userInfoChanged = true;
        }

        #endregion

        #region schedule a short maintenance window after WHS maintenance

        private void InitMaintenanceTimer()
        {
            // AutoReset makes Elapsed fire every 5 seconds on a thread-pool thread until the
            // service process exits.
            maintTimer = new System.Timers.Timer(5000); // every 5 seconds
            maintTimer.AutoReset = true;
            maintTimer.Elapsed += new ElapsedEventHandler(maintTimer_Elapsed);
            maintTimer.Start();
        }

        /// <summary>
        /// Each tick runs the maintenance check and then sends a user-list report if one is
        /// pending.
        /// </summary>
        void maintTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DoServerMaintenance();
            reportUserList();
        }

        /// <summary>
        /// True whenever WHS reports a different estimated completion time from the one the current
        /// window was built on.
        /// </summary>
        private bool WHSBackupWindowChanged()
        {
            return !(lastWHSStopTime == whs.GetBackupEstimatedCompletionTime());
        }

        /// <summary>
        /// Rebuilds the window when WHS changes its completion time or the current window has
        /// ended. Example: a completion time of 120 gives today 02:00 to 02:10. If it is already
        /// 14:00, the window moves to tomorrow 02:00 to 02:10, and maintenanceHasRun resets so that
        /// window can run.
        /// </summary>
        private void SetNextMaintenanceWindowTimes()
        {
            if (whs == null)
            {
                return;
            }

            if (WHSBackupWindowChanged() || DateTime.Now > hpMaintWindowEnd)
            {
                lastWHSStopTime = whs.GetBackupEstimatedCompletionTime();

                hpMaintWindowStart = DateTime.Today +
                    TimeSpan.FromMinutes(lastWHSStopTime);
                hpMaintWindowEnd = hpMaintWindowStart + hpMaintWindowSize;

                // Only a window whose end has passed moves a day ahead; one that has started but
                // not ended stays today.
                if (DateTime.Now > hpMaintWindowEnd)
                {
                    hpMaintWindowStart += TimeSpan.FromDays(1);
                    hpMaintWindowEnd += TimeSpan.FromDays(1);
                }

                maintenanceHasRun = false;
            }
        }

        /// <summary>
        /// The window end is not checked here, because SetNextMaintenanceWindowTimes has already
        /// moved an ended window forward. A run therefore happens once the start time is reached
        /// and no backup is active, and at most once per window.
        /// </summary>
        private void DoServerMaintenance()
        {
            SetNextMaintenanceWindowTimes();

            if (maintenanceHasRun)
            {
                return;
            }

            if (DateTime.Now < hpMaintWindowStart || backupState != WHSBackupState.NoBackup)
            {
                return;
            }

            // Set before the work starts, so a slow backup script is not started again by the next
            // 5-second tick.
            maintenanceHasRun = true;
            BackupHPData();
            StartTORRALIO();
        }

        /// <summary>
        /// Requests the MSU_INTERVAL_NOTICE URL; any failure is ignored so maintenance continues.
        /// </summary>
        private void StartTORRALIO()
        {
            log.Info("Requesting check for software updates.");
            try
            {
                HttpRequestResponse	httpRequest = new HttpRequestResponse(new URLs().MSU_INTERVAL_NOTICE);
                httpRequest.SendRequest();
            }
            catch { }
        }

        /// <summary>
        /// Builds one request listing every WHS user. Example: users a (manager) and b give
        /// NOTIFY_WHS_USER followed by
        /// "username=a&amp;username=b&amp;firstname=..&amp;firstname=..&amp;lastname=..&amp;lastname=..&amp;manager=True&amp;manager=False".
        /// </summary>
        private void reportUserList()
        {
            if (!userInfoChanged)
            {
                return;
            }
            // Cleared before the query, so a change reported during the request sets the flag
            // again for the next tick.
            userInfoChanged = false;

            WHS_UserInfo[] users = WHSUser.WHSUsers();
            if (users.Length > 0)
            {
                string userList = "";
                string userFirst = "";
                string userLast = "";
                string userManager = "";

                bool first = true;
                foreach (WHS_UserInfo user in users)
                {
                    // Only the first username has no leading "&"; the other groups always start
                    // with "&" because they follow the usernames. Name fields are percent-escaped,
                    // and bool.ToString gives "True" or "False".
                    userList += (first ? "" : "&") + "username=" + Uri.EscapeDataString(user.Name);
                    userFirst += "&firstname=" + Uri.EscapeDataString(user.FirstName);
                    userLast += "&lastname=" + Uri.EscapeDataString(user.LastName);
                    userManager += "&manager=" + user.IsManager.ToString();
                    first = false;
                }
                string requestString = (new URLs().NOTIFY_WHS_USER + userList + userFirst + userLast + userManager);
                log.Info("POST " + requestString);
                try
                {
                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)
                        System.Net.WebRequest.Create(requestString);
                    // HttpWebRequest.GetResponse throws WebException for error status codes, so
                    // most failures are logged by the catch below.
                    System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        log.Warn("Webshare user report failed: " + response.StatusDescription);
                    }
                    response.Close();
                }
                catch (Exception e)
                {
                    log.Warn("Webshare user report failed: " + e.Message);
                }

            }
            else
            {
                // With no users, nothing is sent and the flag stays cleared.
                log.Info("No users to report.");
            }
        }

        #endregion

        #region website connectivity

        /// <summary>
        /// Starts monitoring after WHS init, because the handler needs whs to write the settings
        /// backup.
        /// </summary>
        private void InitWebsiteConnectivityMonitor()
        {
            connectivityMon = RegistryHelper.MonitorKey(@"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                new EventHandler(OnConnectivityChanged));
        }

        /// <summary>
        /// Reapplies the HTTPS rule, then saves the current Website Manager values to the
        /// application folder.
        /// </summary>
        void OnConnectivityChanged(object sender, EventArgs e)
        {
            EnableHTTPSOnSubnet();
            BackupWHSRegistry();
        }

        private bool Connectivity
        {
            get
            {
                // A missing value reads as 0, so no value counts as no connectivity.
                int val = RegistryHelper.GetIntValue(@"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                    "Connectivity", 0);
                return (val != 0);
            }
        }

        /// <summary>
        /// Only when Connectivity is off, opens TCP 443 to the local subnet with netsh and waits
        /// for it to finish.
        /// </summary>
        private void EnableHTTPSOnSubnet()
        {
            if (!Connectivity)
            {
                RunCommand("netsh", "firewall add portopening TCP 443 HTTPS ENABLE SUBNET", 
                    true);
            }
        }

        #endregion

        #region OOBE done

        private void InitializeOOBERegMonitor()
        {
            // Any change under the install key calls OnRegChanged, which rereads the OOBE flag.
            oobeRegMon = RegistryHelper.MonitorKey(@"SOFTWARE\Microsoft\Windows Home Server\install",
                new EventHandler(OnRegChanged));
        }

        private bool IsInOOBE()
        {
            // A missing OOBE value defaults to 1, so a server without the flag is treated as still
            // in OOBE.
            int val = RegistryHelper.GetIntValue(@"SOFTWARE\Microsoft\Windows Home Server\install", "OOBE", 1);
            return (val != 0);
        }

        void OnRegChanged(object sender, EventArgs e)
        {
            if (!IsInOOBE())
            {
                // Stops the monitor before signalling, so later changes to the key do not signal
                // again.
                oobeRegMon.Stop();
                m_OOBEDoneEvent.Set();
            }
        }

        #endregion

        
        #region OOBE

        /// <summary>
        /// Blocks with no timeout until WHSSetup stops; any error, such as a missing service, skips
        /// the wait.
        /// </summary>
        private void WaitForWHSSetup()
        {
            try
            {
                log.Info("Ensuring WHSSetup is stopped.");

                HPServiceController hp = new HPServiceController("WHSSetup");
                if (hp.Status != ServiceControllerStatus.Stopped)
                {
                    log.Info("Waiting for WHSSetup to stop.");
                    hp.WaitForStatus(ServiceControllerStatus.Stopped);
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts WHSBackup if it is not running; errors are ignored so OOBE completion continues.
        /// </summary>
        private void CheckWHSBackupService()
        {
            try
            {
                log.Info("Ensuring WHSBackup is running.");

                HPServiceController hp = new HPServiceController("WHSBackup");
                if (hp.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    log.Info("Starting WHSBackup");
                    hp.Start(true);
                }
            }
            catch { }
        }

        /// <summary>
        /// Stored in brace form ("B"), overwriting any previous selection.
        /// </summary>
        private void SetDefaultDDNS()
        {
            // be sure the default ddns provider is configured
            RegistryHelper.SetStringValue(
                @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                "SelectedGuid",
                new Guid("{E7BD49E3-8801-4189-AF0A-CDF13AF36CBF}").ToString("B"));
        }

        /// <summary>
        /// Overwrites WebsiteHeadline with the resource text; BackupWHSRegistry falls back to the
        /// same text.
        /// </summary>
        private void SetHeadline()
        {
            // set the website headline
            RegistryHelper.SetStringValue(
                @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                "WebsiteHeadline",
                GallaTo.Properties.Resources.WebsiteHeadline);
        }

        /// <summary>
        /// Loads the Webshare section, changes Title and saves, so other keys in the file are kept.
        /// </summary>
        private void SetWebshareTitle()
        {
            IniFile ini = new IniFile();
            ini.WorkingSection = "Webshare";
            ini.Load();
            ini.SetString("Title", GallaTo.Properties.Resources.WebshareTitle);
            ini.Save();
            ini.Dispose();
            ini = null;
        }

        /// <summary>
        /// Recreates the file on each call. Resource names are inserted as they are, so they must
        /// be valid XML attribute text.
        /// </summary>
        private void WriteWebSitesXml()
        {
            StreamWriter sw = File.CreateText("C:\\InetPub\\home\\WebSites.xml");

            sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\" standalone=\"yes\"?>");
            sw.WriteLine("<WebSites default=\"" + GallaTo.Properties.Resources.HomePage + "\">");
            sw.WriteLine("<WebSite name=\"" + GallaTo.Properties.Resources.HomePage + "\" uri=\"/Webshare/WebCC.m\" imageUrl=\"/Webshare/images/server_icon.gif\" absolute=\"false\" />");
            sw.WriteLine("<WebSite name=\"" + GallaTo.Properties.Resources.WebShare + "\" uri=\"/Webshare\" imageUrl=\"/Webshare/images/webshare_icon.gif\" absolute=\"false\" />");
            sw.WriteLine("</WebSites>");

            sw.Close();

        }

        private void UpdateFireflyConfig()
        {
            IniFile ini = new IniFile();
            // The Program Files path comes from the environment, so the config file is found in
            // the system's program folder.
            ini.ConfigFileName = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                + "\\Firefly Media Server\\mt-daapd.conf";
            ini.WorkingSection = "general";
            ini.Load();
            ini.SetString("servername", GallaTo.Properties.Resources.FireflyName);
            ini.SetString("mp3_dir", GallaTo.Properties.Resources.FireflyDirectory);
            ini.Save();
            ini.Dispose();
            ini = null;
        }

        /// <summary>
        /// Gets the application folder or creates it when the lookup returns null or throws; only
        /// if no folder results is the registry left untouched. It then sets Reliable=1 and deletes
        /// Migrate under the folder's Storage Manager key.
        /// </summary>
        private void CreateAppFolder()
        {
            Guid appFolderGuid = new Guid(APPFOLDER_GUID);
            WHSInfoClass whsx = new WHSInfoClass();
            whsx.Init("CreateAppFolder");
            IApplicationFolder af = null;
            try
            {
                af = whsx.GetApplicationFolder(appFolderGuid);
                if (af == null)
                {
                    af = whsx.CreateApplicationFolder(appFolderGuid, "HP");
                }
            }
            catch
            {
                try 
                { 
                    af=whsx.CreateApplicationFolder(appFolderGuid, "HP"); 
                }
                catch { }
            }
            // The separate WHSInfoClass is initialized under its own name and only serves these
            // folder calls.
            whsx = null;

            if (af == null)
            {
                log.Error("Failed to create application folder");
                return;
            }

            // be sure "use dedicated disks" is on, else failover doesn't work
            string appFolderGuidString = new Guid(APPFOLDER_GUID).ToString("D");
            string appFolderKey = @"SOFTWARE\Microsoft\Windows Home Server\Storage Manager\Folders\" + appFolderGuidString;

            RegistryHelper.SetIntValue(appFolderKey, "Reliable", 1);
            // Runs after Reliable is set, so the folder key exists by this point.
            RegistryHelper.DeleteValue(appFolderKey, "Migrate");
        }

        /// <summary>
        /// Polls the OOBE flag every 5 seconds, and the registry monitor can end a wait early.
        /// After the flag clears, it pauses 10 seconds, or less if the service is stopping. Returns
        /// true when the server is out of OOBE.
        /// </summary>
        public bool WaitForOOBE()
        {
            if (IsInOOBE())
            {
                log.Info(GallaTo.Properties.Resources.msgWaitingForOOBE);
                // During setup the LED is made visible and green, and present disks are shown as
                // Inactive.
                brightness.SetVisible();
                healthLED.State = HealthStatus.Green;
                ScanDiskPorts();
                m_OOBEDoneEvent = new ManualResetEvent(false);
                TimeSpan delay = TimeSpan.FromSeconds(5);

                InitializeOOBERegMonitor();
                while (IsInOOBE())
                {
                    try
                    {
                        // Returns true when OnRegChanged or OnStop sets the event; on timeout the
                        // loop checks the flag again.
                        if (m_OOBEDoneEvent.WaitOne(delay, true))
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(GallaTo.Properties.Resources.msgWaitingForOOBE, e);
                    }
                }
                if (!IsInOOBE())
                {
                    log.Info("Detected that WHS OOBE has finished.");
                    // The return value is ignored, so this serves only as a pause that a stop can
                    // cut short.
                    m_shutdownEvent.WaitOne(TimeSpan.FromSeconds(10), true);
                }

            }
            return (!IsInOOBE());
        }

        /// <summary>
        /// Runs on every start after OOBE. CreateAppFolder always runs, while the remaining setup
        /// is gated by the WHSOOBE flag and so runs only until it first completes.
        /// </summary>
        public void FinishOOBE()
        {
            if (IsInOOBE() || shuttingDown)
            {
                return;
            }

            // Required OOBE actions have completed. Any optional OOBE
            // actions, tasks or recovery from backup must be performed
            // by either here or in OOBE mode.
            CreateAppFolder();





            // check the flag in the registry since we may have started
            // in both OOBE and not OOBE mode, such as reboot following
            // OS upgrade. As soon as OOBE is finisehd, set this flag so
            // we don't come through here again after another upgrade
            if (RegistryHelper.GetBoolValue("WHSOOBE", false))
            {
                log.Debug("OOBE is complete, skip FinishOOBE");
                return;
            }

            // WHSSetup must be stopped before the Website Manager, Webshare and media server
            // settings are rewritten.
            WaitForWHSSetup();
            CheckWHSBackupService();

            EnableHTTPSOnSubnet();
            SetHeadline();
            SetWebshareTitle();
            WriteWebSitesXml();
            SetDefaultDDNS();
            UpdateFireflyConfig();

            // Always show health - would really prefer not to. But
            // it seems that WHS will stop sending notifications
            // when this is turned off, so we'll never see a dismissible
            // event.
            RegistryHelper.SetBoolValue("ShowWHSHealth", true);

            // Sets Reliable under the folder's Attributes subkey, next to the value
            // CreateAppFolder writes on the folder key itself.
            string afAttribKey = @"SOFTWARE\Microsoft\Windows Home Server\Storage Manager\Folders\" + APPFOLDER_GUID + @"\Attributes";
            RegistryHelper.SetIntValue(afAttribKey, "Reliable", 1);

            // regardless of power state restarts, only recover if necessary
            bool recover = RegistryHelper.GetBoolValue("Recover", true);
            if (recover)
            {
                RegistryHelper.SetBoolValue("Recover", true);
                RecoverHPData();
                RegistryHelper.SetBoolValue("Recover", false);
            }

            // Enables services only after the data restore has finished.
            ActivateServices();

            // Written last, so a failure or interruption in any step above makes the whole
            // sequence run again on the next start.
            RegistryHelper.SetBoolValue("WHSOOBE", true);
        }

        /// <summary>
        /// Only services in PostOOBEEnable that are still Disabled are switched to Automatic and
        /// started. Services already enabled are left alone, and one failure is logged without
        /// stopping the rest.
        /// </summary>
        private void ActivateServices()
        {
            IniFile ini = new IniFile();
            log.Info(GallaTo.Properties.Resources.msgActivateServices);
            ini.WorkingSection = "Server";
            ini.Load();
            string serviceList = ini.GetString("PostOOBEEnable");

            if (serviceList != null && serviceList.Length > 0)
            {
                // No trimming, so the ini entries must be exact service names.
                string[] serviceArray = serviceList.Split(new char[] { ',' });
                foreach (string serviceName in serviceArray)
                {
                    try
                    {
                        HPServiceController hp = new HPServiceController(serviceName);

                        if (hp.StartType == ServiceStartMode.Disabled)
                        {
                            hp.StartType = ServiceStartMode.Automatic;
                            if (hp.Status != System.ServiceProcess.ServiceControllerStatus.Running &&
                                hp.Status != System.ServiceProcess.ServiceControllerStatus.StartPending)
                            {
                                hp.Start();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format(GallaTo.Properties.Resources.fmtServiceActivationFail, serviceName), e);
                    }
                }
            }
            ini.Dispose();
            ini = null;
        }

        /// <summary>
        /// The backup script is started without waiting, then the Website Manager settings are
        /// saved alongside.
        /// </summary>
        private void BackupHPData()
        {
            log.Info("Launching data backup script.");
            RunCommand("BackupHPData.bat", "", false);

            BackupWHSRegistry();
        }

        /// <summary>
        /// Writes the current Website Manager values as a .reg file in the application folder so
        /// they can be reimported. Empty values are skipped, while WebsiteHeadline falls back to
        /// the resource text and is usually written. Nothing is written when the folder is not
        /// found.
        /// </summary>
        private void BackupWHSRegistry()
        {
            string SelectedGuid = RegistryHelper.GetStringValue(
                    @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                    "SelectedGuid",
                    string.Empty);
            string WebsiteHeadline = RegistryHelper.GetStringValue(
                    @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                    "WebsiteHeadline", GallaTo.Properties.Resources.WebsiteHeadline);
            string DomainGuid = RegistryHelper.GetStringValue(
                    @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                    "DomainGuid", string.Empty);
            string DomainName = RegistryHelper.GetStringValue(
                    @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                    "DomainName", string.Empty);
            string DomainUrl = RegistryHelper.GetStringValue(
                    @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                    "DomainUrl", string.Empty);

            IApplicationFolder af = whs.GetApplicationFolder(new Guid(APPFOLDER_GUID));
            if (af != null)
            {
                // Overwrites any earlier file; UTF-16 is the encoding the "Version 5.00" .reg
                // header is paired with.
                StreamWriter sw = new StreamWriter(af.Path + "\\WHS-Settings.reg", false, Encoding.Unicode);
                sw.WriteLine("Windows Registry Editor Version 5.00");
                sw.WriteLine();
                sw.WriteLine("[HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows Home Server\\Website Manager]");
                if (SelectedGuid.Length > 0)
                {
                    sw.WriteLine("\"{0}\"=\"{1}\"", "SelectedGuid", RegString(SelectedGuid));
                }
                if (WebsiteHeadline.Length > 0)
                {
                    sw.WriteLine("\"{0}\"=\"{1}\"", "WebsiteHeadline", RegString(WebsiteHeadline));
                }
                if (DomainGuid.Length > 0)
                {
                    sw.WriteLine("\"{0}\"=\"{1}\"", "DomainGuid", RegString(DomainGuid));
                }
                if (DomainName.Length > 0)
                {
                    sw.WriteLine("\"{0}\"=\"{1}\"", "DomainName", RegString(DomainName));
                }
                if (DomainUrl.Length > 0)
                {
                    sw.WriteLine("\"{0}\"=\"{1}\"", "DomainUrl", RegString(DomainUrl));
                }
                sw.Close();
            }
        }

        /// <summary>
        /// A value as a .reg string: backslashes and quotes escaped.
        /// </summary>
        private static string RegString(string value)
        {
            // Backslashes must be escaped first, or the backslashes added for quotes would be
            // doubled. Example: a"b\c becomes a\"b\\c.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Waits for the script so FinishOOBE clears the Recover flag only after the restore ends.
        /// </summary>
        private void RecoverHPData()
        {
            log.Info("Launching data recovery script.");
            RunCommand("RestoreHPData.bat", "", true);
        }


        /// <summary>
        /// Starts a command in the HP_PROG_DIR directory from the ini env section and optionally
        /// blocks until it exits. A start failure throws to the caller. Under the .NET Framework
        /// default of UseShellExecute=true, the working directory is also where relative names such
        /// as the .bat scripts are looked up.
        /// </summary>
        public static void RunCommand(string command, string arguments, bool waitForExit)
        {
            IniFile ini = new IniFile();
            ini.WorkingSection = "env";
            ini.Load();

            Process proc = new Process();
            proc.EnableRaisingEvents = false;
            proc.StartInfo.WorkingDirectory = ini.GetString("HP_PROG_DIR");
            proc.StartInfo.FileName = command;
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.ErrorDialog = false;
            proc.Start();
            if (waitForExit)
            {
                proc.WaitForExit();
            }
            proc.Dispose();
            ini.Dispose();
            ini = null;
        }

        #endregion

        #region config change listener
        /// <summary>
        /// Refreshes the cached Webshare login list first, so a change it detects is reported in
        /// the same call.
        /// </summary>
        public void ConfigChanged(HPConfiguration.ConfigChangeEvent ce)
        {
            log.Debug("ConfigChanged");
            UpdateWebshareUserList();
            reportUserList();
        }

        /// <summary>
        /// Example: a cached list "a,b" and a new list "a,b,c" set userInfoChanged. An unchanged
        /// list leaves the flag as it was.
        /// </summary>
        private void UpdateWebshareUserList()
        {
            iniFile.WorkingSection = "Webshare";
            iniFile.Load();
            string oldUserList = lastWSUserList;
            lastWSUserList = iniFile.GetString("ServerLoginNames");
            if (oldUserList != lastWSUserList)
            {
                userInfoChanged = true;
            }
        }

        /// <summary>
        /// Only themes that use the system LEDs need the drive and health LEDs reapplied.
        /// </summary>
        void ThemeChanged(LEDTheme theme)
        {
            if (theme.UseSystemLEDs)
            {
                ResetDriveLEDs();
            }
        }

        /// <summary>
        /// Reassigning the current values pushes them to the hardware again without changing any
        /// state.
        /// </summary>
        private void ResetDriveLEDs()
        {
            if (diskPortMap != null)
            {
                foreach (DiskTray disk in diskPortMap.Values)
                {
                    // causes drive LED to be set
                    disk.State = disk.State;
                }
            }
            
            // causes Brightness to be reset, which affects HealthLED
            brightness.Brightness = brightness.Brightness;
        }
        #endregion

        #region region change monitor

        /// <summary>
        /// In a service, Registry.CurrentUser is the hive of the account the service runs under. A
        /// failure is logged and the service runs without region monitoring.
        /// </summary>
        private void InitRegionMonitor()
        {
            try
            {
                // watch for region change
                RegistryKey regionKey = Registry.CurrentUser.OpenSubKey(@"Control Panel\International");

                regionMon = new RegistryMonitor(regionKey);
                regionMon.RegChanged += new EventHandler(regionMon_RegChanged);
                // Reacts to value changes only, not to subkeys being added or removed.
                regionMon.RegChangeNotifyFilter = RegChangeNotifyFilter.Value;
                regionMon.Start();
            }
            catch (Exception e)
            {
                log.Error("Failed to start region monitor." , e);
            }
        }

        /// <summary>
        /// Every change event is funnelled into one pending restart.
        /// </summary>
        void regionMon_RegChanged(object sender, EventArgs e)
        {
            StartRestartTimer();
        }

        /// <summary>
        /// The first change schedules a callback 2 seconds later; changes while one is pending are
        /// absorbed by the existing timer. RestartServices disposes the timer on its first
        /// callback, so the 1-second period normally never fires again.
        /// </summary>
        private void StartRestartTimer()
        {
            if (restartTimer == null)
            {
                // Wait until @ 2 seconds after change event for more changes, then poll
                // every second until shutting down.  (or ClearRestartTimer() further
                // Changed callbacks)

                restartTimer = new System.Threading.Timer(RestartServices, null, 2000, 1000);
            }
        }

        private void ClearRestartTimer()
        {
            restartTimer.Dispose();
            restartTimer = null;
        }

        /// <summary>
        /// Clears the pending timer first, so a region change during the restarts schedules a new
        /// round.
        /// </summary>
        private void RestartServices(Object state)
        {
            ClearRestartTimer();

            // restart suitable services - we can't restart all since our
            // stop depends on the managed logger, which will be gone if
            // we shut down here.
            string[] services = restartList.Split(new char[] { ',' });
            foreach (string serviceName in services)
            {
                try
                {
                    HPServiceController hp = new HPServiceController(serviceName);

                    // Disabled services are skipped, and only running or starting services are
                    // restarted; stopped ones stay stopped.
                    if (hp.StartType != ServiceStartMode.Disabled )
                    {
                        if (hp.Status == ServiceControllerStatus.Running ||
                            hp.Status == ServiceControllerStatus.StartPending)
                        {
                            log.Info("Region changed, restarting " + serviceName);
                            hp.Restart(true, waitTime);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure for one service is logged and the remaining services are still
                    // tried.
                    log.Error(string.Format(GallaTo.Properties.Resources.fmtServiceActivationFail, serviceName), e);
                }
            }
        }

        #endregion

        /// <summary>
        /// Standard component disposal; the LED and monitor objects are not disposed here.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing && components != null )
                components.Dispose();
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary>
        /// Sets ServiceName to the constant used to register the service.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // HPDiskMon
            // 
            this.ServiceName = serviceName;
        }

        #endregion
    }
}
