using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using HPConfiguration;
using Microsoft.HomeServer.Extensibility;
using Microsoft.Win32;
using UpdateService;
using Xunit;

namespace ConsoleTab.Tests
{
    /// <summary>
    /// Runs the example console host in this process, in a scratch folder of its own:
    /// a fresh ini (HP_CONF_FILE, HP_DATA_DIR=data) and registry per test, the update-service
    /// stand-in on a free loopback port, and what the host prints captured in Printed.
    /// </summary>
    static class Host
    {
        public const string AddInsDir = @"D:\shares\Software\Add-Ins";
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "tab-" + Guid.NewGuid().ToString("N"));
        public static readonly string Data = Path.Combine(Dir, "msu-data");
        public static readonly int Port = FreePort();
        static readonly StringWriter Printed = new StringWriter();
        public static IConsoleTab Tab;

        static Host()
        {
            Directory.CreateDirectory(Dir);
            Directory.SetCurrentDirectory(Dir);
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(Dir, true); } catch (Exception) { } };
            Directory.CreateDirectory(AddInsDir);
            Directory.CreateDirectory(Path.Combine(Dir, "msu-packages"));
            Environment.SetEnvironmentVariable("WHS_STUB_DIR", Path.Combine(Dir, "whs"));
            new UpdateServiceHost(Port, Path.Combine(Dir, "msu-packages"), Data).Start();
            TextWriter stdout = Console.Out;
            Console.SetOut(new Tee(stdout, Printed));
        }

        /// <summary>Fresh state; each "section:key=value" is then written into the ini.</summary>
        public static void Reset(params string[] ini)
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                Close(f);
            Wipe(@"Software\MellaDor");
            Wipe(@"SOFTWARE\Microsoft");
            RegistryHelper.SetIntValue(KeyNames.REG_HTTP_PORT, Port);
            RegistryHelper.SetIntValue(KeyNames.REG_OOBE, 2);
            RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_ASSISTANT, KeyNames.REG_ASSIST, false);
            string file = Path.Combine(Dir, "hp-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(file, File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(IniFile).Assembly.Location),
                "MediaSmartServer.ini")).Replace(@"HP_DATA_DIR=D:\IXVEVO", "HP_DATA_DIR=data"));
            Environment.SetEnvironmentVariable("HP_CONF_FILE", file);
            foreach (string s in ini)
                SetIni(s);
            lock (Printed)
                Printed.GetStringBuilder().Clear();
        }

        /// <summary>
        /// Disposes the window. The light tile's device poller outlives the tile: it is let go of
        /// before the window goes.
        /// </summary>
        public static void Close(Form f)
        {
            foreach (Control led in f.Controls.Find("HPTabItemLED", true))
            {
                object brightness = led.GetType().GetField("brightness", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(led);
                if (brightness != null)
                    ((HPMediaSmartServer.LEDBrightness)brightness).Changed = null;
            }
            f.Dispose();
        }

        /// <summary>What the host printed of the tab's requests since Reset, one per line.</summary>
        public static string Asked()
        {
            lock (Printed)
                return string.Join("\n", Printed.ToString().Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("Open")));
        }

        /// <summary>Writes to the runner's output and to Printed.</summary>
        class Tee : TextWriter
        {
            TextWriter a, b;
            public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
            public override System.Text.Encoding Encoding { get { return a.Encoding; } }
            public override void Write(char c) { lock (b) { a.Write(c); b.Write(c); } }
        }

        /// <summary>Deletes a key; the pollers of earlier windows may be reading it meanwhile.</summary>
        static void Wipe(string key)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
                    return;
                }
                catch (Exception)
                {
                    if (i == 20)
                        throw;
                    Pump(100);
                }
            }
        }

        public static void SetIni(string entry)
        {
            string[] p = entry.Split(':', '=');
            IniFile f = new IniFile();
            f.WorkingSection = p[0];
            f.Load();
            f.SetString(p[1], p[2]);
            f.Save();
        }

        /// <summary>The host's window with the tab, shown; null services is a host without console.</summary>
        public static Form Open(bool console = true)
        {
            Form f = ConsoleHost.Program.CreateConsole(console ? new ConsoleHost.PrintingConsoleServices() : null, out Tab);
            f.Show();
            Pump(500);
            return f;
        }

        public static Control[] Tiles(Form f)
        {
            return Find<FlowLayoutPanel>(f, "flowLayoutPanel").Controls.Cast<Control>().ToArray();
        }

        public static string Names(Form f)
        {
            return string.Join(" ", Tiles(f).Select(t => t.GetType().Name.Replace("HPTabItem", "")));
        }

        public static T Tile<T>(Form f) where T : Control
        {
            return Tiles(f).OfType<T>().First();
        }

        public static T Find<T>(Control root, string name) where T : Control
        {
            return (T)root.Controls.Find(name, true)[0];
        }

        public static void Pump(int ms)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        public static bool WaitFor(Func<bool> done)
        {
            Stopwatch w = Stopwatch.StartNew();
            while (!done() && w.ElapsedMilliseconds < 8000)
                Pump(50);
            return done();
        }

        /// <summary>What a user's click raises: LinkClicked for a link, Click for the rest.</summary>
        public static void Click(Control c)
        {
            LinkLabel l = c as LinkLabel;
            if (l != null)
                Invoke(l, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(l.Links[0]));
            else
                Invoke(c, "OnClick", EventArgs.Empty);
            Pump(100);
        }

        /// <summary>A user moving the bar: the value, then Scroll.</summary>
        public static void Slide(TrackBar bar, int value)
        {
            bar.Value = value;
            Invoke(bar, "OnScroll", EventArgs.Empty);
        }

        static void Invoke(object o, string method, object arg)
        {
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { arg.GetType() }, null)
                .Invoke(o, new object[] { arg });
        }

        /// <summary>Holds (or lets go of) Ctrl, Shift and Alt in Mono's keyboard state.</summary>
        public static void HoldModifiers(bool down)
        {
            Assembly swf = typeof(Control).Assembly;
            object kb = swf.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            byte[] keys = (byte[])kb.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(kb);
            keys[0x10] = keys[0x11] = keys[0x12] = (byte)(down ? 0x80 : 0);
        }

        /// <summary>
        /// Plays the user while show() runs its modal forms, as the update wizard's tests do.
        /// </summary>
        public static void Drive(Action show, params Func<bool>[] steps)
        {
            MediaSmartUpdate.Tests.Ui.Drive(show, steps);
        }

        /// <summary>A step that acts on the first open modal form of type T (by type name).</summary>
        public static Func<bool> On(string type, Action<Form> act)
        {
            return () =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && x.GetType().Name == type);
                if (f == null)
                    return false;
                f.BeginInvoke(new MethodInvoker(() => act(f)));
                return true;
            };
        }

        /// <summary>The file system watches this process holds (the runtime's watchers use inotify).</summary>
        public static int Watches()
        {
            int n = 0;
            foreach (string fd in Directory.GetFiles("/proc/self/fdinfo"))
            {
                try { n += File.ReadAllLines(fd).Count(l => l.StartsWith("inotify wd:")); }
                catch (Exception) { }
            }
            return n;
        }

        public static int Requests(string part)
        {
            string log = Path.Combine(Data, "requests.log");
            return File.Exists(log) ? File.ReadAllLines(log).Count(l => l.Contains(part)) : 0;
        }

        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
