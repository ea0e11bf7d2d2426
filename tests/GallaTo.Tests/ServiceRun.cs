using System;
using System.IO;
using System.Reflection;
using System.Threading;
using HPConfiguration;

namespace GallaTo.Tests
{
    /// <summary>
    /// One service of GallaTo.exe started through its own OnStart, as the service host does, in a
    /// scratch folder that is the working directory and holds the run's ini (HP_CONF_FILE), the host
    /// stand-in's state (WHS_STUB_DIR), the sensor readings (SENSOR_STUB_FILE) and the host-program
    /// log (HP_STUB_LOG). "$DIR" in the ini text stands for the folder.
    /// </summary>
    internal sealed class ServiceRun : IDisposable
    {
        public readonly string Dir;
        private readonly string oldDir = Environment.CurrentDirectory;
        private static readonly string[] Variables = { "HP_CONF_FILE", "WHS_STUB_DIR", "SENSOR_STUB_FILE", "HP_STUB_LOG", "PATH" };
        private readonly string[] oldValues = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
        private readonly long logStart;
        private object service;
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "HpAppLog.log");

        public ServiceRun(string ini, Action<string> prepare = null)
        {
            Dir = Path.Combine(Path.GetTempPath(), "gallato-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, "test.ini"), ini.Replace("$DIR", Dir));
            Environment.SetEnvironmentVariable("HP_CONF_FILE", Path.Combine(Dir, "test.ini"));
            Environment.SetEnvironmentVariable("WHS_STUB_DIR", Path.Combine(Dir, "whs"));
            Environment.SetEnvironmentVariable("SENSOR_STUB_FILE", Path.Combine(Dir, "sensors.txt"));
            Environment.SetEnvironmentVariable("HP_STUB_LOG", Path.Combine(Dir, "programs.log"));
            Environment.SetEnvironmentVariable("PATH", Stub("bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.CurrentDirectory = Dir;
            logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
            if (prepare != null)
                prepare(Dir);
        }

        /// <summary>Starts the service; a service this run started before is stopped first.</summary>
        public void Start(string name)
        {
            Stop();
            service = Activator.CreateInstance(typeof(HPTZOLib.TzoLib).Assembly.GetType("GallaTo." + name), true);
            Call("OnStart", new object[] { new string[0] });
        }

        /// <summary>A stand-in built under stubs/ (the test runs from tests/X/bin/Debug).</summary>
        public static string Stub(string path)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServiceRun).Assembly.Location), "../../../../stubs", path));
        }

        public string At(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>The notice the host stand-in holds under this ID, or null.</summary>
        public string Notice(string id)
        {
            string file = At("whs/notifications/" + id);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        /// <summary>What the services logged since this run began.</summary>
        public string Log()
        {
            using (FileStream fs = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                fs.Seek(logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        public static bool Until(Func<bool> condition, int seconds = 10)
        {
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

        /// <summary>
        /// The host process ends once its service stops; here the stopped service's registry
        /// monitors, timers and folder watchers are stopped instead, so the next run is alone.
        /// </summary>
        private static void Quiet(object o)
        {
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
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
