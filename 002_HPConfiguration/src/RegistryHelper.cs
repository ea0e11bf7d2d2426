using System;

using Microsoft.Win32;

namespace HPConfiguration
{
    /// <summary>
    /// Values under HKEY_LOCAL_MACHINE. The forms without a key use the product key,
    /// KeyNames.REG_HPMSS. Reads give the default when the key or value is absent or unreadable;
    /// writes create the key. Booleans are kept as DWORD 1 or 0, so GetIntValue reads them too.
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Mono's registry is not safe for threads that open the same key at once: every access
        /// in this library holds this lock.
        /// </summary>
        internal static readonly object registryLock = new object();

        private static object GetValue(string key, string name) {
            lock (registryLock) {
                try {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key)) {
                        if (rk != null) {
                            return rk.GetValue(name);
                        }
                    }
                }
                catch (Exception) {
                    // read as absent
                }
            }
            return null;
        }

        private static void SetValue(string key, string name, object val, RegistryValueKind kind) {
            lock (registryLock) {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key)) {
                    rk.SetValue(name, val, kind);
                }
            }
        }

        public static string GetStringValue(string name, string defaultVal) {
            return GetStringValue(KeyNames.REG_HPMSS, name, defaultVal);
        }

        public static string GetStringValue(string key, string name, string defaultVal) {
            object val = GetValue(key, name);
            if (val == null) {
                return defaultVal;
            }
            return val.ToString();
        }

        public static void SetStringValue(string key, string name, string val) {
            SetValue(key, name, val, RegistryValueKind.String);
        }

        public static int GetIntValue(string name, int defaultVal) {
            return GetIntValue(KeyNames.REG_HPMSS, name, defaultVal);
        }

        public static int GetIntValue(string key, string name, int defaultVal) {
            object val = GetValue(key, name);
            try {
                if (val != null) {
                    return Convert.ToInt32(val);
                }
            }
            catch (Exception) {
                // not a number
            }
            return defaultVal;
        }

        public static void SetIntValue(string name, int val) {
            SetIntValue(KeyNames.REG_HPMSS, name, val);
        }

        public static void SetIntValue(string key, string name, int val) {
            SetValue(key, name, val, RegistryValueKind.DWord);
        }

        public static bool GetBoolValue(string name, bool defaultVal) {
            return GetBoolValue(KeyNames.REG_HPMSS, name, defaultVal);
        }

        /// <summary>
        /// A number is true when not 0; text is true when "true" or "1" in any case.
        /// </summary>
        public static bool GetBoolValue(string key, string name, bool defaultVal) {
            object val = GetValue(key, name);
            if (val == null) {
                return defaultVal;
            }
            if (val is int || val is long) {
                return Convert.ToInt64(val) != 0;
            }
            string s = val.ToString();
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";
        }

        public static void SetBoolValue(string name, bool val) {
            SetBoolValue(KeyNames.REG_HPMSS, name, val);
        }

        public static void SetBoolValue(string key, string name, bool val) {
            SetValue(key, name, val ? 1 : 0, RegistryValueKind.DWord);
        }

        public static bool KeyExists(string key) {
            lock (registryLock) {
                try {
                    using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key)) {
                        return rk != null;
                    }
                }
                catch (Exception) {
                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes a value; an absent key or value is no error.
        /// </summary>
        public static void DeleteValue(string key, string name) {
            lock (registryLock) {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(key, true)) {
                    if (rk != null) {
                        rk.DeleteValue(name, false);
                    }
                }
            }
        }

        public static RegistryMonitor MonitorKey(string key, EventHandler handler) {
            return MonitorKey(key, handler,
                RegChangeNotifyFilter.Key | RegChangeNotifyFilter.Attribute | RegChangeNotifyFilter.Value | RegChangeNotifyFilter.Security,
                false);
        }

        /// <summary>
        /// Returns a running monitor of the key, which need not exist yet, or null on failure.
        /// </summary>
        public static RegistryMonitor MonitorKey(string key, EventHandler handler, RegChangeNotifyFilter filter, bool watchSubtree) {
            try {
                RegistryMonitor monitor = new RegistryMonitor(Registry.LocalMachine, key, watchSubtree);
                monitor.RegChangeNotifyFilter = filter;
                monitor.RegChanged += handler;
                monitor.Start();
                return monitor;
            }
            catch (Exception ex) {
                new HpAppLog("RegistryHelper").Error("Cannot monitor " + key + ": " + ex.Message, ex);
                return null;
            }
        }
    }
}
