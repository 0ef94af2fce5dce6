using System;
using System.IO.Ports;
using System.Text;
using GHI.Processor;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// A u-blox receiver polled with its proprietary PUBX messages.
    /// </summary>
    public class gpsUBlox
    {
        /// <summary>
        /// A fix as NMEA text: latitude ddmm.mmmmm and longitude dddmm.mmmmm, each followed by
        /// its hemisphere letter (e.g. 3648.12345N). Both stay empty without a fix.
        /// </summary>
        public class GPSPosition
        {
            public StringBuilder latSB = new StringBuilder(16);
            public StringBuilder lonSB = new StringBuilder(16);
        }

        /// <summary>
        /// True when the text between '$' and '*' XORs to the two hex digits after '*'.
        /// </summary>
        internal static bool checksumOK(string sentence)
        {
            int star = sentence.LastIndexOf('*');
            if (sentence.Length < 1 || sentence[0] != '$' || star < 1 || star + 3 > sentence.Length) return false;
            int sum = 0;
            for (int i = 1; i < star; i++) sum ^= sentence[i];
            try
            {
                return Convert.ToInt32(sentence.Substring(star + 1, 2), 16) == sum;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fills position from a PUBX,00 sentence (fields: 2 time, 3/4 latitude and N/S, 5/6
        /// longitude and E/W, 8 navigation status). False, position untouched, when there is no
        /// fix (status NF) or a field is missing.
        /// </summary>
        internal static bool parsePUBX00(string sentence, GPSPosition position)
        {
            string[] f = sentence.Split(',');
            if (f.Length < 9 || f[0] != "$PUBX" || f[1] != "00" || f[8] == "NF") return false;
            if (f[3].Length == 0 || f[5].Length == 0) return false;
            if ((f[4] != "N" && f[4] != "S") || (f[6] != "E" && f[6] != "W")) return false;
            position.latSB.Clear();
            position.latSB.Append(f[3]).Append(f[4]);
            position.lonSB.Clear();
            position.lonSB.Append(f[5]).Append(f[6]);
            return true;
        }

        /// <summary>
        /// Reads UTC from a PUBX,04 sentence: field 2 hhmmss.ss, field 3 ddmmyy.
        /// </summary>
        internal static bool parsePUBX04Time(string sentence, out DateTime utc)
        {
            utc = DateTime.MinValue;
            string[] f = sentence.Split(',');
            if (f.Length < 4 || f[0] != "$PUBX" || f[1] != "04" || f[2].Length < 6 || f[3].Length != 6) return false;
            try
            {
                utc = new DateTime(2000 + int.Parse(f[3].Substring(4, 2)), int.Parse(f[3].Substring(2, 2)), int.Parse(f[3].Substring(0, 2)),
                    int.Parse(f[2].Substring(0, 2)), int.Parse(f[2].Substring(2, 2)), int.Parse(f[2].Substring(4, 2)));
            }
            catch
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The GPS on COM5 (9600 8N1, power channel 15). Each call polls the receiver and waits for
    /// its answer, skipping any other sentence it sends meanwhile.
    /// </summary>
    public class GPS1 : gpsUBlox
    {
        public const string PortName = "COM5";
        public const int BaudRate = 9600;
        /// <summary>
        /// How long a poll waits for its answer: the receiver answers within its next second.
        /// </summary>
        public const int ReplyTimeoutMilliseconds = 2000;
        private const string PollPosition = "$PUBX,00*33\r\n";
        private const string PollTime = "$PUBX,04*37\r\n";

        private static GPS1 _instance;
        private static readonly object _lock = new object();
        private readonly SerialPort _port;
        private readonly byte[] _rxBuffer = new byte[64];
        private readonly StringBuilder _lineSB = new StringBuilder(128);

        private GPS1()
        {
            _port = new SerialPort(PortName, BaudRate, Parity.None, 8, StopBits.One);
            _port.ReadTimeout = 100;
        }

        public static GPS1 Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new GPS1();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Sets the processor's local time and the real-time clock to the receiver's UTC; leaves
        /// both alone when no valid time comes back.
        /// </summary>
        public void synchToGPSTime()
        {
            DateTime utc;
            string reply = poll(PollTime, "$PUBX,04,");
            if (reply == null || !parsePUBX04Time(reply, out utc))
            {
                EngrLogger.Comment("GPS: no time from the receiver, clock not set");
                return;
            }
            Utility.SetLocalTime(utc);
            RealTimeClock.SetDateTime(utc);
            EngrLogger.Comment("GPS: clock set to " + utc.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
        }

        /// <summary>
        /// Polls PUBX,00 and returns the fix; its latitude and longitude are empty without one.
        /// </summary>
        public GPSPosition getPUBX00Position()
        {
            GPSPosition position = new GPSPosition();
            string reply = poll(PollPosition, "$PUBX,00,");
            if (reply != null && parsePUBX00(reply, position))
                EngrLogger.Comment("GPS: position " + position.latSB.ToString() + " " + position.lonSB.ToString());
            else
                EngrLogger.Comment("GPS: no fix");
            return position;
        }

        /// <summary>
        /// Sends a poll and returns the first sentence that starts with header and has a good
        /// checksum, or null after ReplyTimeoutMilliseconds.
        /// </summary>
        private string poll(string request, string header)
        {
            lock (_lock)
            {
                if (!_port.IsOpen) _port.Open();
                _port.DiscardInBuffer();
                byte[] bytes = Encoding.UTF8.GetBytes(request);
                _port.Write(bytes, 0, bytes.Length);
                _lineSB.Clear();
                DateTime end = DateTime.Now.AddMilliseconds(ReplyTimeoutMilliseconds);
                while (DateTime.Now < end)
                {
                    int n = _port.Read(_rxBuffer, 0, _rxBuffer.Length);
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)_rxBuffer[i];
                        if (c != '\n')
                        {
                            if (c != '\r' && _lineSB.Length < _lineSB.Capacity) _lineSB.Append(c);
                            continue;
                        }
                        string sentence = _lineSB.ToString();
                        _lineSB.Clear();
                        if (sentence.IndexOf(header) == 0 && checksumOK(sentence)) return sentence;
                    }
                }
                return null;
            }
        }
    }
}
