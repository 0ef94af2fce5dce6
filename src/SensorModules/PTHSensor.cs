namespace SensorModules
{
    /// <summary>
    /// The pressure, temperature and humidity sensor inside the hull. Instance is the fitted
    /// sensor, a Bosch BME280.
    /// </summary>
    public abstract class PTHSensor
    {
        private static PTHSensor _instance;
        private static readonly object _lock = new object();

        public static PTHSensor Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new BoschPTH();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Pressure in mbar.
        /// </summary>
        public abstract double ReadPressure();
        /// <summary>
        /// Temperature in degrees C.
        /// </summary>
        public abstract double ReadTemperature();
        /// <summary>
        /// Relative humidity in %.
        /// </summary>
        public abstract double ReadHumidity();
    }
}
