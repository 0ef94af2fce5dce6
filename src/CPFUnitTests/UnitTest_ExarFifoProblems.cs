/*
 * Manual check of the I2C-attached UART on COM7 at 9600 baud, 8 data bits, no parity and one stop
 * bit. The test switches on the 12 V and 5 V rails and channel 7, opens the port with a receive
 * handler, and sends a greeting ten times at 1 s intervals. It then waits for the LDR0 button
 * while received text is printed, and finally closes the port and switches the power off. mb is
 * set in Init and must be set before any test uses it.
 */
namespace CPFUnitTests
{
    using System.Threading;
    using Microsoft.SPOT;
    using Microsoft.VisualStudio.TestTools.UnitTesting;
    using System;
    using System.Text;
    using HWModules;
    using System.IO.Ports;
    using SWModules;

    [TestClass]
    public class UnitTest_ExarFifoProblems
    {
        private bool _runonce = false;
        private MotherBoard mb;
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
        /// fresh press.
        /// </summary>
        private void WaitForLdr0()
        {
            Debug.Print("Press LDR0 Button to Continue... \n");
            while (!mb.Ldr0Pushed)
                Thread.Sleep(100);

            mb.Ldr0Pushed = false;
        }

        [TestMethod]
        public void TestI2CSerialPortSlot3A()
        {
            Init();

            Debug.Print("\nI2C UART Slot3A Test // Connect to J3\n");

            mb.Enable12V();
            mb.Enable5V();
            mb.EnableChannelPower(7);

            I2CSerialPort port = new I2CSerialPort("COM7", 9600, 8, Parity.None, StopBits.One);
            // The handler is attached before Open, so bytes arriving right after opening are not
            // missed.
            port.DataReceived += new UartDataReceivedEventHandler(port_DataReceived);
            port.Open();

            byte[] buffer = Encoding.UTF8.GetBytes("Hello Port 3A\r\n");

            Debug.Print("Transmitting message on port, please type a message back.");
            for (int i = 0; i < 10; i++)
            {
                port.Write(buffer, 0, buffer.Length);
                Thread.Sleep(1000);
            }


            // This loop leaves Ldr0Pushed set. The WaitForLdr0 call that follows therefore returns
            // at once and clears the flag, so a single press ends both waits.
            while (!mb.Ldr0Pushed)
            {
                Thread.Sleep(50);
                Debug.Print("BLURGH");

            }

            WaitForLdr0();
            port.Close();

            mb.DisableChannelPower(7);
            mb.Disable12V();
            mb.Disable5V();
        }

        void port_DataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            byte[] buf = new byte[1024];
            I2CSerialPort port = (I2CSerialPort)sender;
            // Reads at most the reported byte count into a fresh 1024-byte buffer. n is the number
            // actually read.
            int n = port.Read(buf, 0, port.BytesToRead);
            // Only the bytes just read are decoded, and the text builds up across events without
            // being cleared.
            _sbTemp.Append(SafeEncoding.GetChars(buf, 0, n));
            Debug.Print("Got Line: " + _sbTemp.ToString());
        }
    }
}
