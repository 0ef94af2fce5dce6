/*
 * Reads voltage and current from two energy monitors and logs each reading through EngrLogger.
 * Each test builds its own EnergyMonitorLTC2946 from an I2C configuration and polls getVandI with
 * a 100 ms pause between reads. The two tests differ only in the device address, one numeric
 * argument and the log label.
 */
using System;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using CPF;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace UnitTests
{
    [TestClass]
    public class UnitTest_MotherBoard_EnergyMonitor
    {
        public UnitTest_MotherBoard_EnergyMonitor() {
        }
        #region Test Functions
        [TestMethod]
        public void TestEnergyMonitorVI()
        {
            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(111, 400), EnergyMonitorLTC2946.VoltageSource.Battery, 0.0250, 0.5, 0);
            Int32 i = 10;
            // Pre-decrement stops the loop when i reaches zero, so starting from 10 it runs nine
            // times (i = 9 down to 1).
            while (--i > 0)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                EngrLogger.writeToColumns("EM DATA V/I:" + VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
        }

        [TestMethod]
        public void TestEnergyMonitorPump()
        {
            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(110, 400), EnergyMonitorLTC2946.VoltageSource.Battery, 0.0250, 5.0, 0);
            Int32 i = 10;
            while (--i > 0)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                EngrLogger.writeToColumns("PUMP V/I:" + VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
        }
        #endregion
    }
}
