/*
 * Walks an operator through switching six ISB power channels on and off, pausing on the LDR0
 * button before each step. TestPowerSwitches calls Init first, so the MotherBoard singleton is set
 * and the 5 V and 12 V rails are on, and then calls TestPower once per channel. Every pause goes
 * through WaitForLdr0, which polls the board's Ldr0Pushed flag and then clears it.
 */
using System;
using Microsoft.SPOT;
using System.Threading;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using HWModules;
using System.Text;
using MSP430;
using SensorModules;

namespace CPFUnitTests.IsbBoard
{
    [TestClass]
    class UT_Isb_IO
    {

        /// <summary>
        /// Set only by Init; TestPower and WaitForLdr0 read it, so Init must run before either.
        /// </summary>
        MotherBoard mb;



        [TestMethod]
        public void TestPowerSwitches()
        {
            Init();
            Debug.Print("ISB Power Test");
            WaitForLdr0();
            TestPower(MotherBoard.ChannelNames.ISB_POS_SENSOR_PWR, "Position Sensor J2");
            TestPower(MotherBoard.ChannelNames.ISB_GPS_PWR, "GPS J1");
            TestPower(MotherBoard.ChannelNames.ISB_MOTOR_PWR, "Motorized Valve J3");
            TestPower(MotherBoard.ChannelNames.ISB_I2C_PWR, "Spare 1 I2C J4");
            TestPower(MotherBoard.ChannelNames.ISB_EXT1_PWR, "Spare 2 J5");
            TestPower(MotherBoard.ChannelNames.ISB_EXT2_PWR, "Spare 3 J6");
        }

        private void TestPower(MotherBoard.ChannelNames chan, String channelName)
        {
            Debug.Print(channelName + " Power Test");
            WaitForLdr0();
            Debug.Print(channelName + " ON");
            mb.EnableChannelPower(chan);
            WaitForLdr0();
            // The channel stays powered for as long as the operator takes to press LDR0 a second
            // time.
            mb.DisableChannelPower(chan);
            Debug.Print(channelName + " OFF");
        }

        private void WaitForLdr0()
        {
            Debug.Print("Press LDR0 Button to Continue... \n");
            while (!mb.Ldr0Pushed)
            {
                Thread.Sleep(100);
            }
            // Clearing the flag uses up the press; without it, the next wait would return at once
            // on the same press.
            mb.Ldr0Pushed = false;
        }


        private void Init()
        {
            mb = MotherBoard.Instance;
            mb.Enable5V();
            mb.Enable12V();
            EngrLogger.init(new StringBuilder("ISB_IO_UT"));
        }
    }
}
