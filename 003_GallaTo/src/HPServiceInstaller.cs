/*
 * Registers the health, disk and network monitor services to run as LocalSystem with automatic
 * start. Install tools find this class through RunInstaller(true). Service names must match each
 * service's ServiceName, and the dependencies start DiskMon before the other two.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace GallaTo
{
    [RunInstaller(true)]
    public class HPServiceInstaller : Installer
    {
        private IContainer components;

        private ServiceProcessInstaller HPServiceProcessInstaller;
        private ServiceInstaller HPHealthMonInstaller;
        private ServiceInstaller HPDiskMonInstaller;
        private ServiceInstaller HPNetMonInstaller;

        public HPServiceInstaller()
        {
            this.InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.HPServiceProcessInstaller = new ServiceProcessInstaller();

            this.HPHealthMonInstaller = new System.ServiceProcess.ServiceInstaller();
            this.HPDiskMonInstaller = new System.ServiceProcess.ServiceInstaller();
            this.HPNetMonInstaller = new System.ServiceProcess.ServiceInstaller();

            // 
            // HPServiceProcessInstaller
            //             
            this.HPServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.HPServiceProcessInstaller.Password = null;
            this.HPServiceProcessInstaller.Username = null;

            // 
            // HPHealthMonInstaller
            // 
            this.HPHealthMonInstaller.Description = "Monitors the health of the HP MediaSmart Server hardware";
            this.HPHealthMonInstaller.DisplayName = "HP MediaSmart Server Health Monitor";
            this.HPHealthMonInstaller.ServiceName = "HPHealthMon";
            this.HPHealthMonInstaller.ServicesDependedOn = new string[] { "winmgmt", "HPDiskMon" };
            this.HPHealthMonInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // HPDiskMonInstaller
            // 
            this.HPDiskMonInstaller.Description = "Monitor the health and status of the HP MediaSmart Server disk drives";
            this.HPDiskMonInstaller.DisplayName = "HP MediaSmart Server Disk  Monitor";
            this.HPDiskMonInstaller.ServiceName = "HPDiskMon";
            this.HPDiskMonInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // HPNetMonInstaller
            // 
            this.HPNetMonInstaller.Description = "Keeps track of the IP address of the HP MediaSmart Server for use with Dynamic DNS.";
            this.HPNetMonInstaller.DisplayName = "HP MediaSmart Server Network  Monitor";
            this.HPNetMonInstaller.ServiceName = "HPNetMon";
            this.HPNetMonInstaller.ServicesDependedOn = new string[] { "HPDiskMon" };
            this.HPNetMonInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.HPServiceProcessInstaller,
            this.HPHealthMonInstaller,
            this.HPDiskMonInstaller,
            this.HPNetMonInstaller
            });
        }

    }

}
