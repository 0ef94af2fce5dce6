/*
 * Hand-run hardware checks for the power switch board: each test switches power through the shared
 * MotherBoard object, exercises a device on the powered channel for a fixed number of rounds, then
 * turns power off again. Setup turns on the 12V and 5V rails before channel power, and teardown
 * runs in reverse; the I2C UART and serial port tests switch only a channel. Energy monitor tests
 * print voltage and current from EnergyMonitorLTC2946 objects, the bridge tests read i2c_buffer
 * each second and the 1C and 3C ones also send a text line, and the serial port test prints
 * received text gathered in a shared StringBuilder. Nothing is asserted, so results are judged
 * from debug output and the debug LED.
 */
using System;
using System.Text;
using System.Threading;
using System.IO.Ports;
using Microsoft.VisualStudio.TestTools.UnitTesting;

using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Hardware;

using CPF;

namespace UnitTests
{
    [TestClass]
    public class UnitTest_PowerSwitchBoard
    {
        /// <summary>
        /// Set by the first Init call on this test object and stays true for the object's life.
        /// </summary>
        bool _runonce = false;
        /// <summary>
        /// One-time setup guard: as shown it only flips _runonce, so the first call and every later
        /// call have the same visible effect.
        /// </summary>
        void Init()
        {
            if (_runonce) return;
            _runonce = true;
        }

        [TestMethod]
        public void TestSwitchPowerOnAllPorts()
        {
            MotherBoard mb = MotherBoard.Instance;

            /*
             * according to the specification of the CPF/M1 spec.
             * SLOT 1    A     CH = 1 : INA219 ADDR = 0X40
		                      PLD OUTPUT = 000
	                      B     CH = 2 : INA219 ADDR = 0X41
		                      PLD OUTPUT = 001
	                      C     CH = 3 : INA219 ADDR = 0X44
		                      PLD OUTPUT = 010

              */

            Init();

            // Both supply rails go on before any channel is switched, and go off only after every
            // channel here is off again.
            mb.Enable12V();
            mb.Enable5V();

            Debug.Print("TESTING CH 1 SLOT 1 PORT A\n");
            mb.EnableChannelPower(1); // always do this
            // Toggling, holding one second and toggling back gives a one-second LED blink while
            // channel 1 is powered.
            mb.ToggleDebugLED();
            Thread.Sleep(1000);
            mb.ToggleDebugLED();

            // Each channel is turned off before the next one is turned on, so only one of the
            // three is powered at a time.
            mb.DisableChannelPower(1);


            Debug.Print("TESTING CH2 SLOT 1 PORT B\n");
            mb.EnableChannelPower(2); // always do this
            mb.ToggleDebugLED();
            Thread.Sleep(1000);
            mb.ToggleDebugLED();

            mb.DisableChannelPower(2);

            Debug.Print("TESTING CH3 SLOT 1 PORT C\n");
            mb.EnableChannelPower(3); // always do this
            mb.ToggleDebugLED();
            Thread.Sleep(1000);
            mb.ToggleDebugLED();

            mb.DisableChannelPower(3);

            // An extra blink after all three channels are off marks the end of the sequence before
            // the rails drop.
            mb.ToggleDebugLED();
            Thread.Sleep(1000);
            mb.ToggleDebugLED();

            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorSlot1A()
        {
            Init();

            // With the pre-decrement test below, a start of 10 gives nine reads: count goes 9 down
            // to 1 and the loop stops at 0.
            int count = 10;
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(1); // always do this

            // Arguments are I2C address 103 at 400 kHz, the ADIN2 voltage input, two numeric
            // constants shared by every monitor in this file, and a final integer set to 1 or 3
            // across these tests.
            EnergyMonitorLTC2946 emslot1a = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2 ,
                0.005865, 0.625, 1);

            EnergyMonitorLTC2946 emslot1b = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2,
                0.005865, 0.625, 3);

            while (--count > 0)
            {
                // getVandI returns an EM_VandI whose voltage and current are printed as "V / I";
                // the 100 ms sleep spaces the nine samples about a tenth of a second apart.
                EnergyMonitorLTC2946.EM_VandI temp = emslot1a.getVandI();
                Debug.Print("SLOT1A DATA V/I:" + temp.voltage + " / " + temp.current);
                Thread.Sleep(100);
            }

