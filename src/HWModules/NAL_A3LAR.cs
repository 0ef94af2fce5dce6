using System;

namespace HWModules
{
    public class NAL_A3LAR
    {
        public enum commands { SBDD2, CREG, CSQ, SBDWT, SBDIX, ESC, CONNECT_19200, NOCONNECT }
        public static void fakeMTSBD() { throw new NotImplementedException("issue 7"); }
    }
}
