/*
 * Power-cycles the position sensor channel with a 3 s off period, then samples the bellows string
 * pot 10000 times with a 100 ms pause between samples, which takes at least 1000 s. Each sample
 * logs the loop index, the converted position to three decimals and the raw ADC count to the
 * engineering log. Nothing is asserted, so results are judged by reading the log.
 */
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using HWModules;

namespace CPFUnitTests.Core
{
    class StringPotUT
    {
        BuoyancyEngine buoyancyEngine;

        [TestMethod]
        public void TestPositionSensor()
        {
            MotherBoard mb;
           mb = MotherBoard.Instance;
            buoyancyEngine = BuoyancyEngine.Instance;

            Debug.Print("Disabling position sensor channel power");
            mb.DisableChannelPower(HWModules.MotherBoard.ChannelNames.P_POS3V3);
            Thread.Sleep(3000);

            Debug.Print("Enabling position sensor channel power");
            mb.EnableChannelPower(HWModules.MotherBoard.ChannelNames.P_POS3V3);

            // Both readings are taken back to back, so each log line pairs an ADC count with the
            // position read right after it.
            for (int i = 0; i < 10000; i++)
            {
                int adc = buoyancyEngine.getBellowsADCValue();
                double position = buoyancyEngine.getBellowsPositionStringPot(false);

                EngrLogger.Comment(i + "\tUnit Test Bellows Position = " + position.ToString("f3") + " ADC = " + adc);
                Thread.Sleep(100);
            }
        }
    }
}
