/*
 * Samples the bellows position and the pump energy monitor once a second. It takes five rows with
 * pump power and channel 2 on, then five rows with both off, and prints tab-separated lines under
 * a header. The two blocks differ only in that power state, so the readings can be compared with
 * the pump on and off.
 */
using System;
using System.Text;
using System.Threading;

using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using SWModules;
using HWModules;

namespace CPFUnitTests
{
    class PumpEffTests
    {
        [TestMethod]
        public void TestPumpEff()
        {
            MotherBoard pMotherBoard = MotherBoard.Instance;
            // Channels are selected here by number, while other tests use ChannelNames.
            pMotherBoard.EnableChannelPower(1);
            pMotherBoard.EnableChannelPower(15);
            pMotherBoard.EnableChannelPower(14);

            LheBoard pLheBoard = LheBoard.Instance;
            pLheBoard.EnablePumpPower(true);

            BuoyancyEngine pBuoyancyEngine = BuoyancyEngine.Instance;
            double bellowsPosition = double.NaN;
            EnergyMonitorPump pEnergyMonitor = EnergyMonitorPump.Instance;

            // Pump power and channel 2 are switched on just before the first sampling block, and
            // turned off again before the second block.
            pLheBoard.EnablePumpPower(true);
            pMotherBoard.EnableChannelPower(2);

            EnergyMonitorLTC2946.EM_VandI vAndi;

            StringBuilder line = new StringBuilder(128);
            StringBuilder TAB = new StringBuilder("\t");

            line.Clear();
            // The header columns follow the order in which each row appends its fields: time,
            // position, volts, current.
            line.Append("Time of Day\tInner Bellows Position\tBattery Voltage\tBattery Current (mA)");
            Debug.Print(line.ToString());

            for (int i = 0; i < 5; i++)
            {
                bellowsPosition = pBuoyancyEngine.getBellowsPositionStringPot(false);
                vAndi = pEnergyMonitor.getVoltsAndMilliAmps();
                line.Clear();
                line.Append(DateTime.Now.TimeOfDay);
                line.Append(TAB);
                line.Append(bellowsPosition.ToString("F2"));
                line.Append(TAB);
                // F3 gives three decimals, so 12.3456 prints as 12.346.
                line.Append(vAndi.volts.ToString("F3"));
                line.Append(TAB);
                line.Append(vAndi.amps.ToString("F3"));
                Debug.Print(line.ToString());
                Thread.Sleep(1000);
            }

            // Turning these off between the blocks is what makes the second five rows the pump-off
            // readings.
            pLheBoard.EnablePumpPower(false);
            pMotherBoard.DisableChannelPower(2);


            for (int i = 0; i < 5; i++)
            {
                bellowsPosition = pBuoyancyEngine.getBellowsPositionStringPot(false);
                vAndi = pEnergyMonitor.getVoltsAndMilliAmps();
                line.Clear();
                line.Append(DateTime.Now.TimeOfDay);
                line.Append(TAB);
                line.Append(bellowsPosition.ToString("F2"));
                line.Append(TAB);
                line.Append(vAndi.volts.ToString("F3"));
                line.Append(TAB);
                line.Append(vAndi.amps.ToString("F3"));
                Debug.Print(line.ToString());
                Thread.Sleep(1000);
            }
        }
    }
}
