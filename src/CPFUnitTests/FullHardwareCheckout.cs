/*
 * Runs a bench checkout of the float's hardware in a fixed order: motherboard rails and LED, then
 * the pump, then internal devices, then external sensors. Each step builds one of the existing
 * unit test classes and calls one of its test methods directly. Progress is shown by Debug.Print
 * lines tagged [MBD], [PMP], [INT] or [EXT], so output can be matched to a subsystem. Each check
 * depends on whatever the called test does, including its own power-up and waits.
 */
using System.Threading;
using HWModules;
using SensorModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT.IO;
using Microsoft.SPOT;

namespace CPFUnitTests
{
    class FullHardwareCheckout
    {
        /// <summary>
        /// The only public entry point. It runs the motherboard checks before the rest, and those
        /// checks end with the 5 V and 12 V rails switched off.
        /// </summary>
        public void RunAllTests()
        {
            CheckMotherBoardFunctions();
            CheckPumpSubsystem();
            CheckInternalSystems();
            CheckExternalSystems();
        }

        private void CheckExternalSystems()
        {
            Debug.Print("[EXT] TESTING CTD");
            CTDUnitTests ctdut = new CTDUnitTests();
            ctdut.TestCTD();

            Debug.Print("[EXT] TESTING FLBB");
            FLBBUnitTest flbbut = new FLBBUnitTest();
            flbbut.TestFlbb();

            Debug.Print("[EXT] TESTING OCR");
            OCR504UnitTest ocr504ut = new OCR504UnitTest();
            ocr504ut.TestOCR504();

            Debug.Print("[EXT] TESTING OPTODE");
            OptodeUnitTests optodeut = new OptodeUnitTests();
            optodeut.TestOptode();

            Debug.Print("[EXT] TESTING MSC");
            UnitTestMsc msc = new UnitTestMsc();
            msc.TestGetConfigs();
        }

        private void CheckInternalSystems()
        {
            Debug.Print("[INT] TESTING PTH");
            PTHUnitTest pthut = new PTHUnitTest();
            pthut.TestPth();

            // Testing GPS!
            Debug.Print("[INT] TESTING GPS");
            GPSUnitTests gps = new GPSUnitTests();
            gps.TestGPS();

            Debug.Print("[INT] TESTING IRIDIUM");
            UnitTestIridium iridiumut = new UnitTestIridium();
            iridiumut.TestIridiumCSQ();

            Debug.Print("[INT] TESTING BLUETOOTH");
            UnitTestBTConsole utbt = new UnitTestBTConsole();
            utbt.TestBTConsoleWrite();
        }

        /// <summary>
        /// Buoyancy is increased first and then decreased, with a 1 s pause between the two calls.
        /// </summary>
        private void CheckPumpSubsystem()
        {
            Debug.Print("[PMP] TESTING PUMP");
            PumpMotorUnitTests pumpUT = new PumpMotorUnitTests();
            Debug.Print("[PMP] INCREASING BUOYANCY");
            pumpUT.IncreaseBuoyancy();
            Thread.Sleep(1000);
            Debug.Print("[PMP] DECREASING BUOYANCY");
            pumpUT.DecreaseBuoyancy();
        }

        /// <summary>
        /// Each rail is switched on, held for 3 s and switched off before the next one is tried, so
        /// 5 V and 12 V are never on together here.
        /// </summary>
        private void CheckMotherBoardFunctions()
        {
            MotherBoard MB = MotherBoard.Instance;
            Debug.Print("[MBD] TESTING MOTHERBOARD FUNCTIONS");
            Debug.Print("[MBD] TESTING 5V ON");
            MB.Enable5V();
            Thread.Sleep(3000);

            Debug.Print("[MBD] TESTING 5V OFF");
            MB.Disable5V();

            Debug.Print("[MBD] TESTING 12V ON");
            MB.Enable12V();
            Thread.Sleep(3000);

            Debug.Print("[MBD] TESTING 12V OFF");
            MB.Disable12V();

            Debug.Print("[MBD] TESTING DEBUG LED");
            // Ten toggles is an even count, so the debug LED ends in the state it started in after
            // about 10 s.
            for (int i = 0; i < 10; i++)
            {
                MB.ToggleDebugLED();
                Thread.Sleep(1000);
            }
        }
    }
}
