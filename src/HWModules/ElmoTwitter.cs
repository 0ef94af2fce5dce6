using System;
using System.IO.Ports;

namespace HWModules
{
    public class ElmoTwitter
    {
        public ElmoTwitter(string name, string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits,
                           int readTimeout, int a, bool b, int c, int d) { throw new NotImplementedException("issue 6"); }
        public void init() { throw new NotImplementedException("issue 6"); }
        public void getStats() { throw new NotImplementedException("issue 6"); }
        public void getUnitMode() { throw new NotImplementedException("issue 6"); }
        public void getAccDeacc() { throw new NotImplementedException("issue 6"); }
        public void readCurrentLimits() { throw new NotImplementedException("issue 6"); }
        public void setCurrentLimit47() { throw new NotImplementedException("issue 6"); }
        public void setCurrentLimits476_135() { throw new NotImplementedException("issue 6"); }
        public void stopMotor() { throw new NotImplementedException("issue 6"); }
    }
}
