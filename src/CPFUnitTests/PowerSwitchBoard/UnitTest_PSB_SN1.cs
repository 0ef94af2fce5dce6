/*
 * Runs manual bench checks on slots 2A, 2B and 2C, using either an LTC2946 energy monitor or a
 * native serial port on each slot. Each test turns on the 12 V and 5 V rails and one channel,
 * exercises the slot, and then turns the channel and the rails back off. Every test calls Init
 * first to get the shared MotherBoard instance. Each test then stops at WaitForLdr0 until someone
 * presses the LDR0 button, so a run needs an operator at the bench. PrintPortData prints the
 * serial bytes that come back.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using HWModules;
using SWModules;
using MFUnitTest;
using System.IO.Ports;

namespace CPFUnitTests.PowerSwitchBoard
{
	/// <summary>
	/// Unit test class for PSB SN ###
	/// </summary>
	[TestClass]
	public class UnitTest_PSB_SN1
	{
		/// <summary>
		/// Reused by PrintPortData for every burst of received data, and created on first use.
		/// </summary>
		StringBuilder sb;
		
		/// <summary>
		/// Set once Init has fetched the MotherBoard instance, so later tests on the same object
		/// skip the lookup.
		/// </summary>
		bool _runonce = false;
		MotherBoard mb;
		
		/// <summary>
		/// Filled by port_DataReceived and never cleared, so each print shows all the text gathered
		/// so far.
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
		/// Polls the button flag every 100 ms and clears it afterwards, so the next wait needs a
		/// new press instead of returning at once.
		/// </summary>
		void WaitForLdr0()
		{
			Debug.Print("Press LDR0 Button to Continue... \n");
			while (!mb.Ldr0Pushed)
				System.Threading.Thread.Sleep(100);
			mb.Ldr0Pushed = false;
		}

		[TestMethod]
        public void TestEnergyMonitorAndPowerSlot2A()
        {
			Init();
			mb.Enable12V();
			mb.Enable5V();
			// In this file slot 2A is channel 4, 2B is channel 5 and 2C is channel 6.
			mb.EnableChannelPower(4);
			
			Debug.Print("\n\nEM Slot2A TEST");
			
			WaitForLdr0();
			
			// The monitor is built only after the button press, with the channel already powered.
			// Slot 2A uses I2C address 103 at 400 kHz and passes 1.25, where 2B and 2C pass 0.625.
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 1.25, 2);
			em.ReadCtlARegister();
			// Takes ten samples 100 ms apart, which is about one second of readings.
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT2A DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
			}
			Debug.Print("Please Attempt to overload the circuit (>2.5A)");

			WaitForLdr0();
			// The channel is turned off before the rails, the reverse of the order they were
			// turned on.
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


			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 0.625, 2);
			em.ReadCtlARegister();
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT2B DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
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

			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 0.625, 2);
			em.ReadCtlARegister();
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT2C DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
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
			Init();
			// Unlike the energy monitor tests, this waits for the button before anything is
			// powered.
			Debug.Print("\nNative UART Slot 2A Test // Connect to J3\n");
			WaitForLdr0();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(4);

			// Slot 2A uses COM3, 2B uses COM5 and 2C uses COM6, all at 115200 baud.
			SerialPort serialPort = new SerialPort("COM3", 115200);
			serialPort.DataReceived += PrintPortData;
			serialPort.Open();
			
			// This test sends msg twice, once here and once after the status print.
			serialPort.Write(msg, 0, msg.Length);

			Debug.Print("Test Running...");
			serialPort.Write(msg, 0, msg.Length);
			
			WaitForLdr0();
			
			// The port is closed before the channel and the rails are switched off.
			serialPort.Close();
			
			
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
			
			SerialPort serialPort = new SerialPort("COM5", 115200);
			serialPort.DataReceived += PrintPortData;
			serialPort.Open();

			Debug.Print("Test Running...");
			serialPort.Write(msg, 0, msg.Length);
			WaitForLdr0();
			
			serialPort.Close();
			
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

			SerialPort serialPort = new SerialPort("COM6", 115200);
			serialPort.DataReceived += PrintPortData;
			serialPort.Open();

			Debug.Print("Test Running...");
			serialPort.Write(msg, 0, msg.Length);
			WaitForLdr0();
			
			serialPort.Close();
			mb.DisableChannelPower(6);
			mb.Disable12V();
			mb.Disable5V();
        }

		/// <summary>
		/// Static, so it is encoded once and shared by every test. The text ends with a single line
		/// feed.
		/// </summary>
		private static readonly byte[] msg = Encoding.UTF8.GetBytes("hi there\n");
		/// <summary>
		/// Reads until BytesToRead reaches zero and turns each byte into one char, so multi-byte
		/// UTF-8 text prints as separate characters. sb is cleared first, so each print holds only
		/// the bytes from this event.
		/// </summary>
		void PrintPortData(object obj, SerialDataReceivedEventArgs e)
		{
			SerialPort port = (SerialPort)obj;

			if (sb == null)
				sb = new StringBuilder();
			sb.Clear();
			while (port.BytesToRead > 0)
				sb.Append((char)port.ReadByte());

			Debug.Print("GOT DATA: " + sb + " [EOL]\n");
			
		}

	/// <summary>
	/// Handler signature for an I2CSerialPort. It appends to _sbTemp rather than sb and prints all
	/// the text gathered so far.
	/// </summary>
	private void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
		{
			byte[] buffer = new byte[1024];
			var port = (I2CSerialPort)sender;
			// Reads only the bytes available now, and decodes only those.
			int n = port.Read(buffer, 0, port.BytesToRead);
			_sbTemp.Append(SafeEncoding.GetChars(buffer, 0, n));
			Debug.Print("Got Line: " + _sbTemp);
		}

	}
}
