/*
 * Drives the Iridium modem through an endless state machine that dials the default RUDICS number
 * and, once connected, sends a broadcast line about every ten seconds. The test method detaches
 * the modem's own data handler and attaches dataReceived, so raw serial bytes arrive here.
 * dataReceived runs on each serial event, splits the bytes into lines ended by a carriage return,
 * and sets a got flag for each modem reply it recognises. Once a second, the loop in the test
 * method reads and clears those flags and moves sendState. The flags, buffer and midx are instance
 * fields shared between the event handler and the loop.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using HWModules;
using SensorModules;
using SWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Text;

namespace CPFUnitTests
{
    //This test class disables the IMODEM RX interrupt and dumps the incoming
    //traffic to the debug.  A command can be typed in the Immediate window
    //of VS 2010 to force the sending of a command to the IMODEM
    //Ex. mth RoboCaller UnitTestIridiumRudicsRoboCaller TestIridiumRudicsRoboCaller
    //the TestIridiumRudicsRoboCaller method inserts the x$ mth and then calls the
    //TestIridium etc methods directly.
    //x: n indicates how many calls to UnitTestIridiumRudicsRoboCaller the device
    //has been through and continue as normal for x+1 cases
    [TestClass]
    public class UnitTestIridiumRudicsRoboCaller
    {
        static int utcount = 0;
        static MessageQueue messageQueue;
        static IridiumModem1 imodem;
        static MotherBoard mother;

        /// <summary>
        /// Raw bytes from one DataReceived event; a read takes at most 1024 of the waiting bytes.
        /// </summary>
        private byte[] buffer = new byte[1024];
        /// <summary>
        /// Holds one modem line as it builds up; a line over 1024 bytes without a carriage return is
        /// dropped and a new one started.
        /// </summary>
        private byte[] message = new byte[1024];
        /// <summary>
        /// Next write position in message; it goes back to 0 after each carriage return.
        /// </summary>
        private int midx = 0;
        /// <summary>
        /// Set on every serial event, so the flag check in the loop runs even when no whole line
        /// has arrived.
        /// </summary>
        private bool gotMsg;
        private bool gotOk;
        private bool gotConnect;
        private bool gotCsq;
        private bool gotNoCarrier;
        private bool gotBusy;

        static bool runonce = false;
        [TestMethod]
        public void TestIridiumRudicsRoboCaller()
        {
            Init();
            int result = 0;
            bool didConnect = false;


            mother.DisableChannelPower(MotherBoard.ChannelNames.MODEM2);
            // The modem's own receive handler is released before dataReceived is attached, so
            // replies are parsed only here.
            imodem.ReleaseDataHandler();
            imodem.IOPort.DataReceived += new SerialDataReceivedEventHandler(dataReceived);


            // sendState 0 sends no-echo, 1 sets the bearer service, 2 polls signal quality, 3
            // dials and 4 broadcasts while connected. NO CARRIER or BUSY sends it back to 2, a CSQ
            // reply moves it to 3, and CONNECT moves it to 4.
            int sendState = 0;
            int delay = 0;
            int n = 0;
            bool sendCmd = true;
            StringBuilder b = new StringBuilder(32);
            // The loop has no exit. Each pass takes about one second, and that second is the unit
            // that delay counts.
            while (true)
            {

                Thread.Sleep(1000);
                mother.ToggleDebugLED();
                if (gotMsg)
                {
                    if (gotOk)
                    {
                        Debug.Print("RXD OK");
                    }
                    // The checks run in order, so when several flags are set in one pass the last
                    // one wins. A CSQ reply overrides CONNECT, which overrides BUSY and NO
                    // CARRIER.
                    if (gotNoCarrier)
                    {
                        Debug.Print("RXD NO CARRIER");
                        sendState = 2;
                        sendCmd = true;                        
                    }
                    if (gotBusy)
                    {
                        Debug.Print("RXD BUSY");
                        sendState = 2;
                        sendCmd = true;                        
                    }
                    if (gotConnect)
                    {
                        Debug.Print("RXD CONNECTED");
                        sendState = 4;
                        n = 0;  //Also, send higher throughput messaging for a time
                        sendCmd = true;
                    }
                    if (gotCsq)
                    {
                        Debug.Print("RXD CSQ");
                        sendState = 3;
                        sendCmd = true;
                    }
                    gotMsg = false;
                    gotOk = false;
                    gotCsq = false;
                    gotBusy = false;
                    gotNoCarrier = false;
                    gotConnect = false;
                }
                switch (sendState)
                {
                    case 0:
                        Debug.Print("SEND ATEN");
                        imodem.sendNoEcho();
                        sendState++;
                        break;
                    case 1:
                        Debug.Print("SEND CBST");
                        imodem.SelectBearerServiceType(IridiumModem1.CallSpeed.ISDN_2400);
                        sendState++;
                        break;
                    case 2:
                        if (sendCmd)
                        {
                            Debug.Print("SEND CSQ");
                            imodem.sendCSQ();
                            sendCmd = false;
                            delay = 0;
                        }
                        else
                        {
                            // If no reply changes the state, CSQ is sent again after ten passes,
                            // about ten seconds.
                            delay++;
                            if (delay == 10) sendCmd = true;
                        }
                        break;
                    case 3:
                        if (sendCmd)
                        {
                            // The number is dialed once per CSQ reply. sendCmd stays false until
                            // another reply sets it, so the loop does not redial on its own.
                            Thread.Sleep(1000);
                            Debug.Print("DIALING");
                            imodem.dialDefaultRudics();
                            sendCmd = false;
                        }
                        break;
                    case 4:
                        if (sendCmd)
                        {
                            Debug.Print("TXD BROADCAST");
                            sendCmd = false;
                            delay = 0;
                            // n counts broadcasts since the last CONNECT. The text ends in a
                            // carriage return and is written straight to the serial port.
                            b.Clear().Append("broadcast I am number ").Append(n++).Append("\r");
                            
                            byte[] chars = Encoding.UTF8.GetBytes(b.ToString());
                            imodem.IOPort.Write(chars,0,chars.Length);
                        }
                        else
                        {
                            delay++;
                            if (delay == 10) sendCmd = true;
                        }
                        break;
                }

            }


        }

        public void Init()
        {
            if (!runonce)
            {
                imodem = IridiumModem1.Instance;
                mother = MotherBoard.Instance;
                mother.EnableChannelPower(MotherBoard.ChannelNames.MODEM1);
                messageQueue = MessageQueue.Instance;
                runonce = true;
                imodem.simpleInit();
                imodem.powerUp();
            }
        }

        public void dataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int bytesRead = 0;
            StringBuilder b = new StringBuilder(128);
            try
            {
                // Reads no more than the buffer holds. On a read error bytesRead stays 0, so only
                // gotMsg is set.
                bytesRead = imodem.IOPort.Read(buffer, 0, System.Math.Min(buffer.Length, imodem.IOPort.BytesToRead));
            }
            catch
            {
                Debug.Print("Imodem Read Error");
            }
            
            gotMsg = true;
            for (int i = 0; i < bytesRead; i++)
            {
                // Line feeds (10) are skipped, so a CR LF reply gives one line that ends at the
                // CR.
                if (buffer[i] == 10)
                {
                    continue;
                }
                // A line that fills all 1024 bytes without a carriage return is dropped by writing
                // again from index 0.
                if (midx == message.Length) midx = 0;
                message[midx++] = buffer[i];
                if (buffer[i] == '\r')
                {
                    // midx-1 leaves out the carriage return just stored; a bare CR gives an empty
                    // line.
                    b.Clear().Append(SafeEncoding.GetChars(message,0,midx-1));
                    Debug.Print("GOT: " + b);
                    gotMsg = true;
                    // Each flag is ORed with its old value, so a match stays set until the test
                    // loop clears it, even if later lines differ.
                    gotOk = string.Equals(b.ToString(), "OK") || gotOk;
                    gotConnect = string.Equals(b.ToString(), "CONNECT 19200") || gotConnect;
                    gotNoCarrier = string.Equals(b.ToString(), "NO CARRIER") || gotNoCarrier;
                    gotBusy = string.Equals(b.ToString(), "BUSY") || gotBusy;
                    // midx > 5 ensures the line has at least five characters before Substring(0,
                    // 5). For example, "+CSQ:5" plus CR gives midx 7 and a 6-character line.
                    if (midx > 5) gotCsq = string.Equals(b.ToString().Substring(0, 5), "+CSQ:") || gotCsq;
                    midx = 0;
                }
            }
        }
    }
}
