using System;
using System.Threading;
using HPConfiguration;

namespace HPMediaSmartServer
{
    public delegate void BrightnessChangedCallback(int brightness);

    /// <summary>
    /// Brightness of the front panel's lights, 0 (dark) to Maximum: the value
    /// KeyNames.REG_LED_BRIGHTNESS under KeyNames.REG_HPMSS_LEDS, which the panel shows. Once
    /// Changed is set, the value is polled and Changed runs, on a timer thread, whenever another
    /// writer has changed it.
    /// </summary>
    public class LEDBrightness
    {
        private const int POLL_MS = 500;
        private BrightnessChangedCallback changed;
        private Timer pollTimer;
        private int lastSeen;

        public LEDBrightness()
            : this(false)
        {
        }

        /// <summary>
        /// service is true in the service that drives the lights, false in the console.
        /// </summary>
        public LEDBrightness(bool service)
        {
        }

        public int Maximum
        {
            get { return 9; }
        }

        public int Brightness
        {
            get { return RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_LEDS, KeyNames.REG_LED_BRIGHTNESS, Maximum); }
            set
            {
                lock (this)
                {
                    lastSeen = Math.Max(0, Math.Min(Maximum, value));
                    RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_LEDS, KeyNames.REG_LED_BRIGHTNESS, lastSeen);
                }
            }
        }

        /// <summary>
        /// Makes sure the lights can be seen: a brightness of 0 becomes 1.
        /// </summary>
        public void SetVisible()
        {
            if (Brightness == 0)
            {
                Brightness = 1;
            }
        }

        public BrightnessChangedCallback Changed
        {
            get { return changed; }
            set
            {
                lock (this)
                {
                    changed = value;
                    lastSeen = Brightness;
                    if (pollTimer == null)
                    {
                        pollTimer = new Timer(new TimerCallback(Poll), null, POLL_MS, POLL_MS);
                    }
                }
            }
        }

        private void Poll(object state)
        {
            int brightness;
            lock (this)
            {
                brightness = Brightness;
                if (brightness == lastSeen)
                {
                    return;
                }
                lastSeen = brightness;
            }
            if (changed != null)
            {
                changed(brightness);
            }
        }
    }
}
