/*
 * Reads the board's pressure, temperature and humidity sensor every five seconds with no end. Init
 * switches on the 12 V and 5 V rails once per instance, before the PTHSensor singleton is fetched.
 * Each pass builds one tab-separated line that starts with "$" and holds the date, the time to
 * milliseconds and the three labelled readings. The line is printed to debug and sent through
 * EngrLogger.BTSendLine.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Microsoft.SPOT;
using HWModules;
using SensorModules;
using System.Text;


namespace CPFUnitTests
{
    [TestClass]
    class UnitTest_BoschPTH
    {
        BTConsole bt;

        bool _runOnce = false;

        public void UniTest_BoschPTH()
        {
        }

        [TestMethod]
        public void TestRunForever()
        {
            StringBuilder sb = new StringBuilder(128);
            DateTime dt;
            char tab = '\t';
            this.Init();
            PTHSensor  pthsensor = PTHSensor.Instance;

            // The loop has no exit, so this test runs until it is stopped.
            while(true)
            {
                dt = DateTime.Now;
                // One builder is reused for every pass; Clear empties it before the next line is
                // built.
                sb.Clear();
                sb.Append("$");
                sb.Append(tab);
                sb.Append(dt.ToString("dd-MMM-yyyy"));
                sb.Append(tab);
                sb.Append(dt.ToString("HH:mm:ss.fff"));
                sb.Append(tab);
                sb.Append("PRESSURE (mBar):");
                sb.Append(tab);
                sb.Append(pthsensor.ReadPressure());
                sb.Append(tab);       
                sb.Append("TEMPERATURE (C):");
                sb.Append(tab);
                sb.Append(pthsensor.ReadTemperature());
                sb.Append(tab);
                sb.Append("HUMIDITY (%RH):");
                sb.Append(tab);
                sb.Append(pthsensor.ReadHumidity());
                sb.AppendLine("");
                
                Debug.Print( sb.ToString());
                EngrLogger.BTSendLine(sb);
                System.Threading.Thread.Sleep(5000);
            }
        }

        private void Init()
        {
            if (_runOnce) return;
            _runOnce = true;
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
        }

    }
}
