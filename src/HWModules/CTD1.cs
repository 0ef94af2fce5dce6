using System;
using SWModules;

namespace HWModules
{
    public class CTD1
    {
        public struct LpfResults
        {
            public double RawPressure;
            public double DiffVelocity;
        }

        public LpfResults lpfResults;
        public int powerCycleCount;
        public static CTD1 Instance { get { throw new NotImplementedException("issue 5"); } }
        public void init() { throw new NotImplementedException("issue 5"); }
        public void sendCRLF() { throw new NotImplementedException("issue 5"); }
        public void sendFastPressure() { throw new NotImplementedException("issue 5"); }
        public void sendDC() { throw new NotImplementedException("issue 5"); }
        public void sendDS() { throw new NotImplementedException("issue 5"); }
        public void sendGetHD() { throw new NotImplementedException("issue 5"); }
        public void sendGetCD() { throw new NotImplementedException("issue 5"); }
        public void startCommandModeTimer(int seconds) { throw new NotImplementedException("issue 5"); }
        public void processMessage(QRecord qRecord) { throw new NotImplementedException("issue 5"); }
        public int getStuckPressureCount() { throw new NotImplementedException("issue 5"); }
    }
}
