using System;

namespace SensorModules
{
    public class Radiometer1
    {
        public static Radiometer1 Instance { get { throw new NotImplementedException("issue 5"); } }
        public void init() { throw new NotImplementedException("issue 5"); }
        public void sendPollSample() { throw new NotImplementedException("issue 5"); }
        public void sendStartCommandMode() { throw new NotImplementedException("issue 5"); }
    }
}
