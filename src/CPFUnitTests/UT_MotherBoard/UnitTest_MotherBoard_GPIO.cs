/*
 * Bench tests for motherboard outputs. Each test gets the MotherBoard or LheBoard singleton,
 * drives an output and sleeps so an operator can watch or measure it. Most tests then switch the
 * output back off. Nothing is asserted; results are judged from the hardware and the debug prints.
 */
using HWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using SWModules;

namespace CPFUnitTests.UT_MotherBoard
{
    [TestClass]
    public class UnitTest_MotherBoard_GPIO
    {
        public UnitTest_MotherBoard_GPIO()
        {
        }
        [TestMethod]
        public void TestBlinkDebugLED()
        {
            Microsoft.SPOT.Debug.Print("Unit Test Blink Debug LED.");
            MotherBoard my = MotherBoard.Instance;

            int count = 10;
            // The pre-decrement test with count 10 runs nine passes, so the LED ends in the
            // opposite state from where it started.
            while (--count > 0)
            {
                my.ToggleDebugLED();
                System.Threading.Thread.Sleep(1000);
            }
        }

        [TestMethod]
        public void Test12VControl()
        {
            Microsoft.SPOT.Debug.Print("Unit Test 12V Controller.");
            MotherBoard logic = MotherBoard.Instance;

            Microsoft.SPOT.Debug.Print("Enabling 12V...");
            // Twelve volts stay on for ten seconds for measurement, then are switched off.
            logic.Enable12V();
            System.Threading.Thread.Sleep(10000);

            Microsoft.SPOT.Debug.Print("Disabling 12V...");
            logic.Disable12V();
        }

        [TestMethod]
        public void Test5VControl()
        {
            Microsoft.SPOT.Debug.Print("Unit Test 5V Controller.");
            MotherBoard m = MotherBoard.Instance;

            Microsoft.SPOT.Debug.Print("Enabling 5V...");
            m.Enable5V();
            System.Threading.Thread.Sleep(10000);

            Microsoft.SPOT.Debug.Print("Disabling 5V...");
            m.Disable5V();
        }

        [TestMethod]
        public void TestPumpEnable()
        {
            Microsoft.SPOT.Debug.Print("Unit Test Pump Enable");

            Microsoft.SPOT.Debug.Print("Enabling Pump");
            LheBoard pump = LheBoard.Instance;
            // True powers the pump and false removes power, ten seconds apart.
            pump.EnablePumpPower(true);
            System.Threading.Thread.Sleep(10000);

            Microsoft.SPOT.Debug.Print("Disabling Pump");
            pump.EnablePumpPower(false);
        }

        [TestMethod]
        public void TestChannelPowerIO()
        {
            Microsoft.SPOT.Debug.Print("Unit Test Power IO");
            MotherBoard logic = MotherBoard.Instance;

            // Channels 1 through 15 are each powered for five seconds in turn; the one-second LED
            // toggle on and back marks the gap between channels.
            for (int i = 1; i < 16; i++)
            {
                Microsoft.SPOT.Debug.Print("Enabling Channel: " + i.ToString());
                logic.EnableChannelPower(i);
                System.Threading.Thread.Sleep(5000);

                Microsoft.SPOT.Debug.Print("Disabling Channel: " + i.ToString());
                logic.DisableChannelPower(i);

                logic.ToggleDebugLED();
                System.Threading.Thread.Sleep(1000);
                logic.ToggleDebugLED();
            }
        }

        [TestMethod]
        public void TestChannelFaultInputs()
        {
            MotherBoard m = MotherBoard.Instance;
            Microsoft.SPOT.Debug.Print("You have 30 Seconds to pull faults low");

            // This method reads no inputs itself; it only holds the test open for thirty seconds
            // while faults are applied.
            System.Threading.Thread.Sleep(30000);

            Microsoft.SPOT.Debug.Print("Test Complete");
        }

    }
}
