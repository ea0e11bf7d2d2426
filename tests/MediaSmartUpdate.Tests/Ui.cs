/*
 * Drive runs a blocking show action, such as a call that opens modal dialogs, while a timer on the
 * same thread ticks every 100 ms and tries the current step. A step that finds nothing to act on
 * returns false and is tried again on the next tick. The other Ui helpers find visible forms and
 * controls and queue actions onto them. Service is set up once by its static constructor: it
 * compiles and signs an update program, trusts its root, and starts UpdateServiceHost on a free
 * port that the registry records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using HPConfiguration;
using UpdateService;
using Xunit;

namespace MediaSmartUpdate.Tests
{
    /// <summary>
    /// Plays the user: while show() runs its modal forms, each step acts on them in turn (a step
    /// returns true once it has acted). Actions are posted, so nested dialogs keep ticking.
    /// </summary>
    static class Ui
    {
        public static void Drive(Action show, params Func<bool>[] steps)
        {
            int next = 0;
            bool busy = false;
            Stopwatch watch = Stopwatch.StartNew();
            // A Forms timer ticks through the thread's message loop, so it keeps running inside
            // the modal loops that show() enters.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // A step may run a nested message loop in which the timer ticks again; the flag
                // keeps a step from being entered twice.
                if (busy)
                    return;
                busy = true;
                try
                {
                    // After 60 s every visible form is cancelled or closed, so show() returns and
                    // the count assert below fails instead of hanging.
                    if (watch.Elapsed.TotalSeconds > 60)
                        foreach (Form f in Forms())
                            Post(f, f is FormUpdateWizard ? (Action)Wizard(f).btnCancel.PerformClick : f.Close);
                    else if (next < steps.Length && steps[next]())
                        next++;
                }
                finally { busy = false; }
            };
            timer.Start();
            try { show(); }
            finally { timer.Dispose(); }
            // Every step must have acted before show() returned.
            Assert.Equal(steps.Length, next);
        }

        public static List<Form> Forms()
        {
            return Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList();
        }

        public static T Find<T>(Form f, string name) where T : Control
        {
            // Searches child controls at every depth; a name that is not found throws on the [0]
            // index.
            return (T)f.Controls.Find(name, true)[0];
        }

        public static Gui.Wizard.Wizard Wizard(Form f)
        {
            return Find<Gui.Wizard.Wizard>(f, "msuWizard");
        }

        public static FormUpdateWizard OpenWizard(int page)
        {
            FormUpdateWizard w = Forms().OfType<FormUpdateWizard>().FirstOrDefault();
            // Null unless the wizard is on the requested page, so the calling step keeps waiting.
            return w != null && Wizard(w).PageIndex == page ? w : null;
        }

        public static void Post(Control c, Action a)
        {
            // BeginInvoke queues the action, so the tick returns before any dialog the action
            // opens starts its own loop.
            c.BeginInvoke(new MethodInvoker(a));
        }
    }

    /// <summary>The update-service stand-in on a free loopback port, which URLs() is pointed at.</summary>
    static class Service
    {
        public static readonly string Dir = Path.Combine(Environment.CurrentDirectory, "msu-" + Guid.NewGuid().ToString("N"));
        public static readonly string Packages = Path.Combine(Dir, "packages");
        public static readonly string Data = Path.Combine(Dir, "data");
        public static readonly UpdateServiceHost Host;

        static Service()
        {
            Directory.CreateDirectory(Packages);
            // The update is a small program signed by the publisher under a test root, which the
            // run's own trust store (XDG_CONFIG_HOME, read by Mono from its first check) trusts.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            // When run, the program writes ran.txt into its working folder.
            File.WriteAllText(Path.Combine(Dir, "update.cs"), "class Update { static void Main() { System.IO.File.WriteAllText(\"ran.txt\", \"\"); } }");
            Run(Dir, "mcs", "-out:update-2.0.exe update.cs");
            // Creates a self-signed root and then a publisher certificate issued by it. The
            // package is signed as that publisher, and the root is added to the Trust store.
            Run(Dir, "makecert", "-n \"CN=Test Root\" -r -sv root.pvk root.cer");
            Run(Dir, "makecert", "-n \"CN=MellaDor\" -iv root.pvk -ic root.cer -eku 1.3.6.1.5.5.7.3.3 -sv pub.pvk pub.cer");
            Run(Dir, "cert2spc", "pub.cer pub.spc");
            Run(Dir, "signcode", "-spc pub.spc -v pub.pvk -a sha1 update-2.0.exe");
            Run(Dir, "certmgr", "-add -c Trust root.cer");
            File.Move(Path.Combine(Dir, "update-2.0.exe"), Path.Combine(Packages, "update-2.0.exe"));
            int port = FreePort();
            // The port is kept in the registry, where URLs() reads it.
            RegistryHelper.SetIntValue(KeyNames.REG_HTTP_PORT, port);
            Host = new UpdateServiceHost(port, Packages, Data);
            Host.Start();
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The listener is stopped so the host can bind the same port.
            l.Stop();
            return port;
        }

        public static void Run(string dir, string tool, string args)
        {
            Process p = Process.Start(new ProcessStartInfo(tool, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before waiting, so a full pipe cannot stall the tool.
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        public static int Requests(string part)
        {
            string log = Path.Combine(Data, "requests.log");
            // Counts logged request lines that contain the text; with no log yet, the count is 0.
            return File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains(part)) : 0;
        }
    }
}
