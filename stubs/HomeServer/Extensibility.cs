// Stand-in for the home-server console's extensibility assembly (Microsoft.HomeServer.Extensibility):
// the contracts between the console and a tab it loads. Only the members the add-in uses.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.HomeServer.Extensibility
{
    /// <summary>
    /// A tab the console shows; the console asks it for its text, image and control.
    /// </summary>
    public interface IConsoleTab
    {
        string TabText { get; }
        Bitmap TabImage { get; }
        Control TabControl { get; }
        Guid SettingsGuid { get; }
        bool GetHelp();
    }

    /// <summary>
    /// What the console does for a tab: show help, a settings page or an address.
    /// </summary>
    public interface IConsoleServices
    {
        void OpenHelp(string helpFile, string helpTopic);
        void OpenSettings(Guid settingsGuid);
        void OpenUrl(string url);
    }

    /// <summary>
    /// One page of the console's settings dialog: its GUID and the tab object that fills it.
    /// </summary>
    public class SettingsItem
    {
        private Guid settingsGuid;
        private object settingsTab;

        public SettingsItem(Guid settingsGuid, object settingsTab)
        {
            this.settingsGuid = settingsGuid;
            this.settingsTab = settingsTab;
        }

        public Guid SettingsGuid
        {
            get { return settingsGuid; }
        }

        public object SettingsTab
        {
            get { return settingsTab; }
        }
    }
}
