/*
 * Start launches a background thread that records a text snapshot of the key and then polls. When
 * a new snapshot differs from the last, the thread raises RegChanged. Append builds the snapshot
 * from value names and values and from subkey names, and recurses into subkeys when watchSubtree
 * is set. The RegChangeNotifyFilter flags decide which of these parts are recorded. Reads take
 * RegistryHelper.registryLock, so they do not overlap registry work done under that lock. Stop
 * signals the thread and waits for it to end.
 */
using System;
using System.Text;
using System.Threading;

using Microsoft.Win32;

namespace HPConfiguration
{
    /// <summary>
    /// Raises RegChanged when a registry key changes. There is no change notification on this
    /// platform, so the key is read twice a second and compared with the last reading. A key that
    /// does not exist yet reads as empty, so its creation counts as a change. RegChanged runs on
    /// the monitor's own thread.
    /// </summary>
    public class RegistryMonitor
    {
        /// <summary>
        /// Several changes within one interval raise one event. A change that is undone within the
        /// interval raises none.
        /// </summary>
        private const int pollInterval = 500;

        public event EventHandler RegChanged;

        private RegistryKey hive;
        private string subKey;
        private bool watchSubtree;
        /// <summary>
        /// Only the Key and Value flags change what Snapshot records.
        /// </summary>
        private RegChangeNotifyFilter filter = RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Attribute |
            RegChangeNotifyFilter.Value | RegChangeNotifyFilter.Security;
        private Thread thread;
        private ManualResetEvent stopEvent;

        /// <summary>
        /// Only the name is used. Example: "HKEY_LOCAL_MACHINE\SOFTWARE\X" gives hive LocalMachine
        /// and subKey "SOFTWARE\X".
        /// </summary>
        public RegistryMonitor(RegistryKey key)
            : this(HiveOf(key.Name), key.Name.Substring(key.Name.IndexOf('\\') + 1), false) {
        }

        internal RegistryMonitor(RegistryKey hive, string subKey, bool watchSubtree) {
            this.hive = hive;
            this.subKey = subKey;
            this.watchSubtree = watchSubtree;
        }

        private static RegistryKey HiveOf(string keyName) {
            // The root name is compared without regard to case. Any other root, HKEY_LOCAL_MACHINE
            // included, maps to LocalMachine.
            string root = keyName.Split('\\')[0].ToUpperInvariant();
            switch (root) {
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                case "HKEY_USERS":
                    return Registry.Users;
                case "HKEY_CURRENT_CONFIG":
                    return Registry.CurrentConfig;
                default:
                    return Registry.LocalMachine;
            }
        }

        public RegChangeNotifyFilter RegChangeNotifyFilter {
            get { return filter; }
            // Append reads the filter on every poll, so a change takes effect at the next snapshot
            // and can itself raise RegChanged, because the text differs.
            set { filter = value; }
        }

        public bool IsMonitoring {
            // True from Start until Stop clears the field, whether or not the thread is still
            // finishing.
            get { return thread != null; }
        }

        /// <summary>
        /// Starts watching; does nothing when already watching.
        /// </summary>
        public void Start() {
            lock (this) {
                if (thread != null) {
                    return;
                }
                // Each run gets its own event and receives it as its thread argument. A stopping
                // thread therefore keeps its signaled event even after a later Start replaces the
                // field.
                stopEvent = new ManualResetEvent(false);
                thread = new Thread(new ParameterizedThreadStart(Monitor));
                // A background thread does not keep the process alive.
                thread.IsBackground = true;
                thread.Name = "RegistryMonitor " + subKey;
                thread.Start(stopEvent);
            }
        }

        /// <summary>
        /// Stops watching. May be called from a RegChanged handler.
        /// </summary>
        public void Stop() {
            Thread t;
            lock (this) {
                t = thread;
                if (t == null) {
                    return;
                }
                stopEvent.Set();
                // Clearing the field under the lock lets Start begin a new thread at once.
                thread = null;
            }
            // The join happens outside the lock, so a handler calling Start does not block. A
            // thread cannot join itself, so a call from a RegChanged handler only signals and
            // returns.
            if (t != Thread.CurrentThread) {
                t.Join();
            }
        }

        private void Monitor(object state) {
            ManualResetEvent stop = (ManualResetEvent)state;
            // The first reading is the baseline, so the key's state at Start raises no event.
            string last = Snapshot();
            // WaitOne returns true once stop is set, which ends the loop. Otherwise it times out
            // after pollInterval and polls again.
            while (!stop.WaitOne(pollInterval)) {
                string now = Snapshot();
                if (now != last) {
                    last = now;
                    // Working on a copy means a handler that unsubscribes during the call cannot
                    // leave a null delegate.
                    EventHandler handler = RegChanged;
                    if (handler != null) {
                        try {
                            handler(this, EventArgs.Empty);
                        }
                        catch (Exception ex) {
                            // Handler exceptions are logged so that polling goes on.
                            new HpAppLog("RegistryMonitor").Error(ex.Message, ex);
                        }
                    }
                }
            }
        }

        private string Snapshot() {
            StringBuilder sb = new StringBuilder();
            lock (RegistryHelper.registryLock) {
                try {
                    using (RegistryKey key = hive.OpenSubKey(subKey)) {
                        if (key != null) {
                            Append(sb, key, watchSubtree);
                        }
                    }
                }
                catch (Exception) {
                    // unreadable reads as empty
                }
            }
            // A missing or unreadable key gives "", so both creating and deleting the key count as
            // changes.
            return sb.ToString();
        }

        private void Append(StringBuilder sb, RegistryKey key, bool deep) {
            if ((filter & RegChangeNotifyFilter.Value) != 0) {
                foreach (string name in key.GetValueNames()) {
                    object val = key.GetValue(name);
                    sb.Append(name).Append('=');
                    // Arrays such as multi-string or binary values are listed element by element,
                    // e.g. "Data=1,2,\n". Appending the array itself would record only its type
                    // name.
                    if (val is Array) {
                        foreach (object o in (Array)val) {
                            sb.Append(o).Append(',');
                        }
                    }
                    else {
                        sb.Append(val);
                    }
                    sb.Append('\n');
                }
            }
            foreach (string name in key.GetSubKeyNames()) {
                if ((filter & RegChangeNotifyFilter.Key) != 0) {
                    // Example: a value Port=80 and a subkey Web give "Port=80\n[Web]\n".
                    sb.Append('[').Append(name).Append("]\n");
                }
                if (deep) {
                    using (RegistryKey child = key.OpenSubKey(name)) {
                        if (child != null) {
                            // Braces mark where a child's content begins and ends, so a value
                            // moving between levels changes the text.
                            sb.Append('{');
                            Append(sb, child, true);
                            sb.Append("}\n");
                        }
                    }
                }
            }
        }
    }
}
