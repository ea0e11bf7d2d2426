using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace HPConfiguration
{
    /// <summary>
    /// Watches one ini file and tells the listeners in ConfigChangeSource when it changes on disk.
    /// The file is polled (its write time and length) twice a second. Several watchers of the same
    /// file report one change once.
    /// </summary>
    public class IniFileWatcher : IDisposable
    {
        private const int pollInterval = 500;
        private static readonly Dictionary<string, string> lastReported = new Dictionary<string, string>();
        private readonly object timerLock = new object();
        private readonly object pollLock = new object();
        private string fileName;
        private string stamp;
        private Timer timer;

        public IniFileWatcher(string file) {
            fileName = Path.GetFullPath(file);
            stamp = Stamp();
            lock (lastReported) {
                if (!lastReported.ContainsKey(fileName)) {
                    lastReported[fileName] = stamp;
                }
            }
            timer = new Timer(Poll, null, pollInterval, pollInterval);
        }

        private string Stamp() {
            FileInfo fi = new FileInfo(fileName);
            if (!fi.Exists) {
                return string.Empty;
            }
            return fi.LastWriteTimeUtc.Ticks + "/" + fi.Length;
        }

        /// <summary>
        /// The timer is periodic and a poll still running lets the next one pass: under Mono, a
        /// timer changed from its own callback can hang the process at exit.
        /// </summary>
        private void Poll(object state) {
            if (!Monitor.TryEnter(pollLock)) {
                return;
            }
            try {
                string now = Stamp();
                if (now != stamp) {
                    stamp = now;
                    bool report;
                    lock (lastReported) {
                        // false when another watcher of this file has already reported it
                        report = lastReported[fileName] != now;
                        lastReported[fileName] = now;
                    }
                    if (report) {
                        ConfigChangeSource.FireConfigChangeEvent(new ConfigChangeEvent());
                    }
                }
            }
            catch (Exception) {
                // the next poll tries again
            }
            finally {
                Monitor.Exit(pollLock);
            }
        }

        public void Dispose() {
            lock (timerLock) {
                if (timer != null) {
                    timer.Dispose();
                    timer = null;
                }
            }
        }
    }
}
