namespace HWModules
{
    /// <summary>
    /// The LHE board's monitor of the battery bus that feeds everything but the pump (the hotel
    /// load).
    /// </summary>
    public class EnergyMonitorHotel : EnergyMonitorLTC2946
    {
        public const ushort Address = 111;
        public const double SenseOhms = 0.025;

        private static EnergyMonitorHotel _instance;
        private static readonly object _instanceLock = new object();

        private EnergyMonitorHotel() : base(Address, LheBoard.I2CSlot, SenseOhms) { }

        public static EnergyMonitorHotel Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null) _instance = new EnergyMonitorHotel();
                    return _instance;
                }
            }
        }
    }
}
