using System;
using System.Text;

namespace HWModules
{
    public class gpsUBlox
    {
        public class GPSPosition
        {
            public StringBuilder latSB = new StringBuilder(16);
            public StringBuilder lonSB = new StringBuilder(16);
        }
    }

    public class GPS1 : gpsUBlox
    {
        public static GPS1 Instance { get { throw new NotImplementedException("issue 5"); } }
        public void synchToGPSTime() { throw new NotImplementedException("issue 5"); }
        public GPSPosition getPUBX00Position() { throw new NotImplementedException("issue 5"); }
    }
}
