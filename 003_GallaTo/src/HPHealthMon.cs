/*
 * Runs a Windows service that polls hardware sensors on a worker thread and shows their state in
 * Home Server notifications and a health LED. It also publishes server facts and activity flags
 * for other components. OnStart launches ServiceMain, which connects to the Home Server, creates
 * the notifications and then runs InitializeMonitors. That step records BIOS and serial data,
 * watches an updates folder and registry keys, and starts two timers that detect media streaming
 * and network load. The timers write flags into a QoS registry key, and a monitor on that key
 * folds them into one QoS value. Until OnStop signals m_shutdownEvent, ServiceMain wakes every
 * polling interval and runs Execute.
 */
using System;
using System.Configuration.Install;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using System.IO;
using System.Timers;
using Microsoft.HomeServer.SDK.Interop.v1;
using HPConfiguration;
using HPMediaSmartServer;
using GallaTo.Properties;
using System.Management;
using System.Globalization;
using System.ComponentModel;

namespace GallaTo
{
    internal class HPHealthMon : ServiceBase
    {
        const string serviceName = "HPHealthMon";

        /// <summary>
        /// Worker running ServiceMain; OnStop joins it for up to ten seconds and then drops the
        /// reference.
        /// </summary>
        protected Thread m_thread;
        /// <summary>
        /// Signalled by OnStop. ServiceMain waits on it between polls, so setting it both cuts the
        /// current wait short and ends the loop.
        /// </summary>
        protected ManualResetEvent m_shutdownEvent;
        /// <summary>
        /// Time between sensor polls, taken from hw.PollingInterval once ServiceMain has connected.
        /// </summary>
        protected TimeSpan m_delay;

        private HpAppLog log = new HpAppLog( "HPHealthMon" );
        private HW hw = new HW();

        /// <summary>
        /// One notification per sensor group. SetNotification rewrites their severity and text on
        /// each poll, and UpdateHealthLED reads the severities back.
        /// </summary>
        private WHSNotification fanNotification;
        private WHSNotification cpuNotification;
        private WHSNotification systemNotification;
        private WHSNotification voltageNotification;
        /// <summary>
        /// Tracks pending updates found by the updates folder watcher. RaiseTORRALIONotice and
        /// ClearTORRALIONotice switch it between Warning and Informational.
        /// </summary>
        private WHSNotification torralioNotification;

        /// <summary>
        /// Connection to the Home Server. Notifications are attached to it and AddInMonitor
        /// receives it, so it must be initialized before either.
        /// </summary>
        private WHSInfoClass whs;

        /// <summary>
        /// Read from the ShowVoltageWarnings registry value, defaulting to false; while false,
        /// CheckVoltages returns without touching voltageNotification.
        /// </summary>
        private bool monitorVoltages;

        private FileSystemWatcher torralio_watcher;

        /// <summary>
        /// Shared by several methods that each switch WorkingSection, so every user sets its
        /// section and calls Load before reading or writing.
        /// </summary>
        IniFile ini;

        /// <summary>
        /// Driven by UpdateHealthLED: critical when any sensor notification is at Error severity,
        /// otherwise OK.
        /// </summary>
        HealthLED hwHealth;

        /// <summary>
        /// Watches the Website Manager key so that DomainUrl in the ini file follows registry
        /// changes.
        /// </summary>
        RegistryMonitor nameMon;

        private System.Timers.Timer streamingMonTimer;
        /// <summary>
        /// Last streaming result; the IsStreaming setter writes the registry only when this
        /// changes.
        /// </summary>
        private bool isStreaming;
        /// <summary>
        /// Seconds between streaming checks, from SMPollInterval (default 5).
        /// </summary>
        private int streamingMonPollInterval;

        private System.Timers.Timer networkMonTimer;
        private bool isNetworkActive;
        /// <summary>
        /// Seconds between network samples, from NMPollInterval (default 5).
        /// </summary>
        private int networkMonPollInterval;
        /// <summary>
        /// Raw byte counters and timestamp from the previous sample; each later sample computes its
        /// rate from the difference against these.
        /// </summary>
        private uint prevSent;
        private uint prevRec;
        private UInt64 prevTime;
        /// <summary>
        /// Performance counter ticks per second. Zero means no baseline sample has been taken yet,
        /// so the next tick only records one.
        /// </summary>
        private UInt64 perfFreq;
        /// <summary>
        /// Link bandwidth in bytes per second, recomputed from CurrentBandwidth on each sample.
        /// </summary>
        private UInt32 bw;

