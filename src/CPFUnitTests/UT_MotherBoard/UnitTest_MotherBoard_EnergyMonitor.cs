/*
 * Two hardware tests each build an LTC2946 energy monitor on a 400 kHz I2C bus, at addresses 111
 * and 110. Each logs nine voltage/current readings at 100 ms intervals.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using HWModules;
using System.Threading;

namespace CPFUnitTests.UT_MotherBoard
{
	[TestClass]
	public class UnitTest_MotherBoard_EnergyMonitor
	{
		[TestMethod]
		public void TestEnergyMonitorVI()
		{
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration((ushort)111, 400), EnergyMonitorLTC2946.VoltageSource.SenseMinusPin, 0.025, 0.500, 0);
			int i = 10;
            // The decrement happens before the test, so i runs from 9 down to 1 and the loop runs
            // nine times, not ten.
            while((i=i-1) > 0)
            {
                EnergyMonitorLTC2946.EM_VandI em_VI = em.getVandI();
                EngrLogger.writeToColumns(new object[] { "EM DATA V/I:" + em_VI.voltage.ToString() + " / " + em_VI.current.ToString() });
                Thread.Sleep(100);   
            }
		}

		[TestMethod]
		public void TestEnergyMonitorPump()
		{
			// Differs from TestEnergyMonitorVI only in address, the fourth argument (5.0 versus
			// 0.500) and the log label.
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration((ushort)110, 400), EnergyMonitorLTC2946.VoltageSource.SenseMinusPin, 0.025, 5.0, 0);
			int i = 10;
			while ((i = i - 1) > 0)
			{
				EnergyMonitorLTC2946.EM_VandI em_VI = em.getVandI();
				EngrLogger.writeToColumns(new object[] { "PUMP V/I:" + em_VI.voltage.ToString() + " / " + em_VI.current.ToString() });
				Thread.Sleep(100);
			}
		}
	}
}
