/*
 * Exercises the motherboard's outputs by hand through the MotherBoard singleton, with progress
 * reported through Debug.Print. Most tests turn one output on, hold it for a fixed delay so it can
 * be observed or measured, and turn it off again; the LED test toggles instead, and the fault test
 * only waits. No test asserts anything, so a pass means only that the calls returned.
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
    public class UnitTest_MotherBoard_GPIO
    {
        public UnitTest_MotherBoard_GPIO() {
        }
        #region Test Functions
        [TestMethod]
        public void TestBlinkDebugLED()
        {
            Debug.Print("Unit Test Blink Debug LED.");
            MotherBoard mb = MotherBoard.Instance;
            Int32 i = 10;
            // Runs nine toggles (i = 9 down to 1), one second apart; with an odd count the LED
            // ends in the opposite state from where it started.
            while (--i > 0)
            {
                mb.ToggleDebugLED();
                Thread.Sleep(1000);
            }
        }

        [TestMethod]
        public void Test12VControl()
        {
            Debug.Print("Unit Test 12V Controller.");
            MotherBoard mb = MotherBoard.Instance;
            Debug.Print("Enabling 12V...");
            mb.Enable12V();
            Thread.Sleep(10000);
            Debug.Print("Disabling 12V...");
            mb.Disable12V();
        }

        [TestMethod]
        public void Test5VControl()
        {
            Debug.Print("Unit Test 5V Controller.");
            MotherBoard mb = MotherBoard.Instance;
            Debug.Print("Enabling 5V...");
            mb.Enable5V();
            Thread.Sleep(10000);
            Debug.Print("Disabling 5V...");
            mb.Disable5V();
        }

        [TestMethod]
        public void TestPumpEnable()
        {
            Debug.Print("Unit Test Pump Enable");
            MotherBoard mb = MotherBoard.Instance;
            Debug.Print("Enabling Pump");
            mb.EnablePump();
            Thread.Sleep(10000);
            Debug.Print("Disabling Pump");
            mb.DisablePump();
        }

        [TestMethod]
        public void TestChannelPowerIO()
        {
            Debug.Print("Unit Test Power IO");
            MotherBoard mb = MotherBoard.Instance;
            // Covers channels 1 to 15. Each gets 5 s of power, then two LED toggles 1 s apart mark
            // the move to the next channel and leave the LED as it was, so the full sweep takes
            // about 90 s.
            for (int i = 1; i < 16; i++)
            {
                Debug.Print("Enabling Channel: " + i);
                mb.EnableChannelPower(i);
                Thread.Sleep(5000);
                Debug.Print("Disabling Channel: " + i);
                mb.DisableChannelPower(i);
                mb.ToggleDebugLED();
                Thread.Sleep(1000);
                mb.ToggleDebugLED();
            }
        }

        [TestMethod]
        public void TestChannelFaultInputs()
        {
            // Only obtains the board and waits; this method itself reads no fault input.
            MotherBoard mb = MotherBoard.Instance;
            Debug.Print("You have 30 Seconds to pull faults low");
            Thread.Sleep(30000);
            Debug.Print("Test Complete");
        }
        #endregion
    }
}
