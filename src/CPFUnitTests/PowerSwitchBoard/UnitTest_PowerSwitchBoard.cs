/*
 * Runs bench checks against live motherboard hardware and prints results to the debug output
 * instead of asserting. The checks cover switched power channels, energy-monitor voltage and
 * current readings, I2C UART bridge traffic and an I2C serial port. Each test gets the MotherBoard
 * singleton and enables power before touching a device. It switches that power off again at the
 * end, so tests can run one after another from a known state. The energy-monitor tests also raise
 * the 12 V and 5 V rails. The UART and serial-port tests enable only the switched channel.
 * Received serial text builds up in one shared StringBuilder for the test instance.
 */
using System;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Text;
using SWModules;
using HWModules;

namespace CPFUnitTests.PowerSwitchBoard
{

    [TestClass]
    public class UnitTest_PowerSwitchBoard
    {
        /// <summary>
        /// Set true by the first Init call and never cleared, so anything added inside Init's
        /// if-block runs once per test-class instance.
        /// </summary>
        private bool _runonce = false;

        private void Init()
        {
            if (!_runonce)
            {
                _runonce = true;
            }
        }

        [TestMethod]
        public void TestSwitchPowerOnAllPorts()
        {
            MotherBoard mb = MotherBoard.Instance;
            Init();
            // Both rails are raised before any switched channel and dropped only after every
            // channel is off again at the end of the test.
            mb.Enable12V();
            mb.Enable5V();
            Debug.Print("TESTING CH 1 SLOT 1 PORT A\n");
            // Channels are exercised one at a time, with each disabled before the next is enabled,
            // so only one switched output is live at any moment.
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            // The LED changes state for the one second the channel is on and is then restored,
            // giving a visible marker for each channel step.
            mb.ToggleDebugLED();
            Thread.Sleep(1000);
            mb.ToggleDebugLED();
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            Debug.Print("TESTING CH2 SLOT 1 PORT B\n");
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            mb.ToggleDebugLED();
            Thread.Sleep(1000);
            mb.ToggleDebugLED();
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            Debug.Print("TESTING CH3 SLOT 1 PORT C\n");
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
            mb.ToggleDebugLED();
            Thread.Sleep(1000);
            mb.ToggleDebugLED();
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
            // This last blink happens with all three channels off, marking the end of the sequence
            // before the rails are dropped.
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
            int lct;

            lct = 10;
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            // The I2C configuration is the 7-bit address and the bus clock in kHz, here 400. Slots
            // A, B and C are reached at addresses 103, 105 and 108, and the battery monitor at
            // 111.
            EnergyMonitorLTC2946 mux1 = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(103, 400),
                EnergyMonitorLTC2946.VoltageSource.ADIN,
                .005865, .625,
                EnergyMonitorLTC2946.MUX_CHANNELS.eIN);

