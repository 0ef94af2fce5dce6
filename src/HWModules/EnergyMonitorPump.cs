/*
 * Gives the pump supply's LTC2946 monitor one shared instance, created on first use under a lock.
 */
namespace HWModules
{
    /// <summary>
    /// The LHE board's monitor of the pump supply.
    /// </summary>
    public class EnergyMonitorPump : EnergyMonitorLTC2946
    {
        public const ushort Address = 110;
        public const double SenseOhms = 0.025;

        private static EnergyMonitorPump _instance;
        private static readonly object _instanceLock = new object();

        /// <summary>
        /// Private, so only Instance builds it; the base constructor writes CTRL A and CTRL B over
        /// I2C.
        /// </summary>
        private EnergyMonitorPump() : base(Address, LheBoard.I2CSlot, SenseOhms) { }

        public static EnergyMonitorPump Instance
        {
            get
            {
                lock (_instanceLock)
                {
                    if (_instance == null) _instance = new EnergyMonitorPump();
                    return _instance;
                }
            }
        }
    }
}
