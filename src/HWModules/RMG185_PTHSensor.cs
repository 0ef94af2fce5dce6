using System.Text;
using SensorModules;

namespace HWModules
{
    /// <summary>
    /// The housing's pressure, temperature and humidity as the surface and engineering code read
    /// them: through the hull PTH sensor (PTHSensor.Instance), whose rails are on from boot.
    /// </summary>
    public class RMG185_PTHSensor
    {
        private PTHSensor _sensor;
        private readonly StringBuilder _logSB = new StringBuilder(96);

        /// <summary>
        /// Finds the sensor and logs whether it answers, so a missing sensor shows once in the log
        /// rather than as NaN in every reading.
        /// </summary>
        public void init()
        {
            _sensor = PTHSensor.Instance;
            if (double.IsNaN(_sensor.ReadPressure())) EngrLogger.Comment("PTH: sensor does not answer");
        }

        /// <summary>
        /// Reads pressure (mbar), temperature (C) and humidity (%RH), and logs them when log is set.
        /// </summary>
        public void getPTH(bool log)
        {
            if (_sensor == null) init();
            double pressure = _sensor.ReadPressure();
            double temperature = _sensor.ReadTemperature();
            double humidity = _sensor.ReadHumidity();
            if (!log) return;
            _logSB.Clear();
            _logSB.Append("PTH: pressure ").Append(pressure.ToString("F1")).Append(" mbar, temperature ");
            _logSB.Append(temperature.ToString("F1")).Append(" C, humidity ").Append(humidity.ToString("F1")).Append(" %RH");
            EngrLogger.Comment(_logSB.ToString());
        }
    }
}
