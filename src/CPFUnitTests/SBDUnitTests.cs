/*
 * TestSBD powers the Bluetooth and Iridium channels and opens COM3 itself. It then writes raw AT
 * command lines with fixed sleeps between them, loads a fixed text report with SBDWT, and issues
 * SBDIX three times, 5 s apart. No reply is awaited or checked. Replies are printed asynchronously
 * by dataRXHandler, which runs on the serial port's event thread and builds lines in static
 * buffers shared across calls. TestCreateSBDMessage only powers the devices and feeds a canned
 * PUBX,00 sentence to GPS1's parser.
 */
namespace CPFUnitTests
{
    using System;
    using System.IO.Ports;
    using System.Text;
    using System.Threading;
    using Microsoft.SPOT;
    using HWModules;
    using SWModules;
    using Microsoft.VisualStudio.TestTools.UnitTesting;

    /// <summary>
    /// Talks to the modem directly on COM3 at 19200 baud, bypassing the modem driver. The static
    /// port is opened by TestSBD and closed again at its end.
    /// </summary>
    [TestClass]
    public class SBDUnitTests
    {
        static private MessageQueue messageQ = SWModules.MessageQueue.Instance;
        static private BTConsole btConsole = BTConsole.Instance;
        static private SerialPort modemPort = new SerialPort("COM3", 19200, Parity.None, 8, StopBits.One);
        static private NAL_A3LAR modem = new NAL_A3LAR();
        static private StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// Line buffer for modem replies. It and portBytesIndex persist between DataReceived
        /// events, so a reply split across two events is joined before printing.
        /// </summary>
        static private byte[] portBytes = new byte[256];
        static private int portBytesIndex = 0;

        [TestMethod]
        public void TestSBD()
        {
            MotherBoard mb;
            mb = MotherBoard.Instance;
            mb.EnableChannelPower(15); // BT Batt
            mb.EnableChannelPower(MotherBoard.ChannelNames.P_IridModem); // Iridium   
            Thread.Sleep(2000);     // Allows time for the modem to power up

            btConsole.powerUp();
            btConsole.init();

            modemPort.Open();
            // The handler is attached after Open and before the buffers are discarded. This way
            // only bytes arriving after the discard are printed as modem replies.
            modemPort.DataReceived += new SerialDataReceivedEventHandler(dataRXHandler);
            modemPort.DiscardInBuffer();
            modemPort.DiscardOutBuffer();

            byte[] noEcho = Encoding.UTF8.GetBytes("AT&D0\r");

            HWModules.GPS1 gps = HWModules.GPS1.Instance;

            Debug.Print("Sending D0");
            // Each command ends in a carriage return, the AT line terminator. The 1 s sleeps stand
            // in for waiting on a reply.
            modemPort.Write(noEcho, 0, noEcho.Length);
            Thread.Sleep(1000);

            byte[] noDSR = Encoding.UTF8.GetBytes("AT&K0\r");
            Debug.Print("Sending K0");
            modemPort.Write(noDSR, 0, noDSR.Length);
            Thread.Sleep(1000);

            // Sent with no text, AT+SBDWT makes the modem take the next carriage-return-terminated
            // line as the message. For that reason the report written next ends in '\r'.
            byte[] wtReset = Encoding.UTF8.GetBytes("AT+SBDWT\r");
            Debug.Print("Sending SBDWT");
            modemPort.Write(wtReset, 0, wtReset.Length);
            Thread.Sleep(1000);

            StringBuilder sbMsg = new StringBuilder(256);
            sbMsg.Append("2018-07-10T23:59:36Z,GPS TOF,000114.00Lat,0000.00000 NLon,00000.00000 ENum Sats,0,NAK SBD,SQ,-1,MO Stat,-,,Mission TO,24:00:00,Park Time,01:00:00,Park P,100,Prof Num,-1 of 10,Max P,0.000,RecMode,True,BBVolts,0.000,Can P,1010.193,Can Hum,51.034,,..,\r");
            Debug.Print("Loading Message into modem buffer");
            // The report is all ASCII, so its character count sbMsg.Length equals its UTF-8 byte
            // count and the whole message, including the final '\r', is written.
            modemPort.Write(Encoding.UTF8.GetBytes(sbMsg.ToString()), 0, sbMsg.Length);
            Thread.Sleep(1000);

            // Three transfer sessions are started 5 s apart, using the buffered message each time.
            // Their results appear only in the handler's printout.
            for (int i = 0; i < 3; i++)
            {
                byte[] and2 = Encoding.UTF8.GetBytes("AT+SBDIX\r");
                Debug.Print("Sending SBDIX");
                modemPort.Write(and2, 0, and2.Length);
                Thread.Sleep(5000);
            }
            // Removal works with a new delegate instance because delegates compare equal when they
            // have the same target and method.
            modemPort.DataReceived -= new SerialDataReceivedEventHandler(dataRXHandler);
            modemPort.Close();
        }

        [TestMethod]
        public void TestCreateSBDMessage()
        {
            Debug.Print("Running TestCreateSBDMessage");
            HWModules.GPS1 gps = HWModules.GPS1.Instance;
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower(15); // BT Batt
            mb.EnableChannelPower(MotherBoard.ChannelNames.P_IridModem); // Iridium
            Thread.Sleep(2000);

            btConsole.powerUp();
            btConsole.init();

            gpsUBlox.GPSPosition gpsData = new HWModules.gpsUBlox.GPSPosition();
            byte[] pubx00 = Encoding.UTF8.GetBytes("PUBX,00,230731.00,3648.15464,N,12147.27260,W,-58.909,NF,277,52,13.304,127.46,0.023,,99.99,23.91,31.45,4,0,0*28");
            // gpsData is filled through ref. The result is not checked, so the test only shows
            // that parsing does not stop the run.
            gps.parsePUBX00(pubx00, ref gpsData);

        }

        /// <summary>
        /// Drains every byte the port reports, then checks BytesToRead again and repeats until it
        /// is zero, so bytes arriving during the loop are handled in the same event. On '\r' it
        /// prints "time-&gt;text&lt;-". The text is bytes 0 through portBytesIndex-1, so the CR is
        /// excluded. For example, 'O','K','\r' stored at indices 0, 1 and 2 prints "OK".
        /// </summary>
        private void dataRXHandler(object sender, SerialDataReceivedEventArgs e)
        {
            //read incoming data from port
            int numBytes;
            numBytes = modemPort.BytesToRead;

            do
            {
                for (int x = 0; x < numBytes; x++)
                {
                    portBytes[portBytesIndex] = (byte)modemPort.ReadByte();
                    if (portBytes[portBytesIndex] == '\r' && (portBytes.Length > 0))
                    {
                        sbTemp.Clear();
                        sbTemp.Append(DateTime.Now);
                        sbTemp.Append("->");
                        sbTemp.Append(SafeEncoding.GetChars(portBytes, 0, portBytesIndex));
                        sbTemp.Append("<-");
                        if (sbTemp.Length > 5)
                            Debug.Print(sbTemp.ToString());

                        // The buffer and index are reset after each printed line, so the next
                        // reply starts at index 0.
                        Array.Clear(portBytes, 0, portBytes.Length);
                        portBytesIndex = 0;
                    }
                    else
                        portBytesIndex++;
                }
                numBytes = modemPort.BytesToRead;
            }
            while (numBytes > 0);
        }
    }
}
