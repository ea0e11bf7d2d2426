// Example host: a stand-in for the home-server console, doing its part for the console tab and
// no more. It loads the tab the way the console does, new HomeServerTabExtender(width, height,
// services), shows the tab's TabControl in a window inside the console's tab container, asks the
// tab for help on F1, and prints each OpenSettings, OpenHelp and OpenUrl the tab asks for.
using System;
using System.Windows.Forms;
using Microsoft.HomeServer.Controls;
using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.HomeServerConsoleTab.HP;

namespace ConsoleHost
{
    /// <summary>
    /// The console's services: each request is printed on standard output.
    /// </summary>
    public class PrintingConsoleServices : IConsoleServices
    {
        public void OpenHelp(string helpFile, string helpTopic)
        {
            Console.WriteLine("OpenHelp " + helpFile + " " + helpTopic);
        }

        public void OpenSettings(Guid settingsGuid)
        {
            Console.WriteLine("OpenSettings " + settingsGuid.ToString("B"));
        }

        public void OpenUrl(string url)
        {
            Console.WriteLine("OpenUrl " + url);
        }
    }

    public class Program
    {
        /// <summary>
        /// The console's window with the tab in it; the tab is created once its container is in
        /// the window, so that it finds the container when it gets its parent.
        /// </summary>
        public static Form CreateConsole(IConsoleServices services, out IConsoleTab tab)
        {
            Form form = new Form();
            form.ClientSize = new System.Drawing.Size(800, 600);
            TabContainer container = new TabContainer();
            container.Dock = DockStyle.Fill;
            form.Controls.Add(container);

            IConsoleTab consoleTab = new HomeServerTabExtender(800, 600, services);
            consoleTab.TabControl.Dock = DockStyle.Fill;
            container.Controls.Add(consoleTab.TabControl);
            form.Text = consoleTab.TabText;
            form.KeyPreview = true;
            form.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F1)
                    consoleTab.GetHelp();
            };
            tab = consoleTab;
            return form;
        }

        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            IConsoleTab tab;
            Application.Run(CreateConsole(new PrintingConsoleServices(), out tab));
        }
    }
}
