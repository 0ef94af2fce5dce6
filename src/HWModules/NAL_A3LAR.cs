using System;
using System.IO.Ports;
using System.Text;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// Driver of the NAL A3LA-R Iridium modem: collects the modem's reply lines into QRecords and
    /// parses them into the modem's state (signal, registration, the last SBD session, an MT
    /// message) and the final result code that the command in progress waits for. Once the modem
    /// answers CONNECT, received bytes are left in the port for whoever talks to the far end.
    /// </summary>
    public class NAL_A3LAR
    {
        public enum commands { SBDD2, CREG, CSQ, SBDWT, SBDIX, ESC, CONNECT_19200, NOCONNECT }

        /// <summary>
        /// Final result codes of the modem; None until one arrives after a command was sent.
        /// </summary>
        protected enum Result { None, Ok, Error, Ready, Connect, NoConnect }

        protected SerialPort _port;
        protected Result _final = Result.None;
        /// <summary>
        /// The number line that SBDD2 and SBDWT give before OK (0 means success).
        /// </summary>
        protected int _status;
        protected int _signalQuality = -1;
        protected int _registration = -1;
        protected int _moStatus = -1, _momsn, _mtStatus, _mtmsn, _mtLength, _mtQueued;
        protected readonly StringBuilder _mtMessage = new StringBuilder(340);
        private bool _dataMode;
        private bool _readingMT;
        private readonly byte[] _rx = new byte[512];
        private int _rxCount;
        private readonly object _rxLock = new object();

        /// <summary>
        /// Builds an MT SBD message and hands it to the modem's reply handling as if an SBDIX
        /// session had brought it and SBDRT had read it out, so the receive path can be tried
        /// without a satellite.
        /// </summary>
        public static void fakeMTSBD()
        {
            NAL_A3LAR modem = IridiumModem1.Instance;
            string text = "FAKE MT SBD " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            modem.handleLine("+SBDIX: 0, " + modem._momsn + ", 1, " + (modem._mtmsn + 1) + ", " + text.Length + ", 0");
            modem.handleLine("+SBDRT:");
            modem.handleLine(text);
        }

        /// <summary>
        /// True while a call is up and the port carries the far end's bytes instead of replies.
        /// </summary>
        internal bool DataMode
        {
            get { return _dataMode; }
            set
            {
                lock (_rxLock)
                {
                    _dataMode = value;
                    _rxCount = 0;
                }
            }
        }

        internal SerialPort IOPort { get { return _port; } }

        protected void dataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_rxLock)
            {
                while (!_dataMode && _port.BytesToRead > 0)
                {
                    int b = _port.ReadByte();
                    if (b < 0) break;
                    if (b != '\r' && b != '\n')
                    {
                        if (_rxCount < _rx.Length) _rx[_rxCount++] = (byte)b;
                        continue;
                    }
                    if (_rxCount == 0) continue;
                    MessageQueue.Instance.Enqueue(processMessage, _rx, _rxCount);
                    // The bytes after CONNECT belong to the far end, so they stay in the port.
                    if (startsWith(_rx, _rxCount, "CONNECT")) _dataMode = true;
                    _rxCount = 0;
                }
            }
        }

        private static bool startsWith(byte[] line, int length, string text)
        {
            if (length < text.Length) return false;
            for (int i = 0; i < text.Length; i++)
                if (line[i] != text[i]) return false;
            return true;
        }

        private void handleLine(string line)
        {
            QRecord record = new QRecord(processMessage);
            record.byteArray = Encoding.UTF8.GetBytes(line);
            record.timeStamp = DateTime.Now;
            record.state = SV.CurrentState;
            processMessage(record);
        }

        /// <summary>
        /// Parses one reply line. Echoed commands are skipped; information lines update the
        /// modem's state and are logged; result codes end the command in progress.
        /// </summary>
        internal void processMessage(QRecord record)
        {
            string line = new string(SafeEncoding.GetChars(record.byteArray, 0, record.byteArray.Length)).Trim();
            if (_readingMT)
            {
                _readingMT = false;
                _mtMessage.Clear().Append(line);
                EngrLogger.Comment("Iridium MT SBD " + _mtmsn + " received: " + line);
                return;
            }
            if (line.Length == 0 || line.StartsWith("AT")) return;
            if (line == "OK") _final = Result.Ok;
            else if (line == "ERROR") _final = Result.Error;
            else if (line == "READY") _final = Result.Ready;
            else if (line.StartsWith("CONNECT")) _final = Result.Connect;
            else if (line == "NO CARRIER" || line == "BUSY" || line == "NO ANSWER" || line == "NO DIALTONE")
                _final = Result.NoConnect;
            else if (line.Length == 1 && line[0] >= '0' && line[0] <= '9') _status = line[0] - '0';
            else if (line.StartsWith("+CSQ:"))
            {
                int[] f = fields(line, 1);
                if (f == null) return;
                _signalQuality = f[0];
                EngrLogger.Comment("Iridium signal quality " + _signalQuality);
            }
            else if (line.StartsWith("+CREG:"))
            {
                int[] f = fields(line, 2);
                if (f == null) return;
                _registration = f[1];
                EngrLogger.Comment("Iridium registration status " + _registration);
            }
            else if (line.StartsWith("+SBDIX:"))
            {
                int[] f = fields(line, 6);
                if (f == null) return;
                _moStatus = f[0]; _momsn = f[1]; _mtStatus = f[2]; _mtmsn = f[3]; _mtLength = f[4]; _mtQueued = f[5];
                EngrLogger.Comment("Iridium SBDIX MO status " + _moStatus + " MOMSN " + _momsn + " MT status " + _mtStatus +
                    " MTMSN " + _mtmsn + " MT length " + _mtLength + " MT queued " + _mtQueued);
            }
            else if (line.StartsWith("+SBDRT:")) _readingMT = true;
            else EngrLogger.Comment("Iridium: " + line);
        }

        /// <summary>
        /// The comma-separated numbers after the colon of an information line; null when there
        /// are fewer than count or one is not a number.
        /// </summary>
        private static int[] fields(string line, int count)
        {
            string[] parts = line.Substring(line.IndexOf(':') + 1).Split(',');
            if (parts.Length < count) return null;
            int[] values = new int[count];
            try
            {
                for (int i = 0; i < count; i++) values[i] = int.Parse(parts[i].Trim());
            }
            catch (Exception)
            {
                return null;
            }
            return values;
        }
    }
}
