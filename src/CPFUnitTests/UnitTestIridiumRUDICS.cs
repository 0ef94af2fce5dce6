/*
 * Runs one live Iridium RUDICS session as a test: it sets up the modem, dials, logs in, broadcasts
 * a line and sends five data files by ZModem, then hangs up and watches the modem's replies. Init
 * powers the modem channel and fetches the modem, board and message queue singletons once, and
 * keeps them in static fields that later runs reuse. A single result code is passed through
 * dialing, login and transfer. A goto to DropLine on dial exhaustion or a missing prompt lets
 * those exits still reach the Disconnect call. After hangup the test polls the modem for CONNECT
 * or NOCONNECT and counts timeouts.
 */
using System.Threading;
using Microsoft.SPOT;
using HWModules;
using SWModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System.Text;
using System.Collections;

namespace CPFUnitTests
{
    [TestClass]
    public class UnitTestIridiumRUDICS
    {
        /// <summary>
        /// Counts runs of the test in this process; the count is appended to the broadcast text.
        /// </summary>
        static int utcount = 0;
        static MessageQueue messageQueue;
        static IridiumModem1 imodem;
        static MotherBoard mother;

        static bool runonce = false;
        [TestMethod]
        public void TestIridium_BidirectionalTransfer()
        {
            Init();
            int result = 0;
            bool didConnect = false;

            IridiumPosixSession session = new IridiumPosixSession(imodem);
            session.Username = "cpfloat";
            session.Password = "<password>";
            session.LoginPrompt = "login:";
            session.PasswordPrompt = "Password:";
            session.CommandPrompt = "$ ";

            utcount++;
            Thread.Sleep(1000);
            imodem.sendNoEcho();
            Thread.Sleep(1000);
            imodem.SelectBearerServiceType(IridiumModem1.CallSpeed.ISDN_1200);
            Thread.Sleep(1000);
            // The queue is drained before and after the CSQ request, with ten seconds between them
            // for the reply.
            messageQueue.processQMaxLimit();
            imodem.sendCSQ();
            Thread.Sleep(10000);
            mother.ToggleDebugLED();
            messageQueue.processQMaxLimit();
            EngrLogger.Comment("Done Setup");

            //THIS IS THE PHONE NUMBER DIALED, CHANGE THIS!!!
            //
            //ROUTE Requires and double retry before you see a connect.
            byte[] phoneNum = Encoding.UTF8.GetBytes("00881600000100");

            EngrLogger.Comment("Session Dialing");
            // Up to 5 dial attempts, one second apart; when they run out, the code goes to
            // DropLine with didConnect still false, and the test fails there.
            int cnt = 5;
            do
            {
                result = session.Connect(phoneNum);
                if (result < 0)
                {
                    if (--cnt == 0) goto DropLine;
                }
                // A result of 0 ends the loop. A positive result neither uses up an attempt nor
                // sleeps, so the number is dialed again at once.
                if (result < 0) Thread.Sleep(1000);                

            } while (result != 0);


            didConnect = true;


            result = session.Login();
            // Login result -2 means the call dropped, so didConnect is cleared and the wait after
            // hangup is skipped. A result of -1 keeps didConnect true, and any other value is
            // treated as logged in.
            if (result == -2)
            {
                EngrLogger.Comment("PS002 Login Failed: Connection Dropped");
                didConnect = false;
            }
            else if (result == -1)
            {
                EngrLogger.Comment("PS003 Login Failed: No login received.");                
            }
            else
            {
                //Broadcast to a shell window on server (nc server 2003) to display.
                StringBuilder bs = new StringBuilder("I am UNIT TEST #: ");
                bs.Append(utcount.ToString());
                bs.Append(" MSG: ");
                EngrLogger.Comment("PS004 Broadcasting: " + bs.ToString());
                session.Broadcast(bs.ToString());
                Thread.Sleep(1000);

                Queue dataFiles = new Queue();
                dataFiles.Enqueue(@"\SD\data\cpf001.001.2019-3-7T19-22-37.dura");
                dataFiles.Enqueue(@"\SD\data\cpf001.001.2019-3-7T19-22-37.log");
                dataFiles.Enqueue(@"\SD\data\cpf001.001.2019-3-7T19-22-37.eng");
                dataFiles.Enqueue(@"\SD\data\cpf001.001.2019-3-7T19-22-37.msg");
                dataFiles.Enqueue(@"\SD\data\cpf001.001.2019-3-7T19-22-37.isus");

                
                while (dataFiles.Count > 0)
                {
                    string fileName = (string) dataFiles.Dequeue();
                    // Each file gets at most two ZModem attempts. After a first failure --maxTries
                    // gives 1 and the loop retries; after a second failure it gives 0 and the loop
                    // moves on to the next file.
                    int tries = 0, maxTries = 2;
                    do
                    {
                        // A missing shell prompt gives up on the remaining files and skips Logout,
                        // going straight to the hangup.
                        if (!session.WaitForPrompt()) goto DropLine;
                        result = session.ZModemSendTransaction(fileName);                        
                    } while ((result != 0) && (--maxTries > 0));
                }

                session.Logout();
                   
            }

            DropLine:
            session.Disconnect();
            bool running = true;

            // cnt reaches 0 only when all five dials have failed.
            if (cnt == 0) Assert.Fail("No connection after 5 dial attempts");
            if (!didConnect) return;
            bool hadTimeout = false;
            int timeoutRetries = 0;
            while (running && timeoutRetries < 10)
            {
                messageQueue.processQ();

                //In the default case, you get the connect and pass response.  Otherwise NO ANSWER
                //or BUSY will pass.
                if (!hadTimeout) result = imodem.waitForResponse(IridiumModem1.commands.CONNECT_19200);
                else           result = imodem.waitForResponse(IridiumModem1.commands.NOCONNECT);
                // waitForResponse returns 0 while it is still waiting, so the loop polls again
                // after 10 ms. A return of 1 means a reply arrived. Any other value is a timeout,
                // which switches the wait to NOCONNECT and adds one to timeoutRetries.
                if (result == 0)
                {
                    Thread.Sleep(10);
                }
                else if (result == 1)
                {
                    //Got a response.
                    EngrLogger.Comment("Response from IModem");
                    running = false;  //exit loop
                    if (!hadTimeout) hadTimeout = true;  //get the hangup from the dropped connection abort the first time
                    else running = false;
                }
                else
                {
                    EngrLogger.Comment("No Reponse from IModem");
                    hadTimeout = true;
                    timeoutRetries++;
                }
            }
            // timeoutRetries is never reset, so ten timeouts in total fail the test.
            if (timeoutRetries == 10) Assert.Fail();

            //Now Wait before the next case, That way the server will not have traffic if it needs to restart
            for (int i = 0; i < 6; i++)
            {
                EngrLogger.Comment("Cleanup: " + i);  //delay to let modem fixup or die.
                messageQueue.processQ();
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// runonce is static, so this body runs once per process; MODEM1 is powered before
        /// simpleInit and powerUp.
        /// </summary>
        public void Init()
        {
            if (!runonce)
            {
                imodem = IridiumModem1.Instance;
                mother = MotherBoard.Instance;
                mother.EnableChannelPower(MotherBoard.ChannelNames.MODEM1);
                messageQueue = MessageQueue.Instance;
                runonce = true;
                EngrLogger.Comment("Initializing Iridium Modem");
                imodem.simpleInit();
                imodem.powerUp();
            }
        }
    }
}
