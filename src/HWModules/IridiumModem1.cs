using System;
using System.Text;

namespace HWModules
{
    public class IridiumModem1 : NAL_A3LAR
    {
        public enum CallSpeed { ISDN_1200 }
        public StringBuilder SBDWTMsg;
        public static IridiumModem1 Instance { get { throw new NotImplementedException("issue 7"); } }
        public void init() { throw new NotImplementedException("issue 7"); }
        public void simpleInit() { throw new NotImplementedException("issue 7"); }
        public void powerUp() { throw new NotImplementedException("issue 7"); }
        public void sendNoEcho() { throw new NotImplementedException("issue 7"); }
        public void sendCSQ() { throw new NotImplementedException("issue 7"); }
        public void sendEscapeSequence() { throw new NotImplementedException("issue 7"); }
        public void SelectBearerServiceType(CallSpeed speed) { throw new NotImplementedException("issue 7"); }
        public int waitForResponse(commands command) { throw new NotImplementedException("issue 7"); }
    }
}
