using System;

namespace SensorModules
{
    public class Optode1
    {
        public static Optode1 Instance { get { throw new NotImplementedException("issue 5"); } }
        public void powerUp() { throw new NotImplementedException("issue 5"); }
        public void init() { throw new NotImplementedException("issue 5"); }
        public void getAll() { throw new NotImplementedException("issue 5"); }
        public void doSample() { throw new NotImplementedException("issue 5"); }
    }
}
