using System;
using HPConfiguration;
using Microsoft.HomeServer.SDK.Interop.v1;

namespace HPMediaSmartServer
{
    /// <summary>
    /// The light of one internal disk bay. Its values live under KeyNames.REG_HPMSS_DRIVES\port:
    /// KeyNames.REG_DRIVE_NAME (the disk in the bay), KeyNames.REG_DRIVE_STATE (a WHSDiskStatus
    /// name, which sets the colour) and Blink (1 while the light blinks).
    /// </summary>
    public class DiskTray
    {
        private string key;

        /// <summary>
        /// service is true in the service that drives the lights.
        /// </summary>
        public DiskTray(bool service, int port)
        {
            key = KeyNames.REG_HPMSS_DRIVES + @"\" + port;
        }

        public string Name
        {
            get { return RegistryHelper.GetStringValue(key, KeyNames.REG_DRIVE_NAME, string.Empty); }
            set { RegistryHelper.SetStringValue(key, KeyNames.REG_DRIVE_NAME, value); }
        }

        public WHSDiskStatus State
        {
            get
            {
                string state = RegistryHelper.GetStringValue(key, KeyNames.REG_DRIVE_STATE, WHSDiskStatus.Inactive.ToString());
                return (WHSDiskStatus)Enum.Parse(typeof(WHSDiskStatus), state);
            }
            set { RegistryHelper.SetStringValue(key, KeyNames.REG_DRIVE_STATE, value.ToString()); }
        }

        public void StartBlink()
        {
            RegistryHelper.SetIntValue(key, "Blink", 1);
        }

        public void StopBlink()
        {
            RegistryHelper.SetIntValue(key, "Blink", 0);
        }
    }
}
