// Stand-in for the server's sensor chip (fan speeds, CPU temperature, supply voltages). The chip is
// a device; here its readings are what a person or a test writes into the text file named by the
// environment variable SENSOR_STUB_FILE (default: sensors.txt in the temp folder), one Name=value
// line per sensor, for example "UpperFan=1200" or "V33=3.31". The sensor names are UpperFan,
// BottomFan, CPUTemp, VCCP, V33, V18, V12, V5 and VAUX. The file is read at every reading.
using System;
using System.Globalization;
using System.IO;

namespace SensorChip
{
    public static class Sensors
    {
        public const string ENV_SENSOR_FILE = "SENSOR_STUB_FILE";

        public static string ReadingsFile
        {
            get
            {
                string file = Environment.GetEnvironmentVariable(ENV_SENSOR_FILE);
                return string.IsNullOrEmpty(file) ? Path.Combine(Path.GetTempPath(), "sensors.txt") : file;
            }
        }

        /// <summary>
        /// The sensor's current reading; throws when the chip gives no reading for it.
        /// </summary>
        public static double Read(string sensor)
        {
            foreach (string line in File.ReadAllLines(ReadingsFile))
            {
                int eq = line.IndexOf('=');
                if (eq > 0 && line.Substring(0, eq).Trim() == sensor)
                {
                    return double.Parse(line.Substring(eq + 1).Trim(), CultureInfo.InvariantCulture);
                }
            }
            throw new IOException("No reading for sensor " + sensor + " in " + ReadingsFile);
        }
    }
}
