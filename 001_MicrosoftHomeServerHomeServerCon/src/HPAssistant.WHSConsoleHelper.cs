using System;
using System.Windows.Forms;
using Microsoft.HomeServer.Controls;
using Microsoft.HomeServer.Extensibility;

namespace HPAssistant
{
    /// <summary>
    /// What the tab knows of the console around it: the console's tab container, found once the
    /// tab has a parent, and the settings pages shown in the console's windows.
    /// </summary>
    public class WHSConsoleHelper
    {
        private static TabContainer tabContainer;

        public static bool WHSTabContainerSet
        {
            get { return tabContainer != null; }
        }

        public static TabContainer WHSTabContainer
        {
            get { return tabContainer; }
            set { tabContainer = value; }
        }

        /// <summary>
        /// The settings page of the given GUID: a console tab in the console's window whose
        /// SettingsGuid it is. Null when the console is unknown or holds no such page.
        /// </summary>
        public static SettingsItem GetSettingsItem(Guid settingsGuid)
        {
            if (tabContainer == null || tabContainer.TopLevelControl == null)
                return null;
            IConsoleTab tab = FindTab(tabContainer.TopLevelControl, settingsGuid);
            return (tab == null) ? null : new SettingsItem(settingsGuid, tab);
        }

        private static IConsoleTab FindTab(Control parent, Guid settingsGuid)
        {
            foreach (Control c in parent.Controls)
            {
                IConsoleTab tab = c as IConsoleTab;
                if (tab != null && tab.SettingsGuid == settingsGuid)
                    return tab;
                tab = FindTab(c, settingsGuid);
                if (tab != null)
                    return tab;
            }
            return null;
        }
    }
}
