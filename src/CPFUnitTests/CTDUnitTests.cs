/*
 * Hardware tests for the CTD instrument. Each test first calls Init, which powers channel 1,
 * initializes the CTD singleton and drains the message queue. Each test then sends commands and
 * repeatedly pumps the shared MessageQueue, with sleeps in between, so replies get processed. The
 * CTD and queue singletons are kept in fields, and the initialized flag makes setup run once per
 * instance. TestStuckPressure builds pressure records itself and passes them straight to
 * processMessage.
 */
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SWModules;
using System;
using System.Text;

namespace CPFUnitTests
{
    class CTDUnitTests
    {
        /// <summary>
        /// Set at the end of Init, after which Init returns at once, so power-up and the ten-second
        /// queue drain happen only once per instance.
        /// </summary>
        bool initialized;

        CTD1 ctd1;
        MessageQueue messageQ;
        [TestMethod]
        public void TestFP()
        {
            Init();
            for (int j = 0; j < 20; j++)
            {
                this.ctd1.sendCRLF();
                // Integer division makes the delay step every two passes: j of 0 and 1 give 0 ms,
                // 2 and 3 give 100 ms, and 19 gives 900 ms.
                Microsoft.SPOT.Debug.Print("Sleeping: " + (j / 2 * 100));
                System.Threading.Thread.Sleep(j / 2 * 100);
                this.messageQ.processQMaxLimit();
                ctd1.sendFastPressure();
                // Thirty passes 100 ms apart give about three seconds for the fast pressure reply
                // to be handled before the next pass.
                for (int k = 0; k < 30; k++)
                {
                    this.messageQ.processQMaxLimit();
                    System.Threading.Thread.Sleep(100);
                }
            }

        }

        [TestMethod]
        public void TestCTD()
        {
            Init();
            ctd1.sendCRLF();

            //Check for prompt
            for (int k = 0; k < 3; k++)
            {
                this.messageQ.processQ();
                System.Threading.Thread.Sleep(1000);
            }

            //Get pressure
            for (int j = 0; j < 3; j++)
            {
                this.ctd1.sendFastPressure();
                for (int k = 0; k < 5; k++)
                {
                    this.messageQ.processQ();
                    System.Threading.Thread.Sleep(1000);
                }
            }

            this.ctd1.sendDC();
            // Each 5000-pass loop with 1 ms sleeps gives at least five seconds of queue processing
            // after a command, before the next command is sent.
            for (int k = 0; k < 5000; k++)
            {
                this.messageQ.processQ();
                System.Threading.Thread.Sleep(1);
            }

            this.ctd1.sendDS();
            for (int k = 0; k < 5000; k++)
            {
                this.messageQ.processQ();
                System.Threading.Thread.Sleep(1);
            }

            this.ctd1.sendGetHD();
            for (int k = 0; k < 5000; k++)
            {
                this.messageQ.processQ();
                System.Threading.Thread.Sleep(1);
            }


            this.ctd1.sendGetCD();
            for (int k = 0; k < 5000; k++)
            {
                this.messageQ.processQ();
                System.Threading.Thread.Sleep(1);
            }

            // No command precedes this loop; it only gives replies still queued more time to be
            // processed.
            for (int k = 0; k < 5000; k++)
            {
                this.messageQ.processQ();
                System.Threading.Thread.Sleep(1);
            }
        }
        [TestMethod]
        public void TestStuckPressure()
        {
            Init();

            Microsoft.SPOT.Debug.Print("Send Sim Pressures, check stuck pressure count and power cycle count");

            Double pressureDBL = 0;
            Byte[] buffer = new Byte[16];
            QRecord QElement = new QRecord();
            QElement.byteArray = new Byte[16];

            for (int k = 0; k < 200; k++)
            {
                // Load Simulated CTD_TS Array
                pressureDBL = pressureDBL + .01;
                // Pressure climbs by 0.01 per pass and, once above 0.5 after roughly fifty passes,
                // is held at 1.23, so every later record carries the same value.
                if (pressureDBL > .5) pressureDBL = 1.23;
                Array.Clear(buffer, 0, buffer.Length);
                buffer = System.Text.Encoding.UTF8.GetBytes(pressureDBL.ToString("F2"));
                // Four bytes hold the whole "F2" text for these values, for example 0.01 gives
                // "0.01" and 1.23 gives "1.23".
                Array.Copy(buffer, QElement.byteArray, 4);
                QElement.errorCode = 0;
                QElement.state = CPFStates.IDLE;
                QElement.timeStamp = DateTime.Now;

                ctd1.processMessage(QElement);
                Microsoft.SPOT.Debug.Print(k + "\tPressure:\t" + pressureDBL.ToString("F3") + "\tStuck pressure count:\t" + ctd1.getStuckPressureCount() + "\tPower cycle count:\t" + ctd1.powerCycleCount);
                System.Threading.Thread.Sleep(100);
            }

        }

        private void Init()
        {
            if (initialized) return;
            MotherBoard mPower = MotherBoard.Instance;
            ctd1 = CTD1.Instance;
            this.messageQ = MessageQueue.Instance;

            // The channel is powered before init so the CTD can answer the commands init sends.
            mPower.EnableChannelPower(1); 

            Microsoft.SPOT.Debug.Print("Initialize CTD");
            this.ctd1.init();
            //exec all messages that were just added
            for (int k = 0; k < 10; k++)
            {
                this.messageQ.processQ();
                System.Threading.Thread.Sleep(1000);
            }
            initialized = true;

        }
    }
}
