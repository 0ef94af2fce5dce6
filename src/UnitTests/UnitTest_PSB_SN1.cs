/*
 * Bench tests for the slot-2 positions, run by an operator who presses the LDR0 button to move
 * from step to step. Each test calls Init to bind the MotherBoard singleton, brings up the 12 V
 * and 5 V rails and one channel (4, 5 or 6). It then either samples an EnergyMonitorLTC2946 and
 * asks for an overload, or opens a native SerialPort whose DataReceived events go to
 * PrintPortData. Every test ends by turning off the channel and then both rails, and results are
 * only printed, never asserted.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using CPF;
using System.IO.Ports;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Runtime.CompilerServices;

namespace UnitTests
    // USING [DEBUG YELLOW CLIP] IN CIRCUIT DEBUGGER
{
    [TestClass]
    public class UnitTest_PSB_SN1
    {
        public UnitTest_PSB_SN1() {
        }
        #region Initialization //call on each test in case motherboard accessed outside this unit test
        /// <summary>
        /// Stays null until Init runs, so WaitForLdr0 and every mb call depend on Init coming first
        /// in each test.
        /// </summary>
        private CPF.MotherBoard mb;
        private Boolean _runonce = false;
        private StringBuilder _sbTemp = new StringBuilder();

        /// <summary>
        /// The _runonce flag makes the singleton lookup happen once per object; later calls return
        /// without touching the board.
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
        /// Created on the first receive event and reused afterwards by PrintPortData.
        /// </summary>
        private StringBuilder sb;
        #endregion
        #region Helper Functions
        /// <summary>
        /// Blocks the test thread, polling every 100 ms, until the board reports a press of the
        /// LDR0 button.
        /// </summary>
        private void WaitForLdr0()
        {
            Debug.Print("Press LDR0 Button to Continue... \n");
            while (!mb.Ldr0Pushed)
            {
                Thread.Sleep(100);
            }
            // Clearing the flag consumes this press, so a press left over from an earlier step
            // cannot satisfy the next wait.
            mb.Ldr0Pushed = false;
        }
        #endregion
        #region Test Functions

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot2A()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(4);
            Debug.Print("\n\nEM Slot2A TEST");
            WaitForLdr0();

            // Constructed only after the channel is powered and the operator has pressed LDR0. The
            // final argument, 2, is the same in all three slot-2 tests, while the I2C address
            // changes per slot.
            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 1.25, 2); 
            em.ReadCtlARegister();
            // Takes ten samples 100 ms apart, about one second of readings, before the overload
            // step.
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT2A DATA V/I:"+ VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>2.5A)");
            WaitForLdr0();
            // The channel is switched off before the 12 V and 5 V rails that were enabled ahead of
            // it.
            mb.DisableChannelPower(4);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot2B()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(5);
            Debug.Print("\n\nEM Slot2B TEST");
            WaitForLdr0();

            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 0.625, 2);
            em.ReadCtlARegister();
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT2B DATA V/I:" + VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>1.25A)");
            WaitForLdr0();
            mb.DisableChannelPower(5);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot2C()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(6);
            Debug.Print("\n\nEM Slot2C TEST");
            WaitForLdr0();
            
            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 0.625, 2); 
            em.ReadCtlARegister();
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT2C DATA V/I:"+ VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>1.25A)");
            WaitForLdr0();
            mb.DisableChannelPower(6);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestNativeUartSlot2A()
        {
            // Unlike the energy monitor tests, the operator is asked to connect before any power
            // is applied; the rails and channel come up only after the first LDR0 press.
            Init();
            Debug.Print("\nNative UART Slot 2A Test // Connect to J3\n");
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(4);
            //connect UART3 to J3
            SerialPort port3 = new SerialPort("COM3", 115200);
            // The handler is attached before Open so it is already in place when the first bytes
            // arrive.
            port3.DataReceived += new SerialDataReceivedEventHandler(PrintPortData);
            port3.Open();
            // Slot 2A sends msg twice, once before and once after the status print; 2B and 2C send
            // it once.
            port3.Write(msg, 0, msg.Length);
            Debug.Print("Test Running...");
            port3.Write(msg, 0, msg.Length);
            // The port stays open, and replies keep printing through PrintPortData, until the
            // operator presses LDR0 again.
            WaitForLdr0();
            port3.Close();
            mb.DisableChannelPower(4);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestNativeUartSlot2B()
        {
            Init();
            Debug.Print("\nNative UART Slot 2B Test // Connect to J3\n");
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(5);
            //connect UART3 to J3 (note: jumper J10 between pin26 and pin11)
            SerialPort port5 = new SerialPort("COM5", 115200); //because communication is via com-bus, the actual physical uart does not matter
            port5.DataReceived += new SerialDataReceivedEventHandler(PrintPortData);
            port5.Open();
            Debug.Print("Test Running...");
            port5.Write(msg, 0, msg.Length);
            WaitForLdr0();
            port5.Close();
            mb.DisableChannelPower(5);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestNativeUartSlot2C()
        {
            Init();
            Debug.Print("\nNative UART Slot 2C Test // Connect to J4\n");
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(6);
            //connect UART3 to J4 (note: jumper J12 between pin26 and pin11)
            SerialPort port6 = new SerialPort("COM6", 115200); 
            port6.DataReceived += new SerialDataReceivedEventHandler(PrintPortData);
            port6.Open();
            Debug.Print("Test Running...");
            port6.Write(msg, 0, msg.Length);
            WaitForLdr0();
            port6.Close();
            mb.DisableChannelPower(6);
            mb.Disable12V();
            mb.Disable5V();
        }
        /// <summary>
        /// The received characters are printed, and the builder is cleared on every event.
        /// </summary>
        private void PrintPortData(Object obj, SerialDataReceivedEventArgs e)
        {
            // The sender is the SerialPort that raised the event; all three native UART tests
            // route here.
            SerialPort port = (SerialPort)obj;
            if (sb == null)
                sb = new StringBuilder();
            sb.Clear();
            // Drains every byte reported as waiting. Each byte becomes one char, so a character
            // encoded in more than one UTF-8 byte prints as several.
            while (port.BytesToRead > 0)
            {
                sb.Append((char)port.ReadByte());
            }
            Debug.Print("GOT DATA: " + sb.ToString() + " [EOL]\n");
        }
        /// <summary>
        /// Nine bytes: the eight characters of the greeting plus the line feed. They are all ASCII,
        /// so msg.Length equals the character count.
        /// </summary>
        private static readonly byte[] msg = Encoding.UTF8.GetBytes("hi there\n");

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
