/*
 * Turns on the 5 V supply, gets the USBStorage singleton and blocks on its evt handle with no
 * timeout, so the test returns only after that event is signalled.
 */
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SWModules;

namespace CPFUnitTests.UT_MotherBoard
{
    [TestClass]
    public class UnitTest_MotherBoard_USB
    {
        [TestMethod]
        public void TestJustWaitToPlugItIn()
        {
            Microsoft.SPOT.Debug.Print("Unit Test JustWaitToPlugItIn");
            MotherBoard m = MotherBoard.Instance;
            m.Enable5V();
            
            USBStorage u = USBStorage.Instance;                        
            Microsoft.SPOT.Debug.Print("Go ahead and plug a usb drive into either port.");
            u.evt.WaitOne();
        }


    }
}
