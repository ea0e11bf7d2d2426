/*
 * Runs one service class from the GallaTo assembly for a test, inside a fresh temporary folder, by
 * reaching its non-public members. The constructor writes the ini with $DIR filled in, points four
 * environment variables at files in that folder, puts the stubs bin folder first on PATH, moves
 * the working directory there and notes how long the shared log already is. Start creates the
 * named service and calls OnStart. Stop calls OnStop and then halts the service's timers, watchers
 * and monitors. Dispose stops the service, restores the directory and variables, and deletes the
 * folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using HPConfiguration;

namespace GallaTo.Tests
{
    /// <summary>
    /// A service of GallaTo.exe started through its OnStart in a scratch working folder holding its
    /// ini ("$DIR" stands for the folder), host stand-in state, sensor readings and program log.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public readonly string Dir;
        /// <summary>
        /// Captured when the object is built, before the constructor body moves the working
        /// directory into Dir.
        /// </summary>
        private readonly string oldDir = Environment.CurrentDirectory;
        private static readonly string[] Variables = { "HP_CONF_FILE", "WHS_STUB_DIR", "SENSOR_STUB_FILE", "HP_STUB_LOG", "PATH" };
        private static readonly string[] Files = { "test.ini", "whs", "sensors.txt", "programs.log" };
        /// <summary>
        /// Field initializers run before the constructor body, so these are the values in force
        /// before this run changes them. Dispose writes them back, and a null entry removes the
        /// variable again.
        /// </summary>
        private readonly string[] oldValues = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
        private readonly long logStart;
        private object service;
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "HpAppLog.log");

        public ServiceRun(string ini, Action<string> prepare = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "gallato-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "test.ini"), ini.Replace("$DIR", Dir));
            // Files[i] pairs with Variables[i]: HP_CONF_FILE names test.ini, WHS_STUB_DIR the whs
            // folder, SENSOR_STUB_FILE sensors.txt and HP_STUB_LOG programs.log. PATH, the fifth
            // variable, is set on its own below.
            for (int i = 0; i < Files.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], At(Files[i]));
            // Prepends a colon-separated entry, so the stubs bin folder is searched before the
            // rest of PATH.
            Environment.SetEnvironmentVariable("PATH", Stub("bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.CurrentDirectory = Dir;
            // Log reads from this offset, so it returns only text written since this run began.
            logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            if (prepare != null)
                prepare(Dir);
        }

        public void Start(string name)
        {
            Stop();
            // The type is looked up in the assembly that holds HPTZOLib.TzoLib, and the true
            // argument lets a non-public constructor be used.
            service = Activator.CreateInstance(typeof(HPTZOLib.TzoLib).Assembly.GetType("GallaTo." + name), true);
            Call("OnStart", new object[] { new string[0] });
        }

        public static string Stub(string path)
        {
            // Four folders up from the test assembly's folder, then stubs, resolved to an absolute
            // path.
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServiceRun).Assembly.Location), "../../../../stubs", path));
        }

        public string At(string name)
        {
            return Path.Combine(Dir, name);
        }

        public string Notice(string id)
        {
            // A notice that is reposted is gone for a moment (removed, then added again).
            try
            {
                return File.ReadAllText(At("whs/notifications/" + id));
            }
            catch (IOException)
            {
                return null;
            }
        }

        public string Log()
        {
            if (!File.Exists(LogFile))
                return "";
            // FileShare.ReadWrite lets this read while the service still holds the log open for
            // writing.
            using (FileStream fs = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                fs.Seek(logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        public static bool Until(Func<bool> condition, int seconds = 10)
        {
            // Checks every 100 ms until the deadline and then once more, so a condition that turns
            // true at the last moment is not missed.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
            {
                if (condition())
                    return true;
            }
            return condition();
        }

        private void Call(string method, object[] args)
        {
            service.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
        }

        private void Stop()
        {
            if (service != null)
            {
                Call("OnStop", new object[0]);
                Quiet(service);
            }
        }

        // The host process would end with its service; here its monitors, timers and watchers stop.
        private static void Quiet(object o)
        {
            // Fields holding a type from the GallaTo namespace are searched in turn, so helpers
            // held by the service are quieted too.
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object v = f.GetValue(o);
                if (v is RegistryMonitor)
                    ((RegistryMonitor)v).Stop();
                else if (v is System.Timers.Timer)
                    ((System.Timers.Timer)v).Stop();
                else if (v is FileSystemWatcher)
                    ((FileSystemWatcher)v).EnableRaisingEvents = false;
                else if (v != null && v.GetType().Namespace == "GallaTo")
                    Quiet(v);
            }
        }

        public void Dispose()
        {
            Stop();
            Environment.CurrentDirectory = oldDir;
            for (int i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], oldValues[i]);
            try
            {
                // An IOException here, such as a file still held open, leaves the folder behind
                // rather than failing the test.
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