        /// <summary>
        /// Watches the QoS key that both timers write, so any flag change recomputes the combined
        /// QoS value.
        /// </summary>
        RegistryMonitor qosMon;

        private AddInMonitor addInMonitor;

        private IContainer components;

        // streaming connection monitor options
        private const int BACKUP_MASK = 4;
        /// <summary>
        /// Bit weights of the combined QoS value: streaming 1, network 2, backup 4. With every flag
        /// at 1 the value is 1 | 2 | 4 = 7.
        /// </summary>
        private const int STREAM_MASK = 1;
        private const int NETWORK_MASK = 2;

        // port numbers client connections
        private Int32 WMC_PORT = 10243;
        /// <summary>
        /// Replaced at start by the port setting read in LoadStreamingMonitorParameters; this value
        /// stays when the setting is missing.
        /// </summary>
        private Int32 FIREFLY_PORT  = 9999;
        private Int32 TWONKY_PORT = 9000;

        // network utilization thresold in %
        private double networkThreshold = -1;

        /// <summary>
        /// Only sets the service name; all monitoring begins from OnStart.
        /// </summary>
        public HPHealthMon()
        {
            // This call is required by the Windows.Forms Component Designer.
            InitializeComponent();
        }

        /// <summary>
        /// Notifies the user the TORRALIO has new available updates
        /// </summary>
        public void InitializeTORRALIOWatcher()
        {
            // The data directory comes from HP_DATA_DIR in the env section, with a fixed fallback
            // path.
            ini.WorkingSection = "env";
            ini.Load();
            string folder = ini.GetString("HP_DATA_DIR", @"D:\IXVEVO");
            folder += @"\.updates\";
            // Created if missing, because the watcher cannot be attached to a folder that does not
            // exist.
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            torralio_watcher = new FileSystemWatcher(folder);
            // Only file name changes are reported, so creation and deletion of .notify raise
            // events but writes to its content do not.
            torralio_watcher.NotifyFilter = NotifyFilters.FileName;
            torralio_watcher.Created += new FileSystemEventHandler(torralio_watcher_Created);
            torralio_watcher.Deleted += new FileSystemEventHandler(torralio_watcher_Deleted);
            torralio_watcher.EnableRaisingEvents = true;

            // Checked after events are enabled, so a .notify file already present at start still
            // posts the notice. A file created between the two steps triggers both paths, which
            // only reposts the same notice.
            if (File.Exists(folder + ".notify"))
                RaiseTORRALIONotice();
        }

        void torralio_watcher_Created(object sender, FileSystemEventArgs e)
        {
            // Only the exact name .notify counts; other files appearing in the updates folder are
            // ignored.
            if (e.Name == ".notify")
                RaiseTORRALIONotice();
        }

        void torralio_watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            // Windows 8 FileSystemEventArgs.Name has a bug where it returns the wrong filename case.
            // Workaround by hardcoding the uppercase filename to check against
            string upperName = ".notify".ToUpper().Substring(1) + "~1"; // upper case filename = "NOTIFY~1"
            if (e.Name == ".notify" || e.Name == upperName)
                ClearTORRALIONotice();
        }
        
        public void RaiseTORRALIONotice()
        {
            // A pending update is posted at Warning severity. ClearTORRALIONotice puts it back to
            // Informational.
            torralioNotification.Severity = WHS_Notification_Severity.WHSNotification_Warning;
            torralioNotification.Header = Resources.TORRALIONoticeHeader;
            torralioNotification.Message = Resources.TORRALIONoticeMessage;
            torralioNotification.Repost();
        }
        public void ClearTORRALIONotice()
        {
            torralioNotification.Severity = WHS_Notification_Severity.WHSNotification_Informational;
            torralioNotification.Header = Resources.TORRALIONoUpdates;
            torralioNotification.Message = Resources.TORRALIONoUpdates;
            torralioNotification.Repost();
        }

