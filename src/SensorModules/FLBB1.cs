using System;

namespace SensorModules
{
    public class FLBB1
    {
        public static FLBB1 Instance { get { throw new NotImplementedException("issue 5"); } }
        public void init() { throw new NotImplementedException("issue 5"); }
        public void sendRunCmd() { throw new NotImplementedException("issue 5"); }
    }
}
