/*
 * Operator-driven bench tests for the slot-3 channels 7, 8 and 9, split into energy-monitor checks
 * and checks of I2CSerialPort links. Each test binds the MotherBoard singleton through Init, waits
 * on the LDR0 button between steps, powers the 12 V and 5 V rails plus one channel, and powers
 * them down at the end. The serial tests send a greeting ten times and feed every reply through
 * port_DataReceived into one StringBuilder shared by the whole object.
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
    public class UnitTest_PSB_SN3
    {
        public UnitTest_PSB_SN3() {
        }
        #region Initialization //call on each test in case motherboard accessed outside this unit test
        /// <summary>
        /// Null until Init is first called; every test here calls Init before touching it.
        /// </summary>
        private CPF.MotherBoard mb;
        private Boolean _runonce = false;
        /// <summary>
        /// Skips the singleton lookup once _runonce is set, so it does nothing after the first test
        /// on this object.
        /// </summary>
        void Init()
        {
            if (!this._runonce)
            {
                this.mb = CPF.MotherBoard.Instance;
                this._runonce = true;
            }
        }
        #endregion
        #region Helper Functions
        /// <summary>
        /// Sleeps in 100 ms steps until mb.Ldr0Pushed is set, then clears the flag so the next call
        /// needs a new press.
        /// </summary>
        private void WaitForLdr0()
        {
            Debug.Print("Press LDR0 Button to Continue... \n");
            while (!mb.Ldr0Pushed)
            {
                Thread.Sleep(100);
            }
            mb.Ldr0Pushed = false;
        }
        #endregion
        #region Test Functions
        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot3A()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(7);
            Debug.Print("\n\nEM Slot3A TEST");
            WaitForLdr0();

            // Slot 3A's monitor uses I2C address 103; 3B and 3C use 105 and 108, all with final
            // argument 3.
            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 0.625, 3); 
            em.ReadCtlARegister();
            // Takes ten getVandI readings, 100 ms apart, and prints them before the overload
            // prompt.
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT3A DATA V/I:"+ VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>2.5A)");
            WaitForLdr0();
            // The channel is cut before the 12 V and 5 V rails, as in the other two energy tests
            // here.
            mb.DisableChannelPower(7);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot3B()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(8);
            Debug.Print("\n\nEM Slot3B TEST");
            WaitForLdr0();

            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 0.625, 3);
            em.ReadCtlARegister();
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT3B DATA V/I:" + VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>1.25A)");
            WaitForLdr0();
            mb.DisableChannelPower(8);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot3C()
        {
            Init();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(9);
            Debug.Print("\n\nEM Slot3C TEST");
            WaitForLdr0();

            EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.Power12P, 0.0058650, 0.625, 3);
            em.ReadCtlARegister();
            for (int i = 0; i < 10; i++)
            {
                CPF.EnergyMonitorLTC2946.EM_VandI VandI = em.getVandI();
                Debug.Print("SLOT3C DATA V/I:" + VandI.voltage + " / " + VandI.current);
                Thread.Sleep(100);
            }
            Debug.Print("Please Attempt to overload the circuit (>1.25A)");
            WaitForLdr0();
            mb.DisableChannelPower(9);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestI2CSerialPortSlot3A()
        {
            Init();
            Debug.Print("\nI2C UART Slot3A Test // Connect to J3\n");
            // Power stays off until the operator has pressed LDR0 for the J3 connection.
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(7);
            // The port name follows the channel number (COM7 with channel 7, COM8 with 8, COM9
            // with 9). All three run at 9600 baud, 8 data bits, no parity and one stop bit.
            I2CSerialPort port7 = new I2CSerialPort("COM7", 9600, 8, Parity.None, StopBits.One);
            // Attached before Open; every slot-3 port shares port_DataReceived and so the same
            // _sbTemp.
            port7.DataReceived += new UartDataReceivedEventHandler(port_DataReceived);
            port7.Open();
            // Fifteen bytes: thirteen characters of text followed by a carriage return and a line
            // feed.
            byte[] b = Encoding.UTF8.GetBytes("Hello Port 3A\r\n");
            Debug.Print("Transmitting message on port, please type a message back.");
            // Ten sends one second apart give the operator about ten seconds of greetings to
            // answer before the LDR0 wait.
            for (int i = 0; i < 10; ++i)
            {
                port7.Write(b, 0, b.Length);
                Thread.Sleep(1000);
            }
            WaitForLdr0();
            // The port is closed before channel 7 and the rails are turned off.
            port7.Close();
            mb.DisableChannelPower(7);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestI2CSerialPortSlot3B()
        {
            Init();
            Debug.Print("\nI2C UART Slot3B Test // Connect to J4\n");
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(8);
            I2CSerialPort port8 = new I2CSerialPort("COM8", 9600, 8, Parity.None, StopBits.One);
            port8.DataReceived += new UartDataReceivedEventHandler(port_DataReceived);
            port8.Open();
            byte[] b = Encoding.UTF8.GetBytes("Hello Port 3B\r\n");
            Debug.Print("Transmitting message on port, please type a message back.");
            for (int i = 0; i < 10; ++i)
            {
                port8.Write(b, 0, b.Length);
                Thread.Sleep(1000);
            }
            WaitForLdr0();
            port8.Close();
            mb.DisableChannelPower(8);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestI2CSerialPortSlot3C()
        {
            Init();
            Debug.Print("\nI2C UART Slot3C Test // Connect to J5\n");
            WaitForLdr0();
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(9);
            I2CSerialPort port9 = new I2CSerialPort("COM9", 9600, 8, Parity.None, StopBits.One);
            port9.DataReceived += new UartDataReceivedEventHandler(port_DataReceived);
            port9.Open();
            byte[] b = Encoding.UTF8.GetBytes("Hello Port 3c\r\n");
            Debug.Print("Transmitting message on port, please type a message back.");
            for (int i = 0; i < 10; ++i)
            {
                port9.Write(b, 0, b.Length);
                Thread.Sleep(1000);
            }
            WaitForLdr0();
            port9.Close();
            mb.DisableChannelPower(9);
            mb.Disable12V();
            mb.Disable5V();
        }

        void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            Byte[] buffer = new Byte[1024];
            // The cast assumes the sender is an I2CSerialPort, which holds for the three tests
            // here.
            I2CSerialPort port = (I2CSerialPort)sender;
            // Reads only the bytes reported as waiting, so the 1024-byte buffer bounds a single
            // event, and decodes only those.
            int n = port.Read(buffer, 0, port.BytesToRead);
            // Appended text is never cleared, so each print shows everything received on this
            // object so far, across ports and tests; for example, replies of "ab" then "cd" print
            // "ab" and then "abcd".
            _sbTemp.Append(Encoding.UTF8.GetChars(buffer, 0, n));
            Debug.Print("Got Line: " + _sbTemp);
        }
        /// <summary>
        /// Shared by all three I2C serial tests through port_DataReceived for the lifetime of the
        /// object.
        /// </summary>
        private StringBuilder _sbTemp = new StringBuilder();
        #endregion
    }
}
