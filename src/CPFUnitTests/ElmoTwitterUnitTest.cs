/*
 * Brings up the supply rails and pump power, opens an ElmoTwitter on COM2 at 115200 8N1, then
 * polls its status five times. Each pass calls getStats, waits 3 s and runs the message queue, so
 * a run takes about 15 s.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using SWModules;
using HWModules;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using CPF;
using Microsoft.VisualStudio.TestTools.UnitTesting;


namespace CPFUnitTests
{
    class ElmoTwitterUnitTest
    {
        //sends a short command to the ELMO Twitter
        [TestMethod]
        public void TestSRCommand()
        {
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(MotherBoard.ChannelNames.BtConsole);

            LheBoard lb = LheBoard.Instance;
            // Pump power and the supply rails are switched on before pumpController.init runs.
            lb.EnablePumpPower(true);

            ElmoTwitter pumpController = new ElmoTwitter("PumpMotor", "COM2", 115200,
                Parity.None, 8, StopBits.One, 5000, 20, false, 59, 59);

            MessageQueue messageQueue = MessageQueue.Instance;

            StringBuilder sbTemp = new StringBuilder("\\tElmo SR test");

            StringBuilder delimiter = new StringBuilder("\t");
            int loopCnt = 0;
            Boolean firstRun = true;

            pumpController.init();

            for (int i = 0; i < 5; i++)
            {
                pumpController.getStats();
                Thread.Sleep(3000);
                messageQueue.processQ();
                loopCnt++;
            }   
        }
    }
}
