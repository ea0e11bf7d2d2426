using System;
using System.Threading;
using HPConfiguration;

namespace HPMediaSmartServer
{
    public delegate void ThemeChangedCallback(LEDTheme theme);

    /// <summary>
    /// Colour theme of the front panel's lights: the index KeyNames.REG_LED_THEME under
    /// KeyNames.REG_HPMSS_LEDS. Theme 0 lets the lights show the system's own state
    /// (UseSystemLEDs). Between Start and Stop the value is polled and Changed runs, on a timer
    /// thread, when the theme changes.
    /// </summary>
    public class LEDTheme
    {
        private const int POLL_MS = 500;
        private static readonly string[] themes = { "System", "Blue", "Red", "Purple" };
        private Timer pollTimer;
        private int lastSeen;

        public ThemeChangedCallback Changed;

        /// <summary>
        /// service is true in the service that drives the lights, false in the console.
        /// </summary>
        public LEDTheme(bool service)
        {
        }

        public int ThemeCount
        {
            get { return themes.Length; }
        }

        public int RunningTheme
        {
            get
            {
                int theme = RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_LEDS, KeyNames.REG_LED_THEME, 0);
                return (theme >= 0 && theme < themes.Length) ? theme : 0;
            }
            set
            {
                RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_LEDS, KeyNames.REG_LED_THEME,
                    Math.Max(0, Math.Min(themes.Length - 1, value)));
            }
        }

        public string Name
        {
            get { return themes[RunningTheme]; }
        }

        public bool UseSystemLEDs
        {
            get { return RunningTheme == 0; }
        }

        public void Start()
        {
            lock (this)
            {
                lastSeen = RunningTheme;
                if (pollTimer == null)
                {
                    pollTimer = new Timer(new TimerCallback(Poll), null, POLL_MS, POLL_MS);
                }
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (pollTimer != null)
                {
                    pollTimer.Dispose();
                    pollTimer = null;
                }
            }
        }

        private void Poll(object state)
        {
            int theme = RunningTheme;
            if (theme == lastSeen)
            {
                return;
            }
            lastSeen = theme;
            ThemeChangedCallback callback = Changed;
            if (callback != null)
            {
                callback(this);
            }
        }
    }
}