        /// <summary>
        /// Writes the BIOS version and release date from WMI Win32_BIOS, plus the serial number,
        /// into the Server section of the ini file. It also writes the serial to the registry
        /// install key. Then it saves and calls UpdateVersion. WMI failures are logged, and the
        /// save still happens.
        /// </summary>
        private void DumpVersionInfo()
        {
            ini.WorkingSection = "Server";
            ini.Load();
            try {
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_bios");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                if (searcher != null)
                {
                    ManagementObjectCollection queryCollection = searcher.Get();
                    foreach (ManagementObject m in queryCollection)
                    {
                        // Display the remote computer information
                        string ver = m["SMBIOSBIOSVersion"].ToString();
                        string dt = m["ReleaseDate"].ToString();
                        // ReleaseDate is a CIM datetime that begins with yyyyMMdd, so characters
                        // 4-5 are the month, 6-7 the day and 0-3 the year. They are rearranged to
                        // MM/dd/yyyy for parsing with the en-US culture.
                        string month = dt.Substring(4, 2);
                        string day = dt.Substring(6, 2);
                        string year = dt.Substring(0, 4);
                        dt = month + "/" + day + "/" + year;
                        try
                        {
                            IFormatProvider culture = new CultureInfo("en-US", true);
                            // If parsing fails, the MM/dd/yyyy text is kept. BIOSVersion therefore
                            // becomes the version followed by either a long date or the numeric
                            // form.
                            DateTime date = DateTime.Parse(dt, culture);
                            dt = date.ToLongDateString();
                        }
                        catch { }
                        ini.SetString("BIOSVersion", ver + " " + dt);

                        string serial = (string)m["SerialNumber"];
                        if (serial != null)
                            serial = serial.Trim();
                        // A missing or all-blank serial is stored as eight asterisks, so both the
                        // ini file and the registry always receive a value.
                        if (serial == null || serial.Length == 0)
                            serial = "********";
                        ini.SetString("Serial", serial);

                        RegistryHelper.SetStringValue(@"SOFTWARE\Microsoft\Windows Home Server\install", "SerialNumber", serial);
                    }
                }
            }
            catch (Exception ex) {
                log.Error(ex.Message, ex);
            }

            // Runs whether or not the query succeeded, saving whatever was set before any failure.
            ini.Save();

            ini.UpdateVersion();
        }

        private void InitializeDomainMonitor()
        {
            nameMon =
                RegistryHelper.MonitorKey(
                    @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                    new EventHandler(OnRegChanged));
            // Called directly once, so the ini file holds a DomainUrl even before the key changes.
            OnRegChanged(null, null);
        }

        private void OnRegChanged(object sender, EventArgs e)
        {
            UpdateDomainName();
        }

        private void UpdateDomainName()
        {
            string url = "https://localhost";
            url = RegistryHelper.GetStringValue(
                @"SOFTWARE\Microsoft\Windows Home Server\Website Manager",
                "DomainUrl",
                null);

            if (url == null || url.Length <= 0)
                url = "https://" + Dns.GetHostName();
            ini.WorkingSection = "Webshare";
            ini.Load();
            ini.SetString("DomainUrl", url);
            ini.Save();
        }

