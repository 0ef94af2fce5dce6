/*
 * Tests the Iridium modem code in two ways. One way types console commands at the shared Terminal
 * and checks both the output and the runner's PASSED lines in Terminal.DebugOutput. The other
 * calls the IridiumModem1 singleton directly. In the direct tests the modem's channel power is
 * cut, so only the replies that Reply feeds through processMessage reach the parser.
 * waitForResponse gives 0 while still waiting, 1 on success and negative values on failure or
 * timeout. Each test that changes power, data mode or the RudicsServer hang-up flag restores it in
 * finally.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using HWModules;
using Stubs;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    public class IridiumTests
    {
        /// <summary>
        /// Terminal.Start unhooks the logger from the terminal started before it, so the logger's
        /// console lines go to whichever test class started a terminal last.
        /// </summary>
        static readonly Terminal term = Terminal.Start();
        /// <summary>
        /// File i gets 1000 + 3000·i random bytes; for example "isus", at i = 4, is 13000 bytes.
        /// </summary>
        static readonly string[] Extensions = { "dura", "log", "eng", "msg", "isus" };

        [Fact]
        public void UtIridiumRunsTheModemCommands()
        {
            // The modem self-test runs slowly, so it gets 120 seconds to bring the prompt back.
            string output = term.Run("ut iridium", 120);
            // Each sub-test must appear as a PASSED line in the debug output, not just in the
            // console text.
            foreach (string test in new[] { "SBDD2", "CREG", "CSQ", "SBDWT", "Hangup" })
                Assert.Contains("PASSED: UnitTestIridium.TestIridium" + test, Terminal.DebugOutput);
            Assert.Contains("Iridium registration status 1", output);
            // The MO status must be 0, but any MOMSN is accepted.
            Assert.Matches(@"Iridium SBDIX MO status 0 MOMSN \d+", output);
        }

        [Fact]
        public void CpfFakeMtSbdIsHandledAsReceived()
        {
            // The backreference \1 requires the MTMSN on the status line to match the number in
            // the "received" line after it, and the message must be 31 bytes long.
            Assert.Matches(@"MT status 1 MTMSN (\d+) MT length 31[^\n]*\n[^\n]*Iridium MT SBD \1 received: FAKE MT SBD \d{4}-",
                term.Run("cpf fakemtsbd"));
        }

        [Fact]
        public void UtRudicsSendsTheFilesWhole()
        {
            // Format "N" gives 32 hex digits with no hyphens, so each run gets its own empty
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "rudics-test-" + Guid.NewGuid().ToString("N"));
            // The received copies are read from this folder in the byte comparison below.
            Environment.SetEnvironmentVariable("RUDICS_SERVER_DIR", folder);
            Environment.SetEnvironmentVariable("RUDICS_PASSWORD", "<password>");
            Directory.CreateDirectory("/SD/data");
            // A fixed seed of 7 makes the file contents the same on every run.
            Random random = new Random(7);
            for (int i = 0; i < Extensions.Length; i++)
            {
                byte[] content = new byte[1000 + 3000 * i];
                random.NextBytes(content);
                File.WriteAllBytes("/SD/data/cpf001.001.2019-3-7T19-22-37." + Extensions[i], content);
            }

            try
            {
                string output = term.Run("ut rudics", 240);
                Assert.Contains("PASSED: UnitTestIridiumRUDICS.TestIridium_BidirectionalTransfer", Terminal.DebugOutput);
                Assert.Contains("PS004 Broadcasting: I am UNIT TEST #: 1", output);
                foreach (string ext in Extensions)
                {
                    string name = "cpf001.001.2019-3-7T19-22-37." + ext;
                    // Each file must arrive whole: the copy in the folder must equal the sent file
                    // byte for byte.
                    Assert.Equal(File.ReadAllBytes("/SD/data/" + name), File.ReadAllBytes(Path.Combine(folder, name)));
                }
            }
            finally
            {
                // A transfer that failed mid-call leaves the call up; hang up for the other tests.
                if (IridiumModem1.Instance.DataMode) new IridiumPosixSession(IridiumModem1.Instance).Disconnect();
            }
        }

        /// <summary>With the modem unpowered only the replies fed in here count.</summary>
        [Fact]
        public void RepliesAreParsedIntoResults()
        {
            // simpleInit runs before the power is cut, and with the modem unpowered no real reply
            // can mix with the ones fed in.
            IridiumModem1 modem = IridiumModem1.Instance;
            modem.simpleInit();
            MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.P_IridModem);
            try
            {
                // The echoed command, the signal line and OK together give 1.
                Assert.Equal(1, Reply(modem, NAL_A3LAR.commands.CSQ, "AT+CSQ", "+CSQ:4", "OK"));
                Assert.Equal(-1, Reply(modem, NAL_A3LAR.commands.CSQ, "ERROR"));
                // Registration status 2 gives -3, while status 5 on the next line gives 1.
                Assert.Equal(-3, Reply(modem, NAL_A3LAR.commands.CREG, "+CREG: 0,2", "OK"));
                Assert.Equal(1, Reply(modem, NAL_A3LAR.commands.CREG, "+CREG: 0,5", "OK"));
                // A bare "1" reply to SBDD2 is taken as a failure (-3).
                Assert.Equal(-3, Reply(modem, NAL_A3LAR.commands.SBDD2, "1", "OK"));
                // An SBDIX reply whose first field is 2 gives 1; a first field of 32, or a reply
                // that does not parse, gives -3.
                Assert.Equal(1, Reply(modem, NAL_A3LAR.commands.SBDIX, "+SBDIX: 2, 12, 0, 3, 0, 0", "OK"));
                Assert.Equal(-3, Reply(modem, NAL_A3LAR.commands.SBDIX, "+SBDIX: 32, 12, 2, 3, 0, 0", "OK"));
                Assert.Equal(-3, Reply(modem, NAL_A3LAR.commands.SBDIX, "+SBDIX: 0, x", "OK"));
                // BUSY in answer to a dial gives -1.
                Assert.Equal(-1, Reply(modem, NAL_A3LAR.commands.CONNECT_19200, "BUSY"));
                // NOCONNECT is expected to give 1 even though no reply lines are fed.
                Assert.Equal(1, Reply(modem, NAL_A3LAR.commands.NOCONNECT));
            }
            finally
            {
                MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.P_IridModem);
            }
        }

        [Fact]
        public void UnansweredCommandTimesOut()
        {
            IridiumModem1 modem = IridiumModem1.Instance;
            modem.simpleInit();
            MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.P_IridModem);
            try
            {
                int result;
                while ((result = modem.waitForResponse(NAL_A3LAR.commands.CSQ)) == 0) Thread.Sleep(100);
                // With no reply fed and power cut, polling ends only when the wait expires, which
                // gives -2.
                Assert.Equal(-2, result);
            }
            finally
            {
                MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.P_IridModem);
            }
        }

        [Fact]
        public void DroppedCarrierEndsLoginAndTheModemAnswersAgain()
        {
            IridiumModem1 modem = IridiumModem1.Instance;
            modem.simpleInit();
            // The modem is powered here; the 1.5-second wait and the queue pass then use up the
            // replies to powerUp and sendNoEcho before the session starts.
            modem.powerUp();
            modem.sendNoEcho();
            Thread.Sleep(1500);
            MessageQueue.Instance.processQMaxLimit();
            // This flag makes the server drop the call before the login prompt, so Login sees a
            // lost carrier.
            RudicsServer.HangUpBeforeLogin = true;
            try
            {
                IridiumPosixSession session = new IridiumPosixSession(modem);
                session.LoginPrompt = "login:";
                // Connect gives 0 once the call is up, and Login then gives -2 when the carrier
                // drops.
                Assert.Equal(0, session.Connect(Encoding.UTF8.GetBytes("00881600000100")));
                Assert.Equal(-2, session.Login());
                // An answered CSQ shows that the modem is back in command mode after the dropped
                // call.
                Assert.Equal(1, Poll(modem, NAL_A3LAR.commands.CSQ));
            }
            finally
            {
                RudicsServer.HangUpBeforeLogin = false;
            }
        }

        /// <summary>
        /// The first call must give 0, which shows the command is pending; the lines are then fed
        /// in, and the second call gives the parsed result.
        /// </summary>
        static int Reply(IridiumModem1 modem, NAL_A3LAR.commands command, params string[] lines)
        {
            Assert.Equal(0, modem.waitForResponse(command));
            foreach (string line in lines)
                modem.processMessage(new QRecord { byteArray = Encoding.ASCII.GetBytes(line) });
            return modem.waitForResponse(command);
        }

        /// <summary>
        /// The modem is powered here, so the queue is pumped until its reply reaches the parser.
        /// </summary>
        static int Poll(IridiumModem1 modem, NAL_A3LAR.commands command)
        {
            int result;
            while ((result = modem.waitForResponse(command)) == 0)
            {
                MessageQueue.Instance.processQ();
                Thread.Sleep(50);
            }
            return result;
        }
    }
}
