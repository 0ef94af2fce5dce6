/*
 * Runs manual bench checks on slots 3A, 3B and 3C, on channels 7, 8 and 9, using either an LTC2946
 * energy monitor or an I2CSerialPort. The energy monitor tests follow a fixed order: power,
 * button, ten samples, overload prompt, button, power off. Each serial test opens COM7, COM8 or
 * COM9 at 19200 baud, 8N1, and writes a greeting ten times one second apart. It then waits for the
 * button and closes the port. Replies from every port go through port_DataReceived, which gathers
 * them into the single _sbTemp buffer.
 */
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using HWModules;
using SWModules;

namespace CPFUnitTests.PowerSwitchBoard
{
	/// <summary>
	/// Unit test class for PSB SN ###
	/// </summary>
	[TestClass]
	public class UnitTest_PSB_SN3
	{
		/// <summary>
		/// Makes Init fetch MotherBoard.Instance only once per test object.
		/// </summary>
		bool _runonce = false;
		MotherBoard mb;

		/// <summary>
		/// Shared by all three serial tests and never cleared, so later prints still contain text
		/// from earlier ports.
		/// </summary>
		StringBuilder _sbTemp = new StringBuilder();
		
		void Init()
		{
			if (!_runonce)
			{
				mb = MotherBoard.Instance;
				_runonce = true;
			}
		}


		/// <summary>
		/// Blocks, checking every 100 ms, until LDR0 is pressed, then clears the flag so one press
		/// releases only one wait.
		/// </summary>
		void WaitForLdr0()
		{
			Debug.Print("Press LDR0 Button to Continue... \n");
			while (!mb.Ldr0Pushed)
				System.Threading.Thread.Sleep(100);
			mb.Ldr0Pushed = false;
		}

        [TestMethod]
        public void TestEnergyMonitorAndPowerSlot3A()
        {
			Init();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(7);

			Debug.Print("\n\nEM Slot3A TEST");
			WaitForLdr0();
			// Each slot uses a different I2C address (103, 105, 108) at 400 kHz. All three slots
			// pass 0.625 and 3.
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 0.625, 3);
			em.ReadCtlARegister();
			// Ten reads with 100 ms sleeps, about one second of samples.
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT3A DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
			}
			Debug.Print("Please Attempt to overload the circuit (>2.5A)");
			WaitForLdr0();
			// Power comes down in reverse: the channel first, then the rails.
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
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 0.625, 3);
			em.ReadCtlARegister();
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT3B DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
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
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 0.625, 3);
			em.ReadCtlARegister();
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT3C DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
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
			Debug.Print("\nI2C UART Slot3A Test // Connect to J3\n");
			Init();
			WaitForLdr0();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(7);

			// Opened only after the channel is powered, because the button wait and the power
			// steps come first in this test.
			I2CSerialPort i2cport = new I2CSerialPort("COM7", 19200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
			i2cport.DataReceived += port_DataReceived;
			i2cport.Open();
			byte[] msg = Encoding.UTF8.GetBytes("Hello Port 3A\r\n");
			Debug.Print("Transmitting message on port, please type a message back.");
			// Ten writes one second apart give the operator about ten seconds of greetings before
			// the button wait.
			for (int i = 0; i < 10; i++)
			{
				i2cport.Write(msg, 0, msg.Length);
				System.Threading.Thread.Sleep(1000);
			}
			
			WaitForLdr0();
			i2cport.Close();
			mb.DisableChannelPower(7);
			mb.Disable12V();
			mb.Disable5V();
        }
		
		[TestMethod]
        public void TestI2CSerialPortSlot3B()
        {
			Init();
			Debug.Print("\nI2C UART Slot3B Test // Connect to J4\n");
			// Unlike 3A and 3C, this port is created and opened before any rail is turned on, and
			// there is no button wait first.
			I2CSerialPort i2cport = new I2CSerialPort("COM8", 19200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
			i2cport.DataReceived += port_DataReceived;
			i2cport.Open();
			System.Threading.Thread.Sleep(1000);
			mb.Enable12V();
			mb.Enable5V();
			System.Threading.Thread.Sleep(1000);
			
			// Channel 8 is turned off for 2 s and then back on before any data is sent.
			Debug.Print("Disabling channel 8 power;");
			mb.DisableChannelPower(8);
			System.Threading.Thread.Sleep(2000);
			Debug.Print("Enabling channel 8 power;");
			mb.EnableChannelPower(8);

			// Same pattern as 3A: ten writes one second apart, then a button wait before shutdown.
			byte[] msg = Encoding.UTF8.GetBytes("Hello Port 3B\r\n");
			Debug.Print("Transmitting message on port, please type a message back.");
			for (int i = 0; i < 10; i++)
			{
				i2cport.Write(msg, 0, msg.Length);
				System.Threading.Thread.Sleep(1000);
			}
			
			WaitForLdr0();
			i2cport.Close();
			mb.DisableChannelPower(8);
			mb.Disable12V();
			mb.Disable5V();
        }

		[TestMethod]
        public void TestI2CSerialPortSlot3C()
        {
			Debug.Print("\nI2C UART Slot3C Test // Connect to J5\n");
			Init();
			WaitForLdr0();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(9);

			// COM9 is opened after the button press and after channel 9 has power.
			I2CSerialPort i2cport = new I2CSerialPort("COM9", 19200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One);
			i2cport.DataReceived += port_DataReceived;
			i2cport.Open();
			
			byte[] msg = Encoding.UTF8.GetBytes("Hello Port 3c\r\n");
			Debug.Print("Transmitting message on port, please type a message back.");
			for (int i = 0; i < 10; i++)
			{
				i2cport.Write(msg, 0, msg.Length);
				System.Threading.Thread.Sleep(1000);
			}
			
			WaitForLdr0();
			i2cport.Close();
			mb.DisableChannelPower(9);
			mb.Disable12V();
			mb.Disable5V();
        }

		/// <summary>
		/// Reads exactly BytesToRead bytes from the sender and appends their text to _sbTemp, then
		/// prints all the text gathered so far.
		/// </summary>
		private void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
		{
			// A fresh 1024-byte buffer on each event; only the bytes read are decoded.
			byte[] buffer = new byte[1024];
			var port = (I2CSerialPort)sender;
			int n = port.Read(buffer, 0, port.BytesToRead);
			_sbTemp.Append(SafeEncoding.GetChars(buffer, 0, n));
			Debug.Print("Got Line: " + _sbTemp);
		}


	}
}