        /// <summary>
        /// Kick off a seperate thread to continuously monitor hardware
        /// while this service instance is running.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            ThreadStart ts = new ThreadStart(ServiceMain);
            // The event is created before the thread starts, so both ServiceMain and a later
            // OnStop find it set up.
            m_shutdownEvent = new ManualResetEvent(false);
            m_thread = new Thread(ts);
            m_thread.Start();
        }

        // Indicate to the thread to stop running
        protected override void OnStop()
        {
            // Wakes ServiceMain from its wait at once; WaitOne returns true and the loop exits.
            m_shutdownEvent.Set();

            if (m_thread != null)
            {
                // Wait for the thread to exit
                m_thread.Join(10 * 1000);   // Timeout at 10 seconds
                m_thread = null;
            }

            // Runs even if the join timed out. It removes the notifications from the Home Server
            // and does nothing when ServiceMain returned before creating them.
            ClearNotifications();
        }


        protected override void OnShutdown()
        {
            // Machine shutdown follows the same stop path, so the worker ends and the
            // notifications are removed.
            OnStop();
            base.OnShutdown();
        }

        /// <summary>
        /// Worker body: creates the ini file, the LED and the Home Server connection, sets up the
        /// monitors, then polls until shutdown. If the Home Server connection fails, the error is
        /// logged and the worker ends without ever polling.
        /// </summary>
        protected void ServiceMain()
        {
            bool shouldStop = false;
            try
            {
                ini = new IniFile();
                hwHealth = new HealthLED("Hardware");

                try
                {
                    whs = new WHSInfoClass();
                    whs.Init(serviceName);
                }
                catch (Exception ex)
                {
                    log.Error(Resources.msgWHSInitFailed, ex);
                    return;
                }

                InitializeNotifications();
                // Notifications must exist first, because InitializeTORRALIOWatcher may post the
                // update notice straight away.
                InitializeMonitors();                

                // The delay between polling the state of sensors and HDDs
                m_delay = hw.PollingInterval;

                // Log start up
                log.Info(string.Format(Resources.fmtPollingInterval, hw.PollingInterval.ToString()));

                // poll sensors and hdd status until told to stop
                while (true)
                {
                    // Each cycle first waits the full delay, so the first Execute runs one polling
                    // interval after start. An exception in one cycle is logged at Debug level and
                    // polling continues.
                    try
                    {
                        // Wait for the delay for the stop signal
                        shouldStop = m_shutdownEvent.WaitOne(m_delay, true);

                        // if signaled to shutdown, break. otherwise, keep polling
                        if (shouldStop)
                        {
                            break;
                        }
                        else
                        {
                            Execute();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Debug(ex.Message, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates the sensor notifications at Informational severity showing HealthOK, so
        /// UpdateHealthLED reads OK until a check says otherwise. The update notification starts
        /// with the no-updates text.
        /// </summary>
        private void InitializeNotifications()
        {
            fanNotification = new WHSNotification("HPMediaSmart-Fan-Speeds",
                                                  Resources.HealthOK,
                                                  Resources.HealthOK,
                                                  WHS_Notification_Severity.WHSNotification_Informational,
                                                  Resources.TORRALIOHelpFile,
                                                  Resources.HealthNoticeHelpLink,
                                                  Resources.HealthNoticeHelpText);
            fanNotification.Add(whs);
            
            cpuNotification = new WHSNotification("HPMediaSmart-CPU-Temperature",
                                                   Resources.HealthOK,
                                                   Resources.HealthOK,
                                                   WHS_Notification_Severity.WHSNotification_Informational,
                                                   Resources.TORRALIOHelpFile,
                                                   Resources.HealthNoticeHelpLink,
                                                   Resources.HealthNoticeHelpText);
            cpuNotification.Add(whs);
            
            systemNotification = new WHSNotification("HPMediaSmart-System-Temperature",
                                                      Resources.HealthOK,
                                                      Resources.HealthOK,
                                                      WHS_Notification_Severity.WHSNotification_Informational,
                                                      Resources.TORRALIOHelpFile,
                                                      Resources.HealthNoticeHelpLink,
                                                      Resources.HealthNoticeHelpText);

            voltageNotification = new WHSNotification("HPMediaSmart-Voltages",
                                                       Resources.HealthOK,
                                                       Resources.HealthOK,
                                                       WHS_Notification_Severity.WHSNotification_Informational,
                                                       Resources.TORRALIOHelpFile,
                                                       Resources.HealthNoticeHelpLink,
                                                       Resources.HealthNoticeHelpText);
            voltageNotification.Add(whs);

            torralioNotification = new WHSNotification("HPMediaSmart-Software-Updates",
                                                   Resources.TORRALIONoUpdates,
                                                   Resources.TORRALIONoUpdates,
                                                   WHS_Notification_Severity.WHSNotification_Informational);
            torralioNotification.Add(whs);
        }

        private void ClearNotifications()
        {
            // None were added when the Home Server could not be reached at start.
            if (fanNotification == null)
                return;
            fanNotification.Remove();
            cpuNotification.Remove();
            voltageNotification.Remove();
            torralioNotification.Remove();
        }

        /// <summary>
        /// Each setup step has its own try block, so a failing step, such as a missing data folder
        /// or registry key, is logged and the remaining steps still run.
        /// </summary>
        private void InitializeMonitors()
        {
            try
            {
                DumpVersionInfo();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            try
            {
                ini.UpdateTorralioLanguage();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            try
            {
                InitializeTORRALIOWatcher();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            try
            {
                InitializeDomainMonitor();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            try
            {
                InitializeAddInMonitor();
            }            
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            try
            {
                InitializeQOSMonitor();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            // When the value is absent the default of false applies, which turns voltage checks
            // off.
            monitorVoltages = RegistryHelper.GetBoolValue("ShowVoltageWarnings", false);
        }

        /// <summary>
        /// Reads the streaming poll interval in seconds from the HealthMon section (default 5). It
        /// also reads FIREFLY_PORT from the general section of a conf file under Program Files,
        /// keeping the current port when no setting exists. Separate IniFile objects are used, so
        /// the shared ini keeps its section.
        /// </summary>
        private void LoadStreamingMonitorParameters()
        {
            IniFile healthIni = new IniFile();
            healthIni.WorkingSection = "HealthMon";
            healthIni.Load();
            streamingMonPollInterval = healthIni.GetInt("SMPollInterval", 5);
            healthIni.Dispose();

            IniFile fireflyIni = new IniFile();
            fireflyIni.ConfigFileName = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            fireflyIni.ConfigFileName += @"\Firefly Media Server\mt-daapd.conf";
            fireflyIni.WorkingSection = "general";
            fireflyIni.Load();
            FIREFLY_PORT = fireflyIni.GetInt("port", FIREFLY_PORT);
            fireflyIni.Dispose();
        }

        /// <summary>
        /// Writes StreamingActive to the QoS key only on a change, so steady polls cause no
        /// registry writes and no QoS recomputation.
        /// </summary>
        private bool IsStreaming
        {
            get { return isStreaming; }
            set
            {
                if (value != isStreaming)
                {
                    isStreaming = value;
                    RegistryHelper.SetBoolValue(
                        @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                        "StreamingActive",
                        value);
                }
            }
        }

        private void InitializeStreamingMonitor()
        {
            // Stops any earlier timer before building a new one, so calling this again does not
            // leave two timers polling.
            if (streamingMonTimer != null)
            {
                streamingMonTimer.Stop();
                streamingMonTimer = null;
            }

            LoadStreamingMonitorParameters();
            
            streamingMonTimer = new System.Timers.Timer();
            streamingMonTimer.AutoReset = true;
            // Seconds to milliseconds: the default of 5 gives 5000.
            streamingMonTimer.Interval = streamingMonPollInterval * 1000;
            streamingMonTimer.Elapsed += new ElapsedEventHandler(streamingMonTimer_Elapsed);
            
            // Resets StreamingActive to false to match the field's starting value; the first poll
            // that finds a stream sets it to true.
            RegistryHelper.SetBoolValue(
                @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                "StreamingActive",
                false);

            streamingMonTimer.Start(); // start polling

            log.Debug("Streaming monitor initialized");
        }

        /// <summary>
        /// Runs on a timer thread each poll interval. It records whether anything listens on
        /// TWONKY_PORT as PVSharing, then sets IsStreaming when an established connection exists on
        /// a streaming port. Any exception drops the whole tick and leaves the previous flags in
        /// place.
        /// </summary>
        private void streamingMonTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                //////////////////////////////////////////////////////////////////////////////////
                // check for port 9000 (TWONKY) TCP listeners

                bool twonkyListen = false;

                IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] activeListenClients = ipGlobal.GetActiveTcpListeners();
                foreach (IPEndPoint ep in activeListenClients)
                {
                    if (ep.Port == TWONKY_PORT)
                    {
                        twonkyListen = true;
                        break;
                    }
                }

                // update dashboard registry
                RegistryHelper.SetBoolValue(
                    @"Software\MellaDor\IXVEVO MediaSmart Server\Assistant",
                    "PVSharing",
                    twonkyListen);

                //////////////////////////////////////////////////////////////////////////////////
                // check for port 10243 (WMC), 9000 (TWONKY) and 9999 (FIREFLY) TCP connections

                TcpConnectionInformation[] conns = ipGlobal.GetActiveTcpConnections();
                bool streaming = false;

                foreach (TcpConnectionInformation tci in conns)
                {
                    // Once streaming has been found, the remaining connections are skipped.
                    if (tci.State == TcpState.Established && !streaming)
                    {
                        // Matching is on the local port, so only connections into this server's
                        // services count.
                        if (tci.LocalEndPoint.Port == WMC_PORT ||
                            tci.LocalEndPoint.Port == TWONKY_PORT)
                        {
                            // TCP connection on port 10243 (WMC) or 9000 (TWONKY)
                            streaming = true;
                        }
                        else if (tci.LocalEndPoint.Port == FIREFLY_PORT)
                        {
                            // TCP connection on port 9999 (FIREFLY), need to verify that this port is not an outgoing connection

                            // loop through TCP connections to check connection count
                            TcpConnectionInformation[] conns2 = ipGlobal.GetActiveTcpConnections();
                            // A single connection to FIREFLY_PORT is not enough; a second
                            // established one must come from the same remote address on a
                            // different remote port. For example, one client holding connections
                            // from remote ports 50001 and 50002 counts as streaming, while one
                            // connection alone does not.
                            foreach (TcpConnectionInformation tci2 in conns2)
                            {
                                if (tci2.LocalEndPoint.Port == FIREFLY_PORT &&
                                    tci2.State == TcpState.Established &&
                                    tci2.RemoteEndPoint.Port != tci.RemoteEndPoint.Port &&
                                    tci2.RemoteEndPoint.Address.Equals(tci.RemoteEndPoint.Address))
                                {
                                    // found two active connections for the same client
                                    streaming = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                IsStreaming = streaming;
            }
            catch { }
        }

        /// <summary>
        /// NMPollInterval is the sample period in seconds, and NMThreshold is the utilization
        /// percent at or above which the network counts as active; both default to 5.
        /// </summary>
        private void LoadNetworkMonitorParameters()
        {
            IniFile healthIni = new IniFile();
            healthIni.WorkingSection = "HealthMon";
            healthIni.Load();
            networkMonPollInterval = healthIni.GetInt("NMPollInterval", 5);
            networkThreshold = healthIni.GetInt("NMThreshold", 5);
            healthIni.Dispose();
        }

        /// <summary>
        /// Like IsStreaming, this writes NetworkActive to the QoS key only when the value changes.
        /// </summary>
        private bool IsNetworkActive
        {
            get { return isNetworkActive; }
            set
            {
                if (value != isNetworkActive)
                {
                    isNetworkActive = value;
                    RegistryHelper.SetBoolValue(
                        @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                        "NetworkActive",
                        value);
                }
            }
        }

        private void InitializeNetworkMonitor()
        {
            if (networkMonTimer != null)
            {
                networkMonTimer.Stop();
                networkMonTimer = null;
            }

            // Parameters load before the timer starts, so networkThreshold is set before the first
            // sample compares against it.
            LoadNetworkMonitorParameters();

            networkMonTimer = new System.Timers.Timer();
            networkMonTimer.AutoReset = true;
            networkMonTimer.Interval = networkMonPollInterval * 1000;
            networkMonTimer.Elapsed += new ElapsedEventHandler(networkMonTimer_Elapsed);

            RegistryHelper.SetBoolValue(
                @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                "NetworkActive",
                false);

            networkMonTimer.Start(); // start polling

            log.Debug("Network utilization monitor initialized");
        }

        /// <summary>
        /// Samples raw WMI counters for one named network interface. The first sample only stores
        /// the counters and the counter frequency. Each later sample turns the differences into
        /// bytes per second and compares their share of link bandwidth with networkThreshold. A
        /// query that matches no interface leaves the flag unchanged, and any exception ends the
        /// tick silently.
        /// </summary>
        private void networkMonTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // collect performance counter
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PerfRawData_Tcpip_NetworkInterface WHERE Name = 'SiS191 1000_100_10 Ethernet Device'");

                ManagementObjectCollection queryCollection = searcher.Get();
                if (queryCollection != null)
                {
                    foreach (ManagementObject m in queryCollection)
                    {
                        // perfFreq stays zero until a sample supplies a nonzero frequency, so this
                        // branch only sets the baseline.
                        if (perfFreq == 0)
                        {
                            // first query, populate variables and return
                            prevSent = (UInt32)m["BytesSentPerSec"];
                            prevRec = (UInt32)m["BytesReceivedPerSec"];
                            prevTime = (UInt64)m["Timestamp_PerfTime"];
                            perfFreq = (UInt64)m["Frequency_PerfTime"];
                        }
                        else
                        {
                            // subsequent queries, calculate utilization

                            // bandwidth is in bits/sec, convert to bytes/sec
                            bw = (UInt32)m["CurrentBandwidth"] / 8;

                            // A zero bandwidth would make the percentage divide by zero, so such
                            // samples are skipped and the stored baseline is kept.
                            if (perfFreq == 0 || bw == 0)
                            {
                                break;
                            }
                            else
                            {
                                // get raw performance data
                                UInt32 sent = (UInt32)m["BytesSentPerSec"];
                                UInt32 receive = (UInt32)m["BytesReceivedPerSec"];
                                UInt64 time = (UInt64)m["Timestamp_Perftime"];

                                // calcluate time delta in seconds
                                UInt64 timeDelta = (time - prevTime) / perfFreq;
                                // Integer division truncates to whole seconds. A gap under one
                                // second gives 0, and the sample is skipped without moving the
                                // baseline, so the next sample measures over the longer span.
                                if (timeDelta == 0)
                                    break;

                                // divide raw counter delta by elapsed seconds to get Bps
                                UInt64 sentDelta = (sent - prevSent) / timeDelta;
                                UInt64 recDelta = (receive - prevRec) / timeDelta;

                                // calculate utilization
                                double delta = (double)(sentDelta + recDelta);
                                // Example: a 100,000,000 bit/s link gives bw 12,500,000. Over 5
                                // seconds with 2,500,000 bytes sent and 3,750,000 received, the
                                // rates are 500,000 and 750,000, so delta is 1,250,000 and
                                // utilization is 10 percent, which is active at the default
                                // threshold of 5.
                                double utilization = (delta / bw) * 100;

                                // set network active flag
                                IsNetworkActive = (utilization >= networkThreshold);

                                // The baseline moves only after a completed calculation.
                                prevSent = sent;
                                prevRec = receive;
                                prevTime = time;
                            }
                        }

                        m.Dispose();

                        // break as soon as we processed be perf counter object
                        // multiple instances of this object is not currently supported
                        break;
                    }
                }

                queryCollection.Dispose();
                searcher.Dispose();
            }
            catch { }
        }

        /// <summary>
        /// Starts both timers, zeroes the QoS value, then watches the QoS key. The direct
        /// OnQoSChanged call publishes the combined value from whatever flags are already stored,
        /// before Start begins watching.
        /// </summary>
        private void InitializeQOSMonitor()
        {
            InitializeNetworkMonitor();
            InitializeStreamingMonitor();

            // set initial value
            RegistryHelper.SetIntValue(
                "QoS",
                0);

            // monitor for changes
            qosMon = RegistryHelper.MonitorKey(
                @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                new System.EventHandler(OnQoSChanged));

            OnQoSChanged(null, null);

            qosMon.Start();        
        }

        /// <summary>
        /// Reads BackupActive, StreamingActive and NetworkActive, scales each by its bit weight and
        /// ORs them together. With backup 1, streaming 0 and network 1, the result is 4 | 0 | 2 =
        /// 6. Streaming needs no scaling because its weight is 1. Any exception leaves QoS as it
        /// was.
        /// </summary>
        private void OnQoSChanged(object sender, EventArgs e)
        {
            try
            {
                // get QoS from sub folder and combine them into single DWORD
                int backupActive = RegistryHelper.GetIntValue(
                    @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                    "BackupActive",
                    0);
                backupActive = backupActive * BACKUP_MASK;

                int streamingActive = RegistryHelper.GetIntValue(
                    @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                    "StreamingActive",
                    0);

                int networkActive = RegistryHelper.GetIntValue(
                    @"Software\MellaDor\IXVEVO MediaSmart Server\QoS",
                    "NetworkActive",
                    0);
                networkActive = networkActive * NETWORK_MASK;

                int QOS = backupActive | networkActive | streamingActive;

                // Written only when it differs from the stored value, which reads as -1 when
                // absent. An absent value is therefore always created, and an unchanged one is
                // left alone.
                if (QOS != RegistryHelper.GetIntValue("QoS", -1))
                {
                    RegistryHelper.SetIntValue(
                        "QoS",
                        QOS);
                }
            }
            catch { }
        }

        private void SetNotification(
            WHSNotification notification,
            SensorStatus status,
            string warnMsg,
            string critMsg)
        {
            // SensorCrit maps to Error severity, and UpdateHealthLED treats only Error as critical.
            if (status == SensorStatus.SensorCrit)
            {
                notification.Severity = WHS_Notification_Severity.WHSNotification_Error;
                notification.Header = Resources.HealthCrit;
                notification.Message = critMsg;
            }
            else if (status == SensorStatus.SensorWarn)
            {
                notification.Severity = WHS_Notification_Severity.WHSNotification_Warning;
                notification.Header = Resources.HealthWarn;
                notification.Message = warnMsg;
            }
            else
            {
                // Any status other than SensorCrit or SensorWarn is shown as OK with the HealthOK
                // text.
                notification.Severity = WHS_Notification_Severity.WHSNotification_Informational;
                notification.Header = Resources.HealthOK;
                notification.Message = Resources.HealthOK;
            }

            // Reposted on every poll, even when nothing changed.
            notification.Repost();
        }

        /// <summary>
        /// Status starts as OK, and each reading may lower it through the ref argument. The bottom
        /// fan is read only if the upper fan was OK, so the first non-OK fan decides which message
        /// is shown.
        /// </summary>
        private void CheckFans()
        {
            SensorStatus status = SensorStatus.SensorOK;
            hw.GetUpperFanRPM(ref status);

            if (status == SensorStatus.SensorOK)
            {
                hw.GetBottomFanRPM(ref status);
            }

            SetNotification(
                fanNotification,
                status,
                Resources.FanWarn,
                Resources.FanCrit);
        }

        /// <summary>
        /// Only the CPU reading feeds cpuNotification.
        /// </summary>
        private void CheckTemps()
        {
            SensorStatus status = SensorStatus.SensorOK;
            hw.GetCPUTemp(ref status);

            SetNotification(
                cpuNotification,
                status,
                Resources.CpuWarn,
                Resources.CpuCrit);
        }
 
        /// <summary>
        /// Reads six rails in a fixed order and stops at the first one that reports a non-OK
        /// status, so a warning on VCCP hides the state of every later rail. When voltage
        /// monitoring is off, the notification keeps its previous state.
        /// </summary>
        private void CheckVoltages()
        {
            if (!monitorVoltages)
                return;

            SensorStatus status = SensorStatus.SensorOK;
            hw.GetVoltsVCCP(ref status);

            if (status == SensorStatus.SensorOK)
            {
                hw.GetVolts33V(ref status);
            }

            if (status == SensorStatus.SensorOK)
            {
                hw.GetVolts18V(ref status);
            }

            if (status == SensorStatus.SensorOK)
            {
                hw.GetVolts12V(ref status);
            }

            if (status == SensorStatus.SensorOK)
            {
                hw.GetVolts5V(ref status);
            }

            if (status == SensorStatus.SensorOK)
            {
                hw.GetVoltsAUX(ref status);
            }

            SetNotification(
                voltageNotification,
                status,
                Resources.VoltageWarn,
                Resources.VoltageCrit);
        }

        private void UpdateHealthLED()
        {
            // Only Error severity, which SetNotification assigns for SensorCrit, turns the LED
            // critical.
            if (fanNotification.Severity == WHS_Notification_Severity.WHSNotification_Error ||
                cpuNotification.Severity == WHS_Notification_Severity.WHSNotification_Error ||
                systemNotification.Severity == WHS_Notification_Severity.WHSNotification_Error ||
                voltageNotification.Severity == WHS_Notification_Severity.WHSNotification_Error)
            {
                hwHealth.State = HealthStatus.HS_CRITICAL;
            }
            else
            {
                // Warning severities leave the LED at OK.
                hwHealth.State = HealthStatus.HS_OK;
            }
        }

        /// <summary>
        /// One polling cycle: hw.LoadSensorBounds runs before the checks, and the LED is derived
        /// last from the severities the checks just set. ServiceMain does not read the return
        /// value.
        /// </summary>
        protected virtual int Execute()
        {
            hw.LoadSensorBounds();

            CheckFans();
            CheckTemps();
            CheckVoltages();

            UpdateHealthLED();

            return 0;
        }

        private void InitializeAddInMonitor()
        {
            // Needs whs, so it can run only after ServiceMain has connected to the Home Server.
            addInMonitor = new AddInMonitor(whs);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = serviceName;
        }

        #endregion
    }
}
