/*
 * Powers channel 15, then repeatedly synchronises to GPS time through the GPS1 singleton and
 * prints the latitude and longitude it reports.
 */
using System;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using CPF;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace UnitTests
{
    [TestClass]
    public class UnitTest_MotherBoard_GPS
    {
        public UnitTest_MotherBoard_GPS() {
        }

        [TestMethod]
        public void TestGPS()
        {
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(15);
            gpsUBlox.GPSPositionStruct currentPos = new gpsUBlox.GPSPositionStruct();
            GPS1 gps1 = GPS1.Instance;
            Int32 i = 5;
            // Runs four times (i = 4 down to 1), about 6 s per pass; each getPosition call
            // overwrites currentPos.
            while (--i > 0)
            {
                gps1.synchToGPSTime();
                Thread.Sleep(3000);
                currentPos = gps1.getPosition();
                Debug.Print(currentPos.latSB.ToString() + "  " + currentPos.lonSB.ToString());
                Thread.Sleep(3000);
            }
        }
    }
}
