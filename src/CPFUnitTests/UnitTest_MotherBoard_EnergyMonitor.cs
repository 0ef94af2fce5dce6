using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CPFUnitTests
{
    [TestClass]
    public class UnitTest_MotherBoard_EnergyMonitor
    {
        /// <summary>
        /// Logs 50 samples per phase, about 5 seconds each at 100 ms apart, with the BAT channel
        /// off, then on, then off again.
        /// </summary>
        [TestMethod]
        public void TestEnergyMonitorVI()
        {

            MotherBoard my = MotherBoard.Instance;
            EnergyMonitorHotel em = EnergyMonitorHotel.Instance;

            //Test Power for Iridium Channel with just the Battery and no iridium
            my.DisableChannelPower(MotherBoard.ChannelNames.BAT);
            for (int i = 0; i < 50; i++)
            {
                // A one-element object array is the form writeToColumns takes, so each sample is
                // logged as a single column.
                object[] para = new object[1];
                para[0] = "Iridium off BATTERY EM DATA V/I:" + em.getVoltsAndMilliAmps();
                EngrLogger.writeToColumns(para);
                System.Threading.Thread.Sleep(100);
            }
            //Test power for Iridium Channel with just the battery and Iridium
            my.EnableChannelPower(MotherBoard.ChannelNames.BAT);
            // The 2 second pause lets the rail settle after switching so the first samples of the
            // phase are not taken mid-transition.
            System.Threading.Thread.Sleep(2000);
            for (int i = 0; i < 50; i++)
            {
                object[] para = new object[1];
                para[0] = "Iridium on BATTERY EM DATA V/I:" + em.getVoltsAndMilliAmps();
                EngrLogger.writeToColumns(para);
                System.Threading.Thread.Sleep(100);
            }
            //Test Power for Iridium Channel with just the Battery and no iridium
            my.DisableChannelPower(MotherBoard.ChannelNames.BAT);
            System.Threading.Thread.Sleep(2000);
            for (int i = 0; i < 50; i++)
            {
                object[] para = new object[1];
                para[0] = "Iridium off BATTERY EM DATA V/I:" + em.getVoltsAndMilliAmps();
                EngrLogger.writeToColumns(para);
                System.Threading.Thread.Sleep(100);
            }
        }

    }
}