            // Teardown mirrors setup: the channel goes off first, then the 12V and 5V rails.
            mb.DisableChannelPower(1); // always do this
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorSlot1B()
        {
            Init();

            // The monitor is built before channel 2 is powered; its first register read,
            // ReadCtlARegister below, comes only after power is on.
            EnergyMonitorLTC2946 emslot1b = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2,
                0.005865, 0.625, 1);

            int count = 10;
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(2); // always do this
            // The control A register is read once, after channel power and before the sampling
            // loop.
            emslot1b.ReadCtlARegister();

            while (--count > 0)
            {
                EnergyMonitorLTC2946.EM_VandI temp = emslot1b.getVandI();
                Debug.Print("SLOT1B DATA V/I:" + temp.voltage + " / " + temp.current);
                Thread.Sleep(100);
            }

            mb.DisableChannelPower(2); // always do this
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorSlot1C()
        {
            Init();

            // Same settings as the slot 1B monitor except I2C address 108; this test pairs it with
            // channel 3.
            EnergyMonitorLTC2946 emslot1c = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2,
                0.005865, 0.625, 1);

            int count = 10;
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(3); // always do this
            emslot1c.ReadCtlARegister();

            while (--count > 0)
            {
                EnergyMonitorLTC2946.EM_VandI temp = emslot1c.getVandI();
                Debug.Print("SLOT1C DATA V/I:" + temp.voltage + " / " + temp.current);
                Thread.Sleep(100);
            }

            mb.DisableChannelPower(3); // always do this
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorSlot1All()
        {

            Init();

            // The three slot monitors at addresses 103, 105 and 108 differ only by address.
            EnergyMonitorLTC2946 emslot1a = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2,
                0.005865, 0.625, 1);

            EnergyMonitorLTC2946 emslot1b = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2,
                0.005865, 0.625, 1);