            EnergyMonitorLTC2946 mux3 = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(103, 400),
                EnergyMonitorLTC2946.VoltageSource.ADIN,
                .005865, .625,
                EnergyMonitorLTC2946.MUX_CHANNELS.eBATT);
            // Pre-decrement means lct goes 9, 8 … 1 inside the loop, so starting from 10 gives
            // nine readings about 100 ms apart.
            while (--lct > 0)
            {
                // Each call returns one EM_VandI snapshot whose volts and amps fields are printed
                // together.
                EnergyMonitorLTC2946.EM_VandI vi = mux1.getVandI();
                Debug.Print("SLOT1A DATA V/I:" + vi.volts.ToString() + " / " + vi.amps.ToString());
                Thread.Sleep(100);
            }
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestEnergyMonitorSlot1B()
        {
            Init();
            // The monitor object is constructed before the channel is powered; only
            // ReadCtlARegister and getVandI run after EnableChannelPower.
            EnergyMonitorLTC2946 mux2 = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(105, 400),
                EnergyMonitorLTC2946.VoltageSource.ADIN,
                .005865, 
                .625,
                EnergyMonitorLTC2946.MUX_CHANNELS.eIN );
            int lct = 10;
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            // Called once after power-up and before the polling loop starts.
            mux2.ReadCtlARegister();
            while (--lct > 0)
            {
                EnergyMonitorLTC2946.EM_VandI vi = mux2.getVandI();
                Debug.Print("SLOT1B DATA V/I:" + vi.volts.ToString() + " / " + vi.amps.ToString());
                Thread.Sleep(100);
            }
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            mb.Disable12V();
            mb.Disable5V();
        }

       [TestMethod]
        public void TestEnergyMonitorSlot1C()
        {
            Init();
            EnergyMonitorLTC2946 mux1 = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(108, 400), 
                EnergyMonitorLTC2946.VoltageSource.ADIN, 
                .005865, .625, 
                EnergyMonitorLTC2946.MUX_CHANNELS.eIN);
            int lct = 10;
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
            mux1.ReadCtlARegister();
            while (--lct > 0)
            {
                EnergyMonitorLTC2946.EM_VandI vi = mux1.getVandI();
                Debug.Print("SLOT1C DATA V/I:" + vi.volts.ToString() + " / " + vi.amps.ToString());
                Thread.Sleep(100);
            }
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
            mb.Disable12V();
            mb.Disable5V();
        }       

       [TestMethod]
        public void TestEnergyMonitorSlot1All()
        {
            Init();
            // Three slot monitors on the eIN mux channel and one battery monitor on eBATT are
            // built with the same voltage source and the same two numeric arguments, differing
            // only in address and channel.
            EnergyMonitorLTC2946 mux1 = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(103, 400), 
                EnergyMonitorLTC2946.VoltageSource.ADIN, 
                .005865, 
                .625, 
                EnergyMonitorLTC2946.MUX_CHANNELS.eIN );
            EnergyMonitorLTC2946 mux2 = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(105, 400), 
                EnergyMonitorLTC2946.VoltageSource.ADIN, 
                .005865, 
                .625, 
                EnergyMonitorLTC2946.MUX_CHANNELS.eIN);
            EnergyMonitorLTC2946 mux3 = new EnergyMonitorLTC2946(
                new I2CDevice.Configuration(108, 400), 
                EnergyMonitorLTC2946.VoltageSource.ADIN, 
                .005865, 
                .625, 
                EnergyMonitorLTC2946.MUX_CHANNELS.eIN);
            int lct = 10;
            I2CDevice.Configuration batt_EM = new I2CDevice.Configuration(111, 400);
            EnergyMonitorLTC2946 mux4 = new EnergyMonitorLTC2946(batt_EM,
                EnergyMonitorLTC2946.VoltageSource.ADIN, 
                .005865, 
                .625,
                EnergyMonitorLTC2946.MUX_CHANNELS.eBATT);
            MotherBoard mb = MotherBoard.Instance;
            mb.Enable12V();
            mb.Enable5V();
            // All three channels are on together here, so the readings show the slots loaded at
            // the same time.
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
            // Nine passes (lct 9 down to 1) with no sleep, each reading slot A, slot B, the
            // battery and slot C in that order.
            while (--lct > 0)
            {
                EnergyMonitorLTC2946.EM_VandI vi = mux1.getVandI();
                Debug.Print("SLOT1A DATA V/I:" + vi.volts.ToString() + " / " + vi.amps.ToString());
                vi = mux2.getVandI();
                Debug.Print("SLOT1B DATA V/I:" + vi.volts.ToString() + " / " + vi.amps.ToString());
                vi = mux4.getVandI();
                Debug.Print("BATT DATA V/I:" + vi.volts.ToString() + " / " + vi.amps.ToString());
                vi = mux3.getVandI();
                Debug.Print("SLOT1C DATA V/I:" + vi.volts.ToString() + " / " + vi.amps.ToString());
            }
            // Channels go off before the rails, the reverse of the power-up order above.
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
            mb.Disable12V();
            mb.Disable5V();
        }

        [TestMethod]
        public void TestI2CUartSlot1A()
        {
            Init();
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            // Slots 1A and 1B differ only in bridge address (48, 49) and switched channel. The
            // UART settings are 19200 baud, no parity, 8 data bits, one stop bit.
            I2CUartBridge mux = new I2CUartBridge(
                new I2CDevice.Configuration(48, 400),
                (int) PB_Channel.eCOM4, 
                19200, 
                System.IO.Ports.Parity.None, 
                8, 
                System.IO.Ports.StopBits.One);
            int lct = 0;
            // Post-increment compares before incrementing, so lct values 0 through 9 pass and the
            // loop runs ten times, one second apart.
            while (lct++ < 10)
            {
                // Reads the bridge's i2c_buffer each pass.
                byte[] result = mux.i2c_buffer;
                Thread.Sleep(1000);
            }
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);

        }

        [TestMethod]
        public void TestI2CUartSlot1B()
        {
            Init();
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            I2CUartBridge mux = new I2CUartBridge(
                new I2CDevice.Configuration(49, 400),
                (int)PB_Channel.eCOM4, 
                19200, 
                System.IO.Ports.Parity.None, 
                8,
                System.IO.Ports.StopBits.One);
            int lct = 0;
            while (lct++ < 10)
            {
                byte[] result = mux.i2c_buffer;
                Thread.Sleep(1000);
            }
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);

        }

        [TestMethod]
        public void TestI2CUartSlot1C()
        {
            Init();
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
            // Slot 1C uses bridge address 52 and passes Linear_Channel.eCOM2 directly where the
            // other slots cast PB_Channel.eCOM4 to int.
            I2CUartBridge mux1C = new I2CUartBridge(
                new I2CDevice.Configuration(52, 400),
                Linear_Channel.eCOM2, 
                19200, 
                System.IO.Ports.Parity.None, 
                8, 
                System.IO.Ports.StopBits.One);
            int lct = 0;
            while (lct++ < 10)
            {
                byte[] result = mux1C.i2c_buffer;
                // UTF-8 encoding of this ASCII text gives 13 bytes: 11 for the words plus the
                // newline and carriage return.
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes( "hello world\n\r" );
                // The whole buffer is sent by passing its full length along with 0 as the last
                // argument.
                mux1C.i2cprint( buffer, buffer.Length, 0 );
                Thread.Sleep(1000);
            }
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_3);
        }

        [TestMethod]
        public void TestI2CUartSlot3C()
        {
            Init();
            MotherBoard mb = MotherBoard.Instance;
            // Same bridge address 52 as slot 1C, but powered through SWITCHED_POWER_9. The loop
            // below runs 100 one-second passes, about 100 seconds.
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_9);
            
            I2CUartBridge mux = new I2CUartBridge(
                new I2CDevice.Configuration(52, 400),
                (int)PB_Channel.eCOM4,
                19200, 
                System.IO.Ports.Parity.None, 
                8, 
                System.IO.Ports.StopBits.One);
            int lct = 0;
            while (lct++ < 100)
            {
                byte[] result = mux.i2c_buffer;
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes( "hello world\n\r" );
                mux.i2cprint( buffer, buffer.Length, 0 );
                Thread.Sleep(1000);
            }
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_9);
        }

        [TestMethod]
        public void TestI2CSerialPortSlot3C()
        {
            Init();

            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_9);
            // Argument order here is name, baud, data bits, parity, stop bits: 9600 baud, 8 data
            // bits, no parity, one stop bit on COM9.
            I2CSerialPort port = new I2CSerialPort("COM9", 9600, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
            // The handler is attached before Open so it is in place from the moment the port
            // opens.
            port.DataReceived += new UartDataReceivedEventHandler(port_DataReceived);   
           
            port.Open();

            int lct = 30;
            byte[] data = Encoding.UTF8.GetBytes("Hello Port 3c\r\n");
            // lct starts at 30 and is pre-decremented, giving 29 writes of the 15-byte message one
            // second apart.
            while (--lct > 0)
            {
                port.Write(data, 0, data.Length);
                Thread.Sleep(1000);
            }
            // C# delegate removal matches on target and method, so this fresh delegate removes the
            // handler added before Open.
            port.DataReceived -= new UartDataReceivedEventHandler(port_DataReceived);
            port.Close();
            mb.DisableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_9);
        }

        /// <summary>
        /// Text received on the serial port. port_DataReceived is invoked when there are
        /// some bytes in the serial port buffer; it appends them here and prints the result.
        /// </summary>
        StringBuilder _sbTemp = new StringBuilder();
        /// <summary>
        /// The sender is cast to I2CSerialPort, so this handler only works when attached to that
        /// type's DataReceived event.
        /// </summary>
        void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            
            byte[] buffer = new byte[1024];
            I2CSerialPort port = (I2CSerialPort)sender;
            // Asks for exactly BytesToRead bytes at offset 0 and keeps the count actually read in
            // n for the decode below.
            int n = port.Read(buffer, 0, port.BytesToRead);
            // Only the bytes read are decoded, and _sbTemp keeps growing across events, so each
            // print shows everything received so far.
            _sbTemp.Append(SafeEncoding.GetChars(buffer, 0, n));
            Debug.Print("Got Line: " + _sbTemp.ToString());
        }
    }
}
