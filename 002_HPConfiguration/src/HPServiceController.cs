using System;
using System.ServiceProcess;

using Microsoft.Win32;

namespace HPConfiguration
{
    /// <summary>
    /// A service by name. Status, Start, Stop and waiting go to the service manager through
    /// ServiceController, and what it refuses is thrown to the caller. The start type is the
    /// service's "Start" value under SYSTEM\CurrentControlSet\Services, where the service manager
    /// keeps it.
    /// </summary>
    public class HPServiceController
    {
        private const string servicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private string name;
        private ServiceController sc;

        public HPServiceController(string name) {
            this.name = name;
            sc = new ServiceController(name);
        }

        public ServiceControllerStatus Status {
            get {
                sc.Refresh();
                return sc.Status;
            }
        }

        public ServiceStartMode StartType {
            get {
                int start = RegistryHelper.GetIntValue(servicesKey + name, "Start", -1);
                if (start < 0) {
                    return sc.StartType;
                }
                return (ServiceStartMode)start;
            }
            set {
                RegistryHelper.SetIntValue(servicesKey + name, "Start", (int)value);
            }
        }

        public void Start() {
            sc.Start();
        }

        public void Start(bool wait) {
            sc.Start();
            if (wait) {
                WaitForStatus(ServiceControllerStatus.Running);
            }
        }

        public void WaitForStatus(ServiceControllerStatus status) {
            sc.WaitForStatus(status);
        }

        /// <summary>
        /// Stops the service, waiting up to seconds for it to stop, and starts it again; with
        /// wait, also waits up to seconds for it to run.
        /// </summary>
        public void Restart(bool wait, int seconds) {
            TimeSpan timeout = TimeSpan.FromSeconds(seconds);
            if (Status != ServiceControllerStatus.Stopped) {
                if (sc.CanStop) {
                    sc.Stop();
                }
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            sc.Start();
            if (wait) {
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }
    }
}
