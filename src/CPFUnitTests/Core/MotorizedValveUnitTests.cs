/*
 * Exercises the motorized valve on its power channel. It powers the channel, polls for the valve
 * to become ready, closes the valve, runs five open-and-close cycles and then removes power. Each
 * status getter is negated when logged, so a false reading is logged as true.
 */
using System.Threading;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using SWModules;
using HWModules;

namespace CPFUnitTests.Core
{
    class MotorizedValveUnitTests
    {
        [TestMethod]
        public void TestMotorizedValve()
        {
            MotherBoard pMotherBoard = MotherBoard.Instance;
            pMotherBoard.EnableChannelPower(MotherBoard.ChannelNames.Channel4_MV);
            Thread.Sleep(5000);

            int timeoutCount = 10;
            // The loop runs while getMVReadyStatus returns true, which the log treats as not
            // ready. The pre-decrement from 10 allows at most nine waits of 2 s. The method
            // carries on whether or not the valve became ready.
            while ((--timeoutCount > 0) && pMotherBoard.getMVReadyStatus())
            {
                EngrLogger.Comment("MV Not Ready");
                Thread.Sleep(2000);
            }

            EngrLogger.Comment("MV Ready Status = " + !pMotherBoard.getMVReadyStatus());
            EngrLogger.Comment("Closing MV");
            pMotherBoard.closeMV();
            Thread.Sleep(1000);
            EngrLogger.Comment("MV Opened Status = " + !pMotherBoard.getMVOpenedStatus());
            Thread.Sleep(5000);

            // Each of the five cycles sleeps 12 s in total: 1 s after each command and 5 s before
            // the next one.
            for (int cycleNum = 0; cycleNum < 5; cycleNum++)
            {
                EngrLogger.Comment("Cycle Number = " + cycleNum);
                EngrLogger.Comment("MV Ready Status = " + !pMotherBoard.getMVReadyStatus());
                EngrLogger.Comment("Opening MV");
                pMotherBoard.openMV();
                Thread.Sleep(1000);
                EngrLogger.Comment("MV Opened Status = " + !pMotherBoard.getMVOpenedStatus());
                Thread.Sleep(5000);
                EngrLogger.Comment("MV Ready Status = " + !pMotherBoard.getMVReadyStatus());
                EngrLogger.Comment("Closing MV");
                pMotherBoard.closeMV();
                Thread.Sleep(1000);
                EngrLogger.Comment("MV Opened Status = " + !pMotherBoard.getMVOpenedStatus());
                Thread.Sleep(5000);
            }

            pMotherBoard.DisableChannelPower(MotherBoard.ChannelNames.Channel4_MV);

        }
    }
}
