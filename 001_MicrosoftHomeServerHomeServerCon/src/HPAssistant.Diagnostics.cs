using System;
using System.IO;
using HPConfiguration;
using HPMediaSmartServer;

namespace HPAssistant.Diagnostics
{
    /// <summary>
    /// The add-in packages in the add-ins folder: how many are ready to install and how many are
    /// installed. OnChanged is raised when a package in the folder comes, goes or changes.
    /// </summary>
    public class AddIns
    {
        public delegate void AddInsChangedHandler();
        public event AddInsChangedHandler OnChanged;

        private FileSystemWatcher watcher;

        public AddIns()
        {
            try
            {
                watcher = new FileSystemWatcher(MsiPackage.AddInsDir, "*.msi");
                watcher.Created += new FileSystemEventHandler(watcher_Changed);
                watcher.Deleted += new FileSystemEventHandler(watcher_Changed);
                watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                watcher.Renamed += new RenamedEventHandler(watcher_Changed);
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                new HpAppLog("Setup Assistant").Warn(ex.Message, ex);
            }
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (OnChanged != null)
                OnChanged();
        }

        public int New
        {
            get { return Count(false); }
        }

        public int Installed
        {
            get { return Count(true); }
        }

        private int Count(bool installed)
        {
            int n = 0;
            try
            {
                foreach (MsiPackage p in MsiPackage.GetAddIns())
                {
                    if (p.IsInstalled == installed)
                        ++n;
                }
            }
            catch (Exception ex)
            {
                new HpAppLog("Setup Assistant").Warn(ex.Message, ex);
            }
            return n;
        }
    }

    /// <summary>
    /// The media server of the PVConnect package; the assistant offers it instead of plain media
    /// streaming when its product is installed.
    /// </summary>
    public class PVConnect
    {
        public static bool IsInstalled
        {
            get { return RegistryHelper.KeyExists(KeyNames.REG_UNINSTALL + "\\PVConnect"); }
        }
    }
}
