using System;
using HPConfiguration;

namespace HPMediaSmartServer
{
    /// <summary>
    /// Colours of a health light. HS_OK and HS_CRITICAL are the hardware monitor's names for
    /// green and red.
    /// </summary>
    public enum HealthStatus
    {
        Off = 0,
        Green = 1,
        Yellow = 2,
        Red = 3,
        HS_OK = Green,
        HS_CRITICAL = Red
    }

    /// <summary>
    /// One of the front panel's health lights. The colour is the string value named after the
    /// light under KeyNames.REG_HPMSS_HEALTH; that value is what the panel shows.
    /// </summary>
    public class HealthLED
    {
        private static readonly string[] colours = { "Off", "Green", "Yellow", "Red" };
        private string name;

        /// <summary>
        /// A light that shows one part's health: KeyNames.REG_HEALTH_HW, REG_HEALTH_DISK or
        /// REG_HEALTH_WHS.
        /// </summary>
        public HealthLED(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// The server's main health light (KeyNames.REG_HEALTH), driven by the service.
        /// </summary>
        public HealthLED(bool service)
            : this(KeyNames.REG_HEALTH)
        {
        }

        public HealthStatus State
        {
            get
            {
                string colour = RegistryHelper.GetStringValue(KeyNames.REG_HPMSS_HEALTH, name, colours[0]);
                return (HealthStatus)Math.Max(0, Array.IndexOf(colours, colour));
            }
            set
            {
                RegistryHelper.SetStringValue(KeyNames.REG_HPMSS_HEALTH, name, colours[(int)value]);
            }
        }
    }
}
