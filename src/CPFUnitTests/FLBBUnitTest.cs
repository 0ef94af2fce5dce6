/*
 * Power-cycles the FLBB channel (off for five seconds, then on), waits before and after init, then
 * three times sends a run command and pumps the message queue for about three seconds so each
 * reply gets processed.
 */
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SensorModules;
using SWModules;

namespace CPFUnitTests
{
    [TestClass()]
    public class FLBBUnitTest
    {
        [TestMethod()]
        public void TestFlbb()
        {
            MotherBoard mPower = MotherBoard.Instance;
            FLBB1 flbb1 = FLBB1.Instance;
            MessageQueue messageQ = MessageQueue.Instance;


            mPower.DisableChannelPower(MotherBoard.ChannelNames.FLBB);
            System.Threading.Thread.Sleep(5000);
            mPower.EnableChannelPower(MotherBoard.ChannelNames.FLBB);
            
            System.Threading.Thread.Sleep(2000);
            flbb1.init();
            System.Threading.Thread.Sleep(1500);
            for (int j = 0; j < 3; j++)
            {
                flbb1.sendRunCmd();
                for (int k = 0; k < 3; k++)
                {
                    messageQ.processQ();
                    System.Threading.Thread.Sleep(1000);

                }
                System.Threading.Thread.Sleep(1000);
            }

        }
    }
}