            EnergyMonitorLTC2946 emslot1c = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2,
                0.005865, 0.625, 1);

            int count = 10;

            // The fourth monitor at address 111 is labelled BATT in the output and is the only one
            // in this test given 3 as its last argument.
            I2CDevice.Configuration can = new I2CDevice.Configuration(111, 400);
            EnergyMonitorLTC2946 emslot1d = new EnergyMonitorLTC2946(
                 can, EnergyMonitorLTC2946.VoltageSource.KX_EM_CTL_A_ADIN2,
                 0.005865, 0.625, 3);


            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            // All three channels stay on together for the whole loop, unlike the switch test,
            // which powers one at a time.
            mb.EnableChannelPower(1);
            mb.EnableChannelPower(2);
            mb.EnableChannelPower(3);

            // There is no sleep here, so each of the nine rounds reads the four monitors back to
            // back in the order A, B, battery, C.
            while (--count > 0)
            {
                EnergyMonitorLTC2946.EM_VandI temp = emslot1a.getVandI();
                Debug.Print("SLOT1A DATA V/I:" + temp.voltage + " / " + temp.current);
                temp = emslot1b.getVandI();
                Debug.Print("SLOT1B DATA V/I:" + temp.voltage + " / " + temp.current);
                temp = emslot1d.getVandI();
                Debug.Print("BATT DATA V/I:" + temp.voltage + " / " + temp.current);
                temp = emslot1c.getVandI();
                Debug.Print("SLOT1C DATA V/I:" + temp.voltage + " / " + temp.current);
            }

            // Channels go off before the rails, the reverse of setup.
            mb.DisableChannelPower(1);
            mb.DisableChannelPower(2);
            mb.DisableChannelPower(3);
            mb.Disable12V();
            mb.Disable5V();
        }



        [TestMethod]
        public void TestI2CUartSlot1A()
        {
            Init();

            MotherBoard mb = MotherBoard.Instance;
            // Only the channel is switched in the bridge tests; the 12V and 5V rails are left in
            // whatever state they were in.
            mb.EnableChannelPower(1);

            // SLOT1_A  STK1
            I2CUartBridge bridge = new I2CUartBridge(
                new I2CDevice.Configuration(48, 400), 3, 19200, Parity.None, 8, StopBits.One);

            // Post-increment from 0 runs the loop ten times, about one round per second.
            int count = 0;
            while (count++ < 10)
            {
                byte[] rx = bridge.i2c_buffer;
                Thread.Sleep(1000);
            }
            mb.DisableChannelPower(1);

        }
        [TestMethod]
        public void TestI2CUartSlot1B()
        {
            Init();

            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(2);

            // SLOT1_B  STK2
            I2CUartBridge bridge = new I2CUartBridge(
                new I2CDevice.Configuration(49, 400), 3, 19200, Parity.None, 8, StopBits.One);

            int count = 0;
            while (count++ < 10)
            {
                byte[] rx = bridge.i2c_buffer;
                Thread.Sleep(1000);
            }

            mb.DisableChannelPower(2);

        }
        [TestMethod]
        public void TestI2CUartSlot1C()
        {
            Init();

            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(3);

            // SLOT1_C  STK3
            I2CUartBridge bridge = new I2CUartBridge(
                new I2CDevice.Configuration(52, 400), 1, 19200, Parity.None, 8, StopBits.One);

            int count = 0;
            while (count++ < 10)
            {
                byte[] rx = bridge.i2c_buffer;

                // The text is encoded as UTF-8 each round and sent with i2cprint, passing its full
                // byte length and 0 as the last argument.
                byte[] buffer = Encoding.UTF8.GetBytes("hello world\n\r");
                bridge.i2cprint(buffer, buffer.Length, 0);

                Thread.Sleep(1000);
            }

            mb.DisableChannelPower(3);

        }

        [TestMethod]
        public void TestI2CUartSlot3C()
        {
            Init();

            MotherBoard mb = MotherBoard.Instance;
            // Channel 9 powers this device; the bridge below uses address 52 like the slot 1C
            // test, but with 3 instead of 1 as the argument after the configuration.
            mb.EnableChannelPower(9);

            // cables DCA_CH9 ; STK9; I2C_DEV 8 uart 1
            I2CUartBridge bridge = new I2CUartBridge(
                new I2CDevice.Configuration(52, 400), 3, 19200, Parity.None, 8, StopBits.One);

            int count = 0;
            // Runs 100 rounds, about 100 seconds at one line per second.
            while (count++ < 100)
            {
                byte[] rx = bridge.i2c_buffer;

                byte[] buffer = Encoding.UTF8.GetBytes("hello world\n\r");
                bridge.i2cprint(buffer, buffer.Length, 0);

                Thread.Sleep(1000);
            }

            mb.DisableChannelPower(9);

        }

        [TestMethod]
        public void TestI2CSerialPortSlot3C()
        {
            Init();

            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(9);

            // Opened as COM9 at 9600 baud, 8 data bits, no parity and one stop bit, after channel
            // 9 is powered; the handler is attached before Open so events raised once the port
            // opens reach it.
            I2CSerialPort port = new I2CSerialPort("COM9", 9600, 8, Parity.None, StopBits.One);
            port.DataReceived += new UartDataReceivedEventHandler(port_DataReceived);
            port.Open();

            // Pre-decrement from 30 gives 29 writes, one per second.
            int count = 30;
            byte[] buffer = Encoding.UTF8.GetBytes("Hello Port 3c\r\n");


            while (--count > 0)
            {
                port.Write(buffer, 0, buffer.Length);
                Thread.Sleep(1000);
            }

            // A new delegate wrapping the same method on the same object compares equal to the one
            // added earlier, so this removes that handler.
            port.DataReceived -= new UartDataReceivedEventHandler(port_DataReceived);
            // The port is closed before channel power is removed.
            port.Close();
            mb.DisableChannelPower(9);
        }

        /// <summary>
        /// Holds all text received by this test object; it is never cleared, so each print repeats
        /// everything received so far.
        /// </summary>
        StringBuilder _sbTemp = new StringBuilder();

        /// <summary>
        /// Runs on each DataReceived event: it reads BytesToRead bytes, decodes the n bytes
        /// actually returned as UTF-8 and appends them, so receiving "ab" and then "cd" prints "Got
        /// Line: ab" and then "Got Line: abcd".
        /// </summary>
        void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            // Reads more than 1024 pending bytes would overflow this buffer; only the bytes read
            // are decoded into the text.
            byte[] b = new byte[1024];
            // The cast means this handler expects to be attached only to I2CSerialPort instances.
            I2CSerialPort port = (I2CSerialPort)sender;
            int n = port.Read(b, 0, port.BytesToRead);
            _sbTemp.Append(Encoding.UTF8.GetChars(b, 0, n));
            Debug.Print("Got Line: " + _sbTemp.ToString());
        }

    }
}
