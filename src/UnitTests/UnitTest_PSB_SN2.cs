/*
 * Operator-driven bench tests for the slot-1 positions, powering channels 1, 2 and 3 in turn. Each
 * test either reads an EnergyMonitorLTC2946 and then invites an overload, or opens a native serial
 * port and prints incoming bytes through PrintPortData. Init binds the MotherBoard singleton into
 * mb, and WaitForLdr0 gates each step on the LDR0 button. The 12 V and 5 V rails are raised at the
 * start of each test and dropped after the channel at the end. Nothing is asserted; the console
 * output is the result.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using CPF;
using System.IO.Ports;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace UnitTests
{
    [TestClass]
    public class UnitTest_PSB_SN2
    {
        public UnitTest_PSB_SN2() {
        }
        #region Initialization //call on each test in case motherboard accessed outside this unit test
        /// <summary>
        /// Set by Init; a test that skipped Init would fail at its first mb call with a null
        /// reference.
        /// </summary>
        private CPF.MotherBoard mb;
        private Boolean _runonce = false;
        private StringBuilder _sbTemp = new StringBuilder();

        /// <summary>
        /// Guarded by _runonce, so repeated calls from each test leave mb untouched after the
        /// first.
        /// </summary>
        void Init()
        {
            if (!this._runonce)
            {
                this.mb = CPF.MotherBoard.Instance;
                this._runonce = true;
            }
        }
        /// <summary>
        /// Lazily created receive buffer for PrintPortData, kept for the life of this object.
        /// </summary>
        private StringBuilder sb;
        #endregion
        #region Helper Functions
        /// <summary>
        /// Pauses the test until the operator presses LDR0, checking the board's flag ten times a
        /// second.
        /// </summary>
        private void WaitForLdr0()
        {
            Debug.Print("Press LDR0 Button to Continue... \n");
            while (!mb.Ldr0Pushed)
            {
                Thread.Sleep(100);
            }
            // Resets the flag after the press is seen, so each call waits for a fresh press.
            mb.Ldr0Pushed = false;
        }
        #endregion
        #region Test Functions
        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot1A()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(1);
            Debug.Print("\n\nEM Slot1A TEST");
            WaitForLdr0();

            // The monitor object is built per test with the slot's own I2C address (103, 105 or
            // 108 across slots A to C) and final argument 1.
            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 0.625, 1); 
            em.ReadCtlARegister();
            // Takes ten readings at 100 ms spacing before the operator is asked to overload.
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT1A DATA V/I:"+ VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            // After this prompt the test only waits for LDR0; it takes no readings while the
            // overload is attempted.
            Debug.Print("Please Attempt to overload the circuit (>2.5A)");
            WaitForLdr0();
            // Shutdown order is the channel first, then the 12 V rail, then the 5 V rail.
            mb.DisableChannelPower(1);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot1B()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(2);
            Debug.Print("\n\nEM Slot1B TEST");
            WaitForLdr0();

            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 1.25, 1);
            em.ReadCtlARegister();
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT1B DATA V/I:" + VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>1.25A)");
            WaitForLdr0();
            mb.DisableChannelPower(2);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot1C()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(3);
            Debug.Print("\n\nEM Slot1C TEST");
            WaitForLdr0();

            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 0.625, 1);
            em.ReadCtlARegister();
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT1C DATA V/I:" + VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>1.25A)");
            WaitForLdr0();
            mb.DisableChannelPower(3);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestNativeUartSlot1A()
        {
            Init();
            Debug.Print("\nNative UART Slot 1A Test // Connect to J2\n");
            // The first LDR0 press comes before any rail or channel is enabled.
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(1);
            //connect UART1 to J2
            SerialPort port1 = new SerialPort("COM1", 115200);
            // Subscribing before Open leaves no gap in which received data has no handler.
            port1.DataReceived += new SerialDataReceivedEventHandler(PrintPortData);
            port1.Open();
            // Slot 1A transmits msg twice around the status print; slots 1B and 1C transmit once.
            port1.Write(msg, 0, msg.Length);
            Debug.Print("Test Running...");
            port1.Write(msg, 0, msg.Length);
            WaitForLdr0();
            // The port is closed before channel 1 and the rails are switched off.
            port1.Close();
            mb.DisableChannelPower(1);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestNativeUartSlot1B()
        {
            Init();
            Debug.Print("\nNative UART Slot 1B Test // Connect to J4\n");
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(2);
            //connect UART2 to J4 (note: jumper J11 between pin 26 and pin 12)
            SerialPort port2 = new SerialPort("COM2", 115200);
            port2.DataReceived += new SerialDataReceivedEventHandler(PrintPortData);
            port2.Open();
            Debug.Print("Test Running...");
            port2.Write(msg, 0, msg.Length);
            WaitForLdr0();
            port2.Close();
            mb.DisableChannelPower(2);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestNativeUartSlot1C()
        {
            Init();
            Debug.Print("\nNative UART Slot1C Test // Connect to J4\n");
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(3);
            //connect UART2 to J4 (note: jumper J13 between pin 24 and pin 12)
            SerialPort port4 = new SerialPort("COM4", 115200);
            port4.DataReceived += new SerialDataReceivedEventHandler(PrintPortData);
            port4.Open();
            Debug.Print("Test Running...");
            port4.Write(msg, 0, msg.Length);
            WaitForLdr0();
            port4.Close();
            mb.DisableChannelPower(3);
            mb.Disable12V();
            mb.Disable5V();
        }

        /// <summary>
        /// Prints each byte as its character, cast from the int that ReadByte returns.
        /// </summary>
        public void PrintPortData(Object obj, SerialDataReceivedEventArgs e)
        {
            // The cast is to SerialPort, matching the ports the three native UART tests subscribe
            // with.
            SerialPort port = (SerialPort)obj;
            if (sb == null)
                sb = new StringBuilder();
            // Clearing per event means each print shows only the bytes waiting at that moment, not
            // a running transcript.
            sb.Clear();
            // Re-checks BytesToRead on every pass, so bytes that arrive while draining are picked
            // up in the same event.
            while (port.BytesToRead > 0)
            {
                sb.Append((char)port.ReadByte());
            }
            Debug.Print("GOT DATA: " + sb.ToString() + " [EOL]\n");
        }
        /// <summary>
        /// Ten ASCII bytes: eight for the greeting, then a line feed followed by a carriage return.
        /// </summary>
        private static readonly byte[] msg = Encoding.UTF8.GetBytes("hi there\n\r");

        void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            Byte[] buffer = new Byte[1024];
            I2CSerialPort port = (I2CSerialPort)sender;
            int n = port.Read(buffer, 0, port.BytesToRead);
            _sbTemp.Append(Encoding.UTF8.GetChars(buffer, 0, n));
            Debug.Print("Got Line: " + _sbTemp);
        }
        #endregion
    }
}
