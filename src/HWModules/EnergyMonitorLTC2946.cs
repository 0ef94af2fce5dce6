using System;

namespace HWModules
{
    public class EnergyMonitorLTC2946
    {
        public struct EM_VandI
        {
            public double volts;
            public double amps;
        }

        public struct EM_VICE
        {
            public double volts;
            public double milliAmps;
            public double milliJoules;
        }

        public EM_VandI getVoltsAndMilliAmps() { throw new NotImplementedException("issue 4"); }
        public EM_VICE getVICE() { throw new NotImplementedException("issue 4"); }
        public byte ReadCtlARegister() { throw new NotImplementedException("issue 4"); }
        public byte ReadCtlBRegister() { throw new NotImplementedException("issue 4"); }
        public void ResetAccumulators() { throw new NotImplementedException("issue 4"); }
    }

    public class EnergyMonitorPump : EnergyMonitorLTC2946
    {
        public static EnergyMonitorPump Instance { get { throw new NotImplementedException("issue 4"); } }
    }

    public class EnergyMonitorHotel : EnergyMonitorLTC2946
    {
        public static EnergyMonitorHotel Instance { get { throw new NotImplementedException("issue 4"); } }
    }
}
