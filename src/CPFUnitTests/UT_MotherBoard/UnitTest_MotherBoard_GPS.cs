/*
 * Powers channel 15, then on each pass syncs the clock to GPS time and prints latitude and
 * longitude from the PUBX00 position, pausing three seconds around each read.
 */
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SWModules;

namespace CPFUnitTests.UT_MotherBoard
{
    [TestClass]
    
    public class UnitTest_MotherBoard_GPS
    {
        [TestMethod]
        public void TestGPS()
        {
            MotherBoard m = MotherBoard.Instance;
            m.EnableChannelPower(15);

            gpsUBlox.GPSPosition p = new gpsUBlox.GPSPosition();

            GPS1 lheGPS = GPS1.Instance;
            int count = 5;
            // Pre-decrement from 5 gives four passes.
            while (--count > 0)
            {
                lheGPS.synchToGPSTime();
                System.Threading.Thread.Sleep(3000);
                p = lheGPS.getPUBX00Position();
                Microsoft.SPOT.Debug.Print(p.latSB.ToString() + "  " + p.lonSB.ToString());
                System.Threading.Thread.Sleep(3000);
            }

        }
    }
}
