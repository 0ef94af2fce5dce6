/*
 * Exercises the motorized valve through the MotherBoard singleton: one close, then five open/close
 * cycles, printing the ready status before each command and the opened status one second after it.
 */
using System.Threading;

using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;
using SWModules;
using System.IO.Ports;

using Microsoft.VisualStudio.TestTools.UnitTesting;

using HWModules;

namespace CPFUnitTests
{
    class MotorizedValveUnitTests
    {
        [TestMethod]
        public void TestMotorizedValve()
        {
            MotherBoard mb = MotherBoard.Instance;
            Debug.Print("MV Ready Status = " + mb.getMVReadyStatus());
            Debug.Print("Closing MV");
            mb.closeMV();
            // The one-second pause means the printed opened status shows the valve a second after
            // the command, not at the moment it was issued.
            Thread.Sleep(1000);
            Debug.Print("MV Opened Status = " + mb.getMVOpenedStatus());
            Thread.Sleep(5000);
            // Each cycle waits 1 + 10 + 1 + 10 = 22 s, so with the first 6 s the test runs about
            // 116 s plus print time.
            for (int i = 0; i < 5; i++)
            {
                Debug.Print("\r\nCycle Number = " + i);
                Debug.Print("MV Ready Status = " + mb.getMVReadyStatus());
                Debug.Print("Opening MV");
                mb.openMV();
                Thread.Sleep(1000);
                Debug.Print("MV Opened Status = " + mb.getMVOpenedStatus());
                Thread.Sleep(10000);
                Debug.Print("\r\nMV Ready Status = " + mb.getMVReadyStatus());
                Debug.Print("Closing MV");
                mb.closeMV();
                Thread.Sleep(1000);
                Debug.Print("MV Opened Status = " + mb.getMVOpenedStatus());
                Thread.Sleep(10000);

            }
        }
    }
}
