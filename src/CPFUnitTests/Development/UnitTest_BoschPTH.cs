/*
 * Test that enables the motherboard's 12 V and 5 V rails once, then logs ten pressure, temperature
 * and humidity readings from the PTH sensor, one second apart.
 */
using MFUnitTest.UnitTests;
using SensorModules;
using HWModules;
using GHI.Processor;
using GHI.Pins;
using Microsoft.SPOT.Hardware;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CPFUnitTests.Development
{
    [TestClass]
    class UnitTest_BoschPTH
    {
        /// <summary>
        /// Makes Init enable the power rails only on its first call per instance.
        /// </summary>
        bool _runOnce = false;

        public void UniTest_BoschPTH()
        {
            
        }

        [TestMethod]
        public void TestRun10Samples()
        {
            Init();

            // Throws InvalidCastException if the shared sensor is not a BoschPTH.
            BoschPTH pth = (BoschPTH)PTHSensor.Instance;

            int loopCount = 10;
            // Post-decrement tests 10 through 1, so the body runs exactly ten times.
            while (loopCount-- > 0)
            {
                System.Threading.Thread.Sleep(1000);
                EngrLogger.Comment("PRESSURE (mBar): " + pth.ReadPressure());
                EngrLogger.Comment("TEMPERATURE (C): " + pth.ReadTemperature());
                EngrLogger.Comment("HUMIDITY (%RH): " + pth.ReadHumidity());
            }
        }

        // ---------------- Private ------------------
        private void Init()
        {
            if (_runOnce)
                return;

            _runOnce = true;
            MotherBoard motherBoard = MotherBoard.Instance;
            motherBoard.Enable12V();
            motherBoard.Enable5V();

        }


    }
}
