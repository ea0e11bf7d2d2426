using System;
using System.Collections.Generic;
using System.Globalization;
using HPConfiguration;

namespace HPMediaSmartServer
{
    public enum SensorStatus
    {
        SensorOK,
        SensorWarn,
        SensorCrit
    }

    /// <summary>
    /// The server's hardware sensors, each reading compared with its bounds from the ini's
    /// [HealthMon] section. A sensor's key holds four comma-separated bounds, "critical low,
    /// warning low, warning high, critical high", for example "V33=3.0,3.14,3.47,3.6" or
    /// "CPUTemp=,,65,75"; an empty or missing bound is not checked. A reading below the critical
    /// low or above the critical high bound is SensorCrit, else one outside the warning bounds is
    /// SensorWarn, else SensorOK. PollingInterval is the key of that name, in seconds (60 if
    /// absent).
    /// </summary>
    public class HW
    {
        private static readonly string[] sensors = { "UpperFan", "BottomFan", "CPUTemp", "VCCP", "V33", "V18", "V12", "V5", "VAUX" };
        private Dictionary<string, double[]> bounds = new Dictionary<string, double[]>();
        private TimeSpan pollingInterval;

        public HW()
        {
            LoadSensorBounds();
        }

        public TimeSpan PollingInterval
        {
            get { return pollingInterval; }
        }

        public void LoadSensorBounds()
        {
            IniFile ini = new IniFile();
            ini.WorkingSection = Sections.HEALTHMON;
            ini.Load();
            pollingInterval = TimeSpan.FromSeconds(ini.GetInt("PollingInterval", 60));
            foreach (string sensor in sensors)
            {
                string[] text = ini.GetString(sensor, string.Empty).Split(',');
                double[] b = { double.NegativeInfinity, double.NegativeInfinity, double.PositiveInfinity, double.PositiveInfinity };
                for (int i = 0; i < 4 && i < text.Length; i++)
                {
                    if (text[i].Trim().Length > 0)
                    {
                        b[i] = double.Parse(text[i], CultureInfo.InvariantCulture);
                    }
                }
                bounds[sensor] = b;
            }
            ini.Dispose();
        }

        public int GetUpperFanRPM(ref SensorStatus status)
        {
            return (int)Read("UpperFan", ref status);
        }

        public int GetBottomFanRPM(ref SensorStatus status)
        {
            return (int)Read("BottomFan", ref status);
        }

        public double GetCPUTemp(ref SensorStatus status)
        {
            return Read("CPUTemp", ref status);
        }

        public double GetVoltsVCCP(ref SensorStatus status)
        {
            return Read("VCCP", ref status);
        }

        public double GetVolts33V(ref SensorStatus status)
        {
            return Read("V33", ref status);
        }

        public double GetVolts18V(ref SensorStatus status)
        {
            return Read("V18", ref status);
        }

        public double GetVolts12V(ref SensorStatus status)
        {
            return Read("V12", ref status);
        }

        public double GetVolts5V(ref SensorStatus status)
        {
            return Read("V5", ref status);
        }

        public double GetVoltsAUX(ref SensorStatus status)
        {
            return Read("VAUX", ref status);
        }

        private double Read(string sensor, ref SensorStatus status)
        {
            double value = SensorChip.Sensors.Read(sensor);
            double[] b = bounds[sensor];
            if (value < b[0] || value > b[3])
            {
                status = SensorStatus.SensorCrit;
            }
            else if (value < b[1] || value > b[2])
            {
                status = SensorStatus.SensorWarn;
            }
            else
            {
                status = SensorStatus.SensorOK;
            }
            return value;
        }
    }
}
