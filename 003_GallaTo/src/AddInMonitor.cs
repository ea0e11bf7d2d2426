/*
 * Watches the add-ins folder for .msi changes and a registry key for registered additions, and
 * keeps one Windows Home Server notification for each add-in found there that is not installed.
 * File and registry events funnel into watcher_Changed, which starts a one-shot timer; its elapsed
 * handler lists the packages and reconciles them with m_notifications. Marking and sweeping adds
 * notices for new uninstalled add-ins and removes notices whose add-in vanished or got installed.
 * The synchronized methods share m_timer and m_notifications, so events arriving during a scan
 * wait, then schedule the next scan.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using HPConfiguration;
using HPMediaSmartServer;
using Microsoft.HomeServer.SDK.Interop.v1;
using Timer = System.Timers.Timer;

namespace GallaTo
{
    internal class AddInMonitor
    {
        private readonly HpAppLog m_log = new HpAppLog("AddIn Manager");

        /// <summary>
        /// Registry path under HKLM whose changes trigger a rescan, as file changes do.
        /// </summary>
        private const string REG_WHS_REGISTERED = @"SOFTWARE\Microsoft\Windows Home Server\RegisteredAdditions";

        private FileSystemWatcher m_watcher;
        private RegistryMonitor m_regmon;
        /// <summary>
        /// Null means no scan is pending; non-null means a one-shot timer is already scheduled.
        /// </summary>
        private Timer m_timer;
        /// <summary>
        /// The timer is not restarted by later events, so a burst of changes gives one scan m_delay
        /// after its first event.
        /// </summary>
        private int m_delay = 1000; //One second delay after last file change

        private WHSInfoClass m_whs;
        /// <summary>
        /// Maps product code Guid to AddInNotification, holding only notices currently posted to
        /// the server.
        /// </summary>
        private Hashtable m_notifications = new Hashtable();

        public AddInMonitor(WHSInfoClass whs)
        {
            try
            {
                m_whs = whs;
                m_watcher = new FileSystemWatcher(MsiPackage.AddInsDir, "*.msi");
                m_watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                m_watcher.Created += new FileSystemEventHandler(watcher_Changed);
                m_watcher.Deleted += new FileSystemEventHandler(watcher_Changed);
                // All four event kinds share one handler, which ignores its arguments.
                m_watcher.Renamed += new RenamedEventHandler(watcher_Changed);
                m_watcher.EnableRaisingEvents = true;
            
                m_regmon = RegistryHelper.MonitorKey(REG_WHS_REGISTERED, new EventHandler(m_regmon_RegChanged), RegChangeNotifyFilter.Key, true);
                // Setup carries on without registry monitoring, relying on file events alone.
                if (m_regmon == null)
                    m_log.Debug("Failed to create monitor for " + REG_WHS_REGISTERED);

                m_log.Debug("Initialized AddInMonitor");

                //And once to kick it off
                timer_Elapsed(null, null);
            }
            catch (Exception ex)
            {
                // Setup errors are logged and swallowed, so the object may exist with only part of
                // its monitoring active.
                m_log.Error(ex.Message, ex);
            }
        }

        private void m_regmon_RegChanged(object sender, EventArgs e)
        {
            // Registry changes pass through the same debounce as file changes.
            watcher_Changed(sender, null);
        }

        /// <summary>
        /// Called when the watcher notices a change in the AddIns dir
        /// Starts the timer unless one is already pending
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // For example, copying an .msi can fire Created then several Changed events; only the
            // first creates a timer, giving one scan.
            if (m_timer == null)
            {
                m_log.Debug("Watcher changed, starting timer");
                m_timer = new Timer();
                // Fires once; the next scan needs a new event or a retry.
                m_timer.AutoReset = false;
                m_timer.Interval = m_delay;
                m_timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                m_timer.Start();
            }
        }

        private void ScheduleRetry()
        {
            // Clearing the field makes watcher_Changed create a new timer, so the retry runs
            // m_delay later.
            m_timer = null;
            m_log.Debug("Scheduling retry of add-in scan...");
            watcher_Changed(null, null);
        }

        /// <summary>
        /// Runs on a timer thread, or directly from the constructor for the first scan, one scan at
        /// a time. Clearing m_timer first lets file or registry events during the scan schedule a
        /// fresh one, which runs once this scan is done.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Null when called from the constructor; otherwise this is the timer that just fired.
            if (m_timer != null)
                m_timer.Dispose();
            m_timer = null;
            m_log.Debug("Timer elapsed, scanning add-ins.");
            try
            {
                MsiPackage[] packages;
                try
                {
                    packages = MsiPackage.GetAddIns();
                }
                catch (Exception ex)
                {
                    m_log.Error("Failed to list add-ins", ex);
                    ScheduleRetry();
                    return;
                }

                m_log.Debug(string.Format("{0} Add-Ins Found", packages.Length));
                // Mark-and-sweep: every notice starts unmarked, and those still unmarked after the
                // package loop are removed.
                UnmarkNotifications();

                foreach (MsiPackage pak in packages)
                {
                    // An installed add-in gets no mark, so an older notice for it is removed in
                    // the sweep.
                    if (pak.IsInstalled)
                        continue;

                    
                    if (!m_notifications.Contains(pak.ProductCode))
                    {
                        // Replace turns literal backslash-n sequences in the resource strings into
                        // real newlines before the name or description fills {0}.
                        AddInNotification notice = new AddInNotification(pak.ProductCode, WHS_Notification_Severity.WHS_WARNING,
                            string.Format(Properties.Resources.AddInNotificationTitle.Replace(@"\n", "\n"), pak.Name),
                            string.Format(Properties.Resources.AddInNotificationText.Replace(@"\n", "\n"), pak.Description));
                        m_log.Debug("Add Notice: " + notice.ToString());
                        m_whs.AddNotification(notice.ID, notice.Severity, notice.Caption, notice.Text, null, null, null);
                        m_notifications.Add(notice.ProductCode, notice);
                        notice.Marked = true;
                    }
                    else
                    {
                        AddInNotification notice = (AddInNotification)m_notifications[pak.ProductCode];
                        if (notice != null)
                            notice.Marked = true;
                    }    
                }

                // Keys are copied first because removing from a Hashtable while enumerating it
                // throws.
                Guid[] keys = new Guid[m_notifications.Count];
                m_notifications.Keys.CopyTo(keys,0);

                foreach (Guid key in keys)
                {
                    AddInNotification notice = (AddInNotification)m_notifications[key];
                    // E.g. notices for A and B, and this scan finds only A uninstalled: B stays
                    // unmarked and is removed.
                    if (notice.Marked)
                        continue;

                    m_log.Debug("Removing notice: " + notice.ToString());
                    m_whs.RemoveNotification(notice.ID);
                    m_notifications.Remove(notice.ProductCode);
                }
            }
            catch (Exception ex)
            {
                m_log.Error("Failed add-in check", ex);
                // Notices already added or removed in this pass stay as they are; the retry
                // reconciles the rest.
                ScheduleRetry();
            }
        }

        /// <summary>
        /// Resets each notice before a scan's marking pass.
        /// </summary>
        private void UnmarkNotifications()
        {
            foreach (AddInNotification notice in m_notifications.Values)
                notice.Marked = false;
        }

        /// <summary>
        /// Remembers what was posted to the server, plus the Marked flag used by the sweep.
        /// </summary>
        private class AddInNotification
        {
            public string ID = string.Empty;
            public Guid ProductCode = Guid.Empty;
            public WHS_Notification_Severity Severity = WHS_Notification_Severity.WHS_INFO;
            public string Caption = string.Empty;
            public string Text = string.Empty;
            public bool Marked = false;
            public AddInNotification(Guid pc, WHS_Notification_Severity sev, string cap, string txt)
            {
                // Built from the product code alone, so each add-in maps to one stable ID that
                // RemoveNotification later targets.
                this.ID = "HPAddInMonitor-" + pc.ToString();
                this.ProductCode = pc;
                this.Severity = sev;
                this.Caption = cap;
                this.Text = txt;
            }

            public override string ToString()
            {
                return string.Format("ID: {0}  PC: {1}  Cap: {2}  Text: {3}", ID, ProductCode, Caption, Text);
            }
        }
    }
}
