/*
 * Each test sends one modem command through IridiumModem1 and polls waitForResponse every 100 ms.
 * A result of 0 keeps polling, a negative result fails the test and a positive result ends the
 * wait. The message queue is processed between polls. Init runs once per instance. It powers the
 * modem channel, initialises the driver, waits 5 s and drains the queue once before any command is
 * sent.
 */
namespace CPFUnitTests
{
    using System.Text;
    using System.Threading;
    using HWModules;
    using Microsoft.VisualStudio.TestTools.UnitTesting;
    using Microsoft.SPOT;
    using SWModules;

    [TestClass]
    public class UnitTestIridium
    {
        /// <summary>
        /// Per instance, like the modem fields that Init sets, so every test object gets imodem.
        /// </summary>
        private bool runonce = false;
        private IridiumModem1 imodem;
        private MessageQueue _messageQueue;

        [TestMethod]
        public void TestIridiumSBDD2()
        {
            Init();
            int retval = 0;

            while (retval == 0)
            {
                retval = imodem.waitForResponse(NAL_A3LAR.commands.SBDD2);
                // Processing the queue between polls lets queued modem traffic be handled before
                // the next check.
                _messageQueue.processQ();
                Thread.Sleep(100);
            }

            if (retval < 0)
                Assert.Fail("Failed to get response from SBDD2 Message");
        }

        [TestMethod]
        public void TestIridiumCREG()
        {
            Init();
            int retval = 0;
            while ((retval = imodem.waitForResponse(NAL_A3LAR.commands.CREG)) == 0)
            {
                _messageQueue.processQ();
                Thread.Sleep(100);
            }

            if (retval < 0)
                Assert.Fail();
        }

        [TestMethod]
        public void TestIridiumCSQ()
        {
            Init();
            int retval = 0;
            while ((retval = imodem.waitForResponse(NAL_A3LAR.commands.CSQ)) == 0)
            {
                _messageQueue.processQ();
                Thread.Sleep(100);
            }

            if (retval < 0)
                Assert.Fail();
        }

        [TestMethod]
        public void TestIridiumSBDWT()
        {
            Init();
            // The message must be set before SBDWT is polled. It ends in '\r', which ends the text
            // given to the modem.
            imodem.SBDWTMsg = new StringBuilder("UNIT TEST\r");
            int retval = 0;
            while ((retval = imodem.waitForResponse(NAL_A3LAR.commands.SBDWT)) == 0)
            {
                _messageQueue.processQ();
                Thread.Sleep(100);
            }

            if (retval < 0)
                Assert.Fail();

            // The session is started only after the SBDWT wait has returned a nonzero result and
            // passed the negative check.
            while ((retval = imodem.waitForResponse(NAL_A3LAR.commands.SBDIX)) == 0)
            {
                _messageQueue.processQ();
                Thread.Sleep(100);
            }
            if (retval < 0)
                Assert.Fail();
        }

        [TestMethod]
        public void TestIridiumHangup()
        {
            Init();
            int retval;
            // The escape sequence is sent first, and the ESC result is then polled like the other
            // commands.
            imodem.sendEscapeSequence();
            while ((retval = imodem.waitForResponse(NAL_A3LAR.commands.ESC)) == 0)
            {
                _messageQueue.processQ();
                Thread.Sleep(100);
            }
            if (retval < 0)
                Assert.Fail();
        }

        public void Init()
        {
            if (!runonce)
            {
                runonce = true;

                MotherBoard mb = MotherBoard.Instance;
                mb.EnableChannelPower(HWModules.MotherBoard.ChannelNames.P_IridModem);
                EngrLogger.writeToColumns("Initializing Iridium Modem");

                imodem = IridiumModem1.Instance;
                imodem.init();

                _messageQueue = MessageQueue.Instance;
                // Gives the newly powered modem 5 s before the first queue pass.
                Thread.Sleep(5000);
                _messageQueue.processQMaxLimit();
            }
        }
    }
}
