/*
 * Turns on the 5V rail through the shared MotherBoard object, gets the USB storage instance, then
 * blocks on its evt wait handle while a drive is plugged in; the test ends only if that handle is
 * signalled.
 */
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using CPF;

namespace UnitTests
{
    [TestClass]
    public class UnitTest_MotherBoard_USB
    {
        [TestMethod]
        public void TestJustWaitToPlugItIn()
        {
            Debug.Print("Unit Test JustWaitToPlugItIn");

            MotherBoard mb = MotherBoard.Instance;
            mb.Enable5V();
            USBStorage usb = USBStorage.Instance;

            Debug.Print("Go ahead and plug a usb drive into either port.");

            // wait forever
            usb.evt.WaitOne();
        }

    }
}
