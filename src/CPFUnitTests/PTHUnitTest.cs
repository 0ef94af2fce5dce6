/*
 * Repeatedly samples the pressure, temperature and humidity sensor, the hotel energy monitor and
 * the bellows string pot, and prints one line per pass. The analog channel is powered and the
 * buoyancy engine and sensor are initialized before the loop starts. Between the reads and the
 * printing, each pass services the message queue ten times.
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
    class PTHUnitTest
    {
        /// <summary>
        /// A public field that holds the buoyancy engine singleton for the duration of the test.
        /// </summary>
        public HWModules.BuoyancyEngine buoyancyEngine;

        [TestMethod]
        public void TestPth()
        {
            StringBuilder line = new StringBuilder(128);
            DateTime dateTime;
            MessageQueue msgQ = MessageQueue.Instance;

            RMG185_PTHSensor pth = new RMG185_PTHSensor();

            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(MotherBoard.ChannelNames.Channel13_Analog);

            buoyancyEngine = BuoyancyEngine.Instance; // get the Buyancy Engine Reference
            buoyancyEngine.init();

            // This starting value is always replaced inside the loop before it is printed.
            double bellowsPosition = -10000.0;
            pth.init();

            PTHData PTHData;

            EnergyMonitorHotel em = EnergyMonitorHotel.Instance;
            EnergyMonitorLTC2946.EM_VandI vAndi;

            // Starting at 1 with a bound of 10000 gives 9999 passes. Each pass sleeps at least 2
            // s: ten 100 ms waits plus 1000 ms.
            for (int cnt = 1; cnt < 10000; cnt++)
            {
                dateTime = DateTime.Now;
                PTHData = pth.getPTH(true);

                vAndi = em.getVoltsAndMilliAmps();


                bellowsPosition = buoyancyEngine.getBellowsPositionStringPot(false);

                // The queue is serviced ten times over about 1 s, after the readings are taken and
                // before the line is built.
                for (int cnt2 = 0; cnt2 < 10; cnt2++)
                {
                    msgQ.processQ();
                    Thread.Sleep(100);
                }

                line.Clear();
                line.Append(dateTime.ToString());
                line.Append("   Pressure= ");
                line.Append(PTHData.canPressure.ToString("D1"));
                line.Append("   PTemper.= ");
                line.Append(PTHData.canP_Temperature.ToString("D1"));
                line.Append("   Humidity= ");
                line.Append(PTHData.canHumidity.ToString("D1"));
                line.Append("   HTemper.= ");
                line.Append(PTHData.canH_Temperature.ToString("D1"));
                // tests the Hotel Power Supply Voltage and Current
                line.Append("   Bus Volts= ");
                line.Append(vAndi.volts.ToString("D2"));
                line.Append("   Bus mAmps= ");
                line.Append(vAndi.amps.ToString("D2"));
                // tests the Buoyancy Engine
                line.Append("   Bel. Pos.= ");
                // f3 gives three decimals, so 123.4567 prints as 123.457.
                line.Append(bellowsPosition.ToString("f3"));


                Debug.Print(line.ToString());
                Thread.Sleep(1000);
            }
        }
    }
}
