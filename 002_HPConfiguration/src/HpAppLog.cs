using System;
using System.IO;
using System.Text;
using System.Threading;

namespace HPConfiguration
{
    /// <summary>
    /// Application log. Every entry is appended as text to one file, HpAppLog.log in the temp
    /// folder (Path.GetTempPath: TMPDIR or /tmp under Mono), shared by every program and log name.
    /// Logging never throws: an entry that cannot be written is dropped.
    /// </summary>
    public class HpAppLog
    {
        private const string logFileName = "HpAppLog.log";
        private static readonly object fileLock = new object();
        private string name;

        public HpAppLog()
            : this(AppDomain.CurrentDomain.FriendlyName) {
        }

        public HpAppLog(string name) {
            this.name = name;
        }

        /// <summary>
        /// Full path of the file the entries go to.
        /// </summary>
        private static string LogFile {
            get { return Path.Combine(Path.GetTempPath(), logFileName); }
        }

        public void Debug(string message) { Write("DEBUG", message, null); }
        public void Debug(string message, Exception ex) { Write("DEBUG", message, ex); }
        public void Info(string message) { Write("INFO", message, null); }
        public void Info(string message, Exception ex) { Write("INFO", message, ex); }
        public void Warn(string message) { Write("WARN", message, null); }
        public void Warn(string message, Exception ex) { Write("WARN", message, ex); }
        public void Error(string message) { Write("ERROR", message, null); }
        public void Error(string message, Exception ex) { Write("ERROR", message, ex); }

        private void Write(string level, string message, Exception ex) {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level, name, message);
            sb.AppendLine();
            // the exception and each inner exception, one labelled line per detail
            for (Exception e = ex; e != null; e = e.InnerException) {
                sb.AppendLine("    " + Properties.Resources.msgException + ": " + e.GetType().FullName);
                sb.AppendLine("    " + Properties.Resources.msgMessage + ": " + e.Message);
                sb.AppendLine("    " + Properties.Resources.msgSource + ": " + e.Source);
                sb.AppendLine("    " + Properties.Resources.msgStackTrace + ": " + e.StackTrace);
            }
            // other processes append to the same file, so a busy file is retried a few times
            for (int i = 0; i < 5; i++) {
                try {
                    lock (fileLock) {
                        using (FileStream fs = new FileStream(LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) {
                            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                            fs.Write(bytes, 0, bytes.Length);
                        }
                    }
                    return;
                }
                catch (IOException) {
                    Thread.Sleep(50);
                }
                catch (Exception) {
                    return;
                }
            }
        }
    }
}
