/*
 * Runs manual bench checks on slots 1A, 1B and 1C, on channels 1, 2 and 3. The energy monitor
 * tests turn on the 12 V and 5 V rails and the channel, wait for the LDR0 button, and then read
 * ten voltage and current samples. The native UART tests wait for the button before powering the
 * slot. They then send a fixed message, echo whatever arrives through PrintPortData, and close the
 * port before turning power off. Init and WaitForLdr0 share the MotherBoard instance and the
 * button flag across all tests in the object.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using HWModules;
using SWModules;
using System.IO.Ports;

namespace CPFUnitTests.PowerSwitchBoard
{
	/// <summary>
	/// Unit test class for PSB SN ###
	/// </summary>
	[TestClass]
	public class UnitTest_PSB_SN2
	{

		/// <summary>
		/// Reused for each receive event and created on first use.
		/// </summary>
		StringBuilder sb;
		
		/// <summary>
		/// Set after the first Init, so MotherBoard.Instance is fetched once per test object.
		/// </summary>
		bool _runonce = false;
		MotherBoard mb;
		
		/// <summary>
		/// Text only ever grows here, because port_DataReceived appends to it and never clears it.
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
		/// Loops in 100 ms steps until the flag is set, then resets it so the next call waits for a
		/// fresh press.
		/// </summary>
		void WaitForLdr0()
		{
			Debug.Print("Press LDR0 Button to Continue... \n");
			while (!mb.Ldr0Pushed)
				System.Threading.Thread.Sleep(100);
			mb.Ldr0Pushed = false;
		}

		[TestMethod]
        public void TestEnergyMonitorAndPowerSlot1A()
        {
			Init();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(1);

			Debug.Print("\n\nEM Slot1A TEST");
			
			WaitForLdr0();
			// Slot 1A passes 0.625 and slot 1B passes 1.25, the reverse of the slot 2 file. The
			// last argument is 1 for every slot in this file.
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(103, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 0.625, 1);
			em.ReadCtlARegister();
			// Ten reads 100 ms apart give roughly one second of samples before the overload
			// prompt.
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT1A DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
			}
			Debug.Print("Please Attempt to overload the circuit (>2.5A)");

			WaitForLdr0();
			// The channel is turned off first, then the 12 V and 5 V rails.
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

			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(105, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 1.25, 1);
			em.ReadCtlARegister();
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT1B DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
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
			
			EnergyMonitorLTC2946 em = new EnergyMonitorLTC2946(new I2CDevice.Configuration(108, 400), EnergyMonitorLTC2946.VoltageSource.External, 0.005865, 0.625, 1);
			em.ReadCtlARegister();
			for (int i = 0; i < 10; i++)
			{
				EnergyMonitorLTC2946.EM_VandI r = em.getVandI();
				Debug.Print("SLOT1C DATA V/I:" + r.volts + " / " + r.amps);
				System.Threading.Thread.Sleep(100);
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
			// Here the message prints before Init. The energy monitor tests call Init first.
			Debug.Print("\nNative UART Slot 1A Test // Connect to J2\n");
			Init();
			WaitForLdr0();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(1);
			
			// Slot 1A uses COM1, 1B uses COM2 and 1C uses COM4, each at 115200 baud.
			SerialPort serialPort = new SerialPort("COM1", 115200);
			serialPort.DataReceived += PrintPortData;
			serialPort.Open();
			// msg goes out twice in this test, here and again after the status print.
			serialPort.Write(msg, 0, msg.Length);

			Debug.Print("Test Running...");
			serialPort.Write(msg, 0, msg.Length);

			WaitForLdr0();

			// Closing the port before removing power keeps the port shut while the channel drops.
			serialPort.Close();
			mb.DisableChannelPower(1);
			mb.Disable12V();
			mb.Disable5V();
        }

		[TestMethod]
        public void TestNativeUartSlot1B()
        {
			Debug.Print("\nNative UART Slot 1B Test // Connect to J4\n");
			Init();
			WaitForLdr0();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(2);
			
			SerialPort serialPort = new SerialPort("COM2", 115200);
			serialPort.DataReceived += PrintPortData;
			serialPort.Open();

			Debug.Print("Test Running...");
			serialPort.Write(msg, 0, msg.Length);

			WaitForLdr0();

			serialPort.Close();
			mb.DisableChannelPower(2);
			mb.Disable12V();
			mb.Disable5V();
        }

		[TestMethod]
        public void TestNativeUartSlot1C()
        {
		Init();
			Debug.Print("\nNative UART Slot1C Test // Connect to J4\n");

			// The second Init has no effect because _runonce is already set.
			Init();
			WaitForLdr0();
			mb.Enable12V();
			mb.Enable5V();
			mb.EnableChannelPower(3);

			SerialPort serialPort = new SerialPort("COM4", 115200);
			serialPort.DataReceived += PrintPortData;
			serialPort.Open();
			
			Debug.Print("Test Running...");
			serialPort.Write(msg, 0, msg.Length);

			WaitForLdr0();

			serialPort.Close();
			mb.DisableChannelPower(3);
			mb.Disable12V();
			mb.Disable5V();
        }

		/// <summary>
		/// Encoded once for all tests. This version ends with a line feed followed by a carriage
		/// return.
		/// </summary>
		private static readonly byte[] msg = Encoding.UTF8.GetBytes("hi there\n\r");
		/// <summary>
		/// Drains every waiting byte, casting each byte to a char, so only single-byte text prints
		/// as sent. Clearing sb first limits each print to the current event's data.
		/// </summary>
		public void PrintPortData(object obj, SerialDataReceivedEventArgs e)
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
	/// Reads exactly BytesToRead bytes into the buffer and appends their text to _sbTemp, then
	/// prints all the accumulated text.
	/// </summary>
	private void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
		{
			// Only the bytes read are decoded.
			byte[] buffer = new byte[1024];
			var port = (HWModules.I2CSerialPort)sender;
			int n = port.Read(buffer, 0, port.BytesToRead);
			_sbTemp.Append(SafeEncoding.GetChars(buffer, 0, n));
			Debug.Print("Got Line: " + _sbTemp);
		}

	}
}
