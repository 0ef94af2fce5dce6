/*
 * Polls modem signal quality forever. Init runs once per process behind a static flag. It powers
 * the modem channel, calls simpleInit and then powerUp. The test sends the no-echo command and
 * selects the V34 bearer service, each after a 1 s pause. It then sets Bluetooth channel power
 * according to BTOn and loops. Each pass sends CSQ, waits 10 s, toggles the debug LED and
 * processes the queue. The method never returns.
 */
namespace CPFUnitTests
{
    using System;
    using System.Threading;
    using HWModules;
    using Microsoft.VisualStudio.TestTools.UnitTesting;
    using SensorModules;
    using SWModules;
    using Microsoft.SPOT;

    [TestClass]
    public class UnitTestIridiumCSQPolling
    {
        static private bool runonce = false;
        static private int utcount = 0;
        static private MessageQueue messageQueue;
        static private IridiumModem1 imodem;
        static MotherBoard mother;


        [TestMethod]
        public void TestIridium_BidirectionalTransfer()
        {
            Init();
            int retval = 0;
            bool processay = false;

            Thread.Sleep(1000);

            imodem.sendNoEcho();

            Thread.Sleep(1000);
            imodem.SelectBearerServiceType(NAL_A3LAR.CallSpeed.V34);

            Thread.Sleep(1000);

            bool BTOn = false;

            int numblinks = 8;
            int count = 0; 

            if (BTOn)
            {
                mother.EnableChannelPower(MotherBoard.ChannelNames.P_BTPMIC);

                // Initialize BT Console
                BTConsole _btConsole = BTConsole.Instance;
                _btConsole.init();

                // Enable console output to console buffer
                EngrLogger.SendConsoleLine += new SendLineDelegate(_btConsole.SendLine);
            }
            else
            {
                mother.DisableChannelPower(MotherBoard.ChannelNames.P_BTPMIC);
            }


            while (true)
            {
                if (BTOn)
                {
                    
                    Debug.Print("BTON");
                }
                else
                {
                    Debug.Print("BTOFF");
                }
                // The 10 s sleep comes before the queue pass, so each CSQ reply is handled just
                // before the next CSQ is sent.
                imodem.sendCSQ();
                Thread.Sleep(10000);
                
                mother.ToggleDebugLED();
                messageQueue.processQMaxLimit();
            }
        }

        public void Init()
        {
            if (!runonce)
            {
                imodem = IridiumModem1.Instance;
                mother = MotherBoard.Instance;
                mother.EnableChannelPower(HWModules.MotherBoard.ChannelNames.P_IridModem);
                messageQueue = MessageQueue.Instance;
                runonce = true;
                EngrLogger.Comment("Initializing Iridium Modem");
                // simpleInit runs before powerUp.
                imodem.simpleInit ();

                imodem.powerUp();
            }
        }
    }
}
