using System;
using System.Collections.Generic;

namespace HPConfiguration
{
    /// <summary>
    /// Holds the listeners of this process and tells each of them of a change.
    /// </summary>
    public static class ConfigChangeSource
    {
        private static readonly List<IConfigChangeListener> listeners = new List<IConfigChangeListener>();
        private static readonly HpAppLog log = new HpAppLog("HPConfiguration");

        public static void AddConfigChangeListener(IConfigChangeListener listener) {
            lock (listeners) {
                if (listener != null && !listeners.Contains(listener)) {
                    listeners.Add(listener);
                }
            }
        }

        public static void RemoveConfigChangeListener(IConfigChangeListener listener) {
            lock (listeners) {
                listeners.Remove(listener);
            }
        }

        /// <summary>
        /// Calls ConfigChanged of every registered listener. A listener that throws is logged
        /// and the others are still called.
        /// </summary>
        internal static void FireConfigChangeEvent(ConfigChangeEvent ce) {
            IConfigChangeListener[] current;
            lock (listeners) {
                current = listeners.ToArray();
            }
            foreach (IConfigChangeListener listener in current) {
                try {
                    listener.ConfigChanged(ce);
                }
                catch (Exception ex) {
                    log.Error("Config change listener failed: " + ex.Message, ex);
                }
            }
        }
    }
}
