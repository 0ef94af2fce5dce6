using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using SWModules;
using Zmodem;

namespace HWModules
{
    /// <summary>
    /// A shell session on a POSIX server reached by a RUDICS call through the modem: dial, log
    /// in, type commands and send files by ZMODEM, log out and hang up. While the call is up the
    /// session reads the modem's port itself; NO CARRIER in the data means the call dropped.
    /// </summary>
    public class IridiumPosixSession
    {
        public string Username, Password, LoginPrompt, PasswordPrompt, CommandPrompt;

        /// <summary>
        /// How long the server may take to show each prompt.
        /// </summary>
        private const int PromptTimeoutMs = 20000;
        private const int LogoutTimeoutMs = 5000;
        private const string NoCarrier = "NO CARRIER";

        private readonly IridiumModem1 _modem;
        private readonly StringBuilder _received = new StringBuilder(256);
        private readonly byte[] _buffer = new byte[128];

        public IridiumPosixSession(IridiumModem1 modem)
        {
            _modem = modem;
        }

        /// <summary>
        /// Dials the number and waits for the call: 0 when connected, negative when the modem
        /// reports no connection (-1) or gives no result (-2).
        /// </summary>
        public int Connect(byte[] number)
        {
            _received.Clear();
            _modem.dial(number);
            int result = waitForModem(NAL_A3LAR.commands.CONNECT_19200);
            return result == 1 ? 0 : result;
        }

        /// <summary>
        /// Answers the login and password prompts and waits for the command prompt. Returns 0
        /// when logged in, -1 when a prompt did not come (no login prompt, or the login was
        /// refused), -2 when the carrier dropped.
        /// </summary>
        public int Login()
        {
            int result = waitFor(LoginPrompt, PromptTimeoutMs);
            if (result < 0) return result;
            writeLine(Username);
            result = waitFor(PasswordPrompt, PromptTimeoutMs);
            if (result < 0) return result;
            writeLine(Password);
            return waitFor(CommandPrompt, PromptTimeoutMs);
        }

        /// <summary>
        /// Has the server show the message to its listeners.
        /// </summary>
        public void Broadcast(string message)
        {
            writeLine("broadcast " + message);
        }

        public bool WaitForPrompt()
        {
            return waitFor(CommandPrompt, PromptTimeoutMs) == 0;
        }

        /// <summary>
        /// Starts rz on the server and sends the file to it by ZMODEM. Returns 0 when the file
        /// went across, -1 otherwise.
        /// </summary>
        public int ZModemSendTransaction(string path)
        {
            writeLine("rz");
            _received.Clear();
            ZmodemSender sender = new ZmodemSender(_modem.IOPort, path);
            int result;
            do
            {
                result = sender.doTasks();
            } while (result == 0);
            EngrLogger.Comment("Zmodem send of " + path + " result " + result);
            return result == 1 ? 0 : -1;
        }

        /// <summary>
        /// Ends the shell; the server then drops the call. The command waits for the prompt, as
        /// anything typed before it (while rz still reads) would be lost.
        /// </summary>
        public void Logout()
        {
            waitFor(CommandPrompt, LogoutTimeoutMs);
            writeLine("logout");
            waitFor(NoCarrier, LogoutTimeoutMs);
        }

        /// <summary>
        /// Escapes to command mode and hangs up. The hangup's result (NO CARRIER) is left for the
        /// caller to wait for.
        /// </summary>
        public void Disconnect()
        {
            _modem.sendEscapeSequence();
            waitForModem(NAL_A3LAR.commands.ESC);
            _modem.hangUp();
        }

        private int waitForModem(NAL_A3LAR.commands command)
        {
            int result;
            while ((result = _modem.waitForResponse(command)) == 0)
            {
                MessageQueue.Instance.processQ();
                Thread.Sleep(50);
            }
            return result;
        }

        /// <summary>
        /// Reads the call's data until text arrives, and consumes it. Returns 0 when it came, -1
        /// on timeout, -2 when the carrier dropped (the modem is then back in command mode).
        /// </summary>
        private int waitFor(string text, int timeoutMs)
        {
            SerialPort port = _modem.IOPort;
            port.ReadTimeout = 200;
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                string s = _received.ToString();
                int at = s.IndexOf(text);
                if (at >= 0)
                {
                    _received.Remove(0, at + text.Length);
                    if (text == NoCarrier) _modem.DataMode = false;
                    return 0;
                }
                if (s.IndexOf(NoCarrier) >= 0)
                {
                    _received.Clear();
                    _modem.DataMode = false;
                    EngrLogger.Comment("Iridium call dropped");
                    return -2;
                }
                if (DateTime.Now >= end) return -1;
                int n = port.Read(_buffer, 0, _buffer.Length);
                _received.Append(SafeEncoding.GetChars(_buffer, 0, n));
            }
        }

        private void writeLine(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text + "\r");
            _modem.IOPort.Write(bytes, 0, bytes.Length);
        }
    }
}
