/*
 * Runs forever, requesting CTD fast pressure and reading the bellows position and pump energy
 * monitor while filling EngrLogger with long filler messages. It then logs the current pressure
 * with its running minimum and maximum. The CTD and analog channels, pump power and channel 1 are
 * switched on before the buoyancy engine, EngrLogger and CTD are initialized.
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
    class PressureNoiseUnitTest
    {
        [TestMethod]
        public void TestNoise()
        {
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(MotherBoard.ChannelNames.Channel0_CTD);
            mb.EnableChannelPower(MotherBoard.ChannelNames.Channel13_Analog);
            LheBoard lhe = LheBoard.Instance;
            lhe.EnablePumpPower(true);

            CTD1 ctd = CTD1.Instance;

            mb.EnableChannelPower(1);

            MessageQueue msgQ = MessageQueue.Instance;
            BuoyancyEngine BE = BuoyancyEngine.Instance;
            BE.init();
            double bellowsPosition = double.NaN;
            EnergyMonitorPump em = EnergyMonitorPump.Instance;
            EnergyMonitorLTC2946.EM_VandI vAndi;
            StringBuilder line = new StringBuilder(128);
            StringBuilder TAB = new StringBuilder("\t");
            StringBuilder TAB2 = new StringBuilder("\t");

            line.Clear();
            line.Append("Pressure Noise UT");
            // EngrLogger is initialized with the title line before any column writes.
            EngrLogger.init(line);

            ctd.init();
            Thread.Sleep(1000);
            // After the CRLF is sent, the queue is serviced three times, one second apart, before
            // the first pressure request.
            ctd.sendCRLF();
            for (int i = 0; i < 3; i++)
            {
                msgQ.processQ();
                Thread.Sleep(1000);
            }

            TimeSpan onTime = new TimeSpan(0);

            // Both extremes start past any reading, so the first pressure sets them.
            double minPressure = double.MaxValue;
            double maxPressure = double.MinValue;

            onTime = Utility.GetMachineTime();

            // The loop has no exit, so this test never returns.
            while (true)
            {

                // Use the CTD serial port instead of the SDI-12
                ctd.sendFastPressure();
                bellowsPosition = BE.getBellowsPositionStringPot(false);
                vAndi = em.getVoltsAndMilliAmps();
                // Six filler lines, 500 ms apart, take about 3 s between the pressure request and
                // the queue processing that follows.
                for (int i = 0; i < 6; i++)
                {
                    EngrLogger.writeToColumns(
                         "Noise message abcdefghijklmnopqrstuvwxyz0123456789" + 
                         " abcdefghijklmnopqrstuvwxyz0123456789" +
                         " abcdefghijklmnopqrstuvwxyz0123456789");
                    Thread.Sleep(500);
                }
                msgQ.processQ();
                
                // SV.Pressure is read after processQ. Example: readings of 10.12 and then 10.08
                // leave max at 10.12 and min at 10.08.
                if (SV.Pressure > maxPressure) maxPressure = SV.Pressure;
                if (SV.Pressure < minPressure) minPressure = SV.Pressure;

                line.Clear();
                line.Append("Pressure = ");
                line.Append(SV.Pressure.ToString("f2"));
                line.Append("   Min pressure = ");
                line.Append(minPressure.ToString("f2"));
                line.Append("   Max pressure = ");
                line.Append(maxPressure.ToString("f2"));

                // Note the column order: volts go to COL6 and amps go to COL5.
                EngrLogger.writeToColumns(
                    EngrLiterals.ColumnNums.COL2, line,
                    EngrLiterals.ColumnNums.COL3, SV.Pressure,
                    EngrLiterals.ColumnNums.COL4, bellowsPosition,
                    EngrLiterals.ColumnNums.COL6, vAndi.volts,
                    EngrLiterals.ColumnNums.COL5, vAndi.amps);
            }
        }
    }
}
