using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace HWModules
{
    /// <summary>
    /// The float's Iridium modem: an A3LA-R on COM3 (19200 8N1) powered by channel 4. Commands
    /// are sent and then polled with waitForResponse while the caller drains the message queue,
    /// so nothing here blocks on the modem except the escape guard time.
    /// </summary>
    public class IridiumModem1 : NAL_A3LAR
    {
        /// <summary>
        /// Bearer services, valued as AT+CBST's speed parameter.
        /// </summary>
        public enum CallSpeed { ISDN_1200 = 66 }

        /// <summary>
        /// Message text for SBDWT, ending in a carriage return; written when the modem says READY.
        /// </summary>
        public StringBuilder SBDWTMsg;

        /// <summary>
        /// How long a command may wait for its result. An SBD session or a call setup goes over
        /// the satellite link and takes much longer than a local command.
        /// </summary>
        private const int CommandTimeoutMs = 5000;
        private const int SatelliteTimeoutMs = 60000;
        private const int EscapeGuardMs = 1000;

        private static IridiumModem1 _instance;
        private static readonly object _lock = new object();
        private bool _waiting;
        private commands _pending;
        private DateTime _started;

        private IridiumModem1()
        {
            _port = new SerialPort("COM3", 19200, Parity.None, 8, StopBits.One);
        }

        public static IridiumModem1 Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new IridiumModem1();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Opens the port, powers the modem and turns command echo off.
        /// </summary>
        public void init()
        {
            simpleInit();
            powerUp();
            sendNoEcho();
        }

        /// <summary>
        /// Opens the port and starts collecting replies, without talking to the modem.
        /// </summary>
        public void simpleInit()
        {
            if (_port.IsOpen) return;
            _port.Open();
            _port.DataReceived += new SerialDataReceivedEventHandler(dataReceived);
        }

        public void powerUp()
        {
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.P_IridModem);
            EngrLogger.Comment("Iridium modem powered");
        }

        public void sendNoEcho() { send("ATE0\r"); }

        public void sendCSQ() { start(commands.CSQ, "AT+CSQ\r"); }

        /// <summary>
        /// Returns the modem to command mode: one guard time of silence before "+++". The reply
        /// comes back through the queue as the result of ESC.
        /// </summary>
        public void sendEscapeSequence()
        {
            Thread.Sleep(EscapeGuardMs);
            DataMode = false;
            _port.DiscardInBuffer();
            start(commands.ESC, "+++");
        }

        public void SelectBearerServiceType(CallSpeed speed)
        {
            send("AT+CBST=" + (int)speed + ",0,1\r");
        }

        internal void dial(byte[] number)
        {
            start(commands.CONNECT_19200, "ATD" + new string(Encoding.UTF8.GetChars(number)) + "\r");
        }

        internal void hangUp() { send("ATH\r"); }

        /// <summary>
        /// Polls a command: the first call sends it (for CONNECT_19200 and NOCONNECT it only
        /// starts waiting, as they are results of a dial or hangup), later calls look at the
        /// result. Returns 0 while waiting, 1 on the expected reply, -1 on another result, -2 on
        /// timeout, -3 when the reply reports a failure (not registered, SBD session failed).
        /// </summary>
        public int waitForResponse(commands command)
        {
            if (!_waiting || _pending != command)
            {
                switch (command)
                {
                    case commands.SBDD2: start(command, "AT+SBDD2\r"); break;
                    case commands.CREG: start(command, "AT+CREG?\r"); break;
                    case commands.CSQ: start(command, "AT+CSQ\r"); break;
                    case commands.SBDWT: start(command, "AT+SBDWT\r"); break;
                    case commands.SBDIX: start(command, "AT+SBDIX\r"); break;
                    case commands.ESC: sendEscapeSequence(); break;
                    default: _waiting = true; _pending = command; _started = DateTime.Now; break;
                }
                return 0;
            }

            Result final = _final;
            if (final == Result.Ready && command == commands.SBDWT)
            {
                _final = Result.None;
                write(SBDWTMsg == null ? "\r" : SBDWTMsg.ToString());
                return 0;
            }
            if (final == Result.None)
            {
                int limit = (command == commands.SBDIX || command == commands.CONNECT_19200) ? SatelliteTimeoutMs : CommandTimeoutMs;
                if ((DateTime.Now - _started).Ticks / TimeSpan.TicksPerMillisecond < limit) return 0;
                _waiting = false;
                EngrLogger.Comment("Iridium " + command.ToString() + " timed out");
                return -2;
            }

            _waiting = false;
            Result expected = Result.Ok;
            if (command == commands.CONNECT_19200) expected = Result.Connect;
            else if (command == commands.NOCONNECT) expected = Result.NoConnect;
            if (final != expected) return -1;
            if (command == commands.CREG && _registration != 1 && _registration != 5) return -3;
            if ((command == commands.SBDD2 || command == commands.SBDWT) && _status != 0) return -3;
            if (command == commands.SBDIX && (_moStatus < 0 || _moStatus > 4)) return -3;
            return 1;
        }

        private void start(commands command, string text)
        {
            _pending = command;
            _waiting = true;
            _started = DateTime.Now;
            _status = 0;
            if (command == commands.SBDIX) _moStatus = -1;
            send(text);
        }

        /// <summary>
        /// Sends a command; a result seen before belongs to an earlier command, so it is cleared.
        /// </summary>
        private void send(string text)
        {
            _final = Result.None;
            write(text);
        }

        private void write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            _port.Write(bytes, 0, bytes.Length);
        }
    }
}
