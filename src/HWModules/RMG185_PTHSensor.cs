using System;

namespace HWModules
{
    public class RMG185_PTHSensor
    {
        public void init() { throw new NotImplementedException("issue 5"); }
        public void getPTH(bool log) { throw new NotImplementedException("issue 5"); }
    }
}
