using System;
using System.Text;
using HWModules;
using SWModules;

namespace SensorModules
{
    /// <summary>
    /// Satlantic OCR-504 radiometer on COM8 (I2C bridge), 19200 8N1, power channel 8, set up for
    /// polled ASCII frames. A frame is "SATDI4" and the serial number, then comma-separated
    /// counts of the four channels, supply volts, frame counter and a checksum (the byte sum,
    /// mod 256, of everything before the last comma). Ctrl-C takes the unit to its command mode;
    /// "start" takes it back to acquisition.
    /// </summary>
    public class Radiometer1
    {
        public const string PortName = "COM8";
        public const int BaudRate = 19200;
        public const string FrameHeader = "SATDI4";
        public const string PollCommand = "poll\r\n";
        public const int Channels = 4;

        private static Radiometer1 _instance;
        private static readonly object _lock = new object();
        private readonly SensorPort _port;
        private readonly StringBuilder _sb = new StringBuilder(128);

        /// <summary>
        /// Latest frame: raw counts of each channel, supply volts and the unit's frame counter.
        /// </summary>
        public readonly int[] Counts = new int[Channels];
        public double SupplyVolts;
        public int FrameCounter;
        public int FrameCount;
        public int BadFrameCount;

        private Radiometer1()
        {
            _port = new SensorPort(PortName, BaudRate, new MessageHandler(processMessage));
        }

        public static Radiometer1 Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new Radiometer1();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Powers the radiometer, opens its port and makes sure it is acquiring, whatever mode the
        /// last session left it in.
        /// </summary>
        public void init()
        {
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.SatlanticOCR504);
            _port.Open();
            _port.Send("start\r\n");
        }

        public void sendPollSample()
        {
            _port.Send(PollCommand);
        }

        /// <summary>
        /// Ctrl-C: the unit stops acquiring and answers in command mode.
        /// </summary>
        public void sendStartCommandMode()
        {
            _port.Send("\x03");
        }

        /// <summary>
        /// Handles one line: a good frame updates the readings, a bad one is counted, anything
        /// else is logged.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            string line = new string(SafeEncoding.GetChars(qRecord.byteArray)).Trim();
            if (line.Length == 0) return;
            if (!line.StartsWith(FrameHeader))
            {
                EngrLogger.Comment("Radiometer: " + line);
                return;
            }
            if (!parseFrame(line))
            {
                BadFrameCount++;
                EngrLogger.Comment("Radiometer bad frame: " + line);
                return;
            }
            FrameCount++;
            _sb.Clear();
            _sb.Append("Radiometer frame ").Append(FrameCounter).Append(" counts");
            for (int i = 0; i < Channels; i++) _sb.Append(' ').Append(Counts[i]);
            _sb.Append(", supply ").Append(SupplyVolts.ToString("F2")).Append(" V");
            EngrLogger.Comment(_sb.ToString());
        }

        /// <summary>
        /// Checks the field count and checksum, then takes the values; false leaves the readings
        /// as they were.
        /// </summary>
        private bool parseFrame(string line)
        {
            string[] f = line.Split(',');
            if (f.Length != Channels + 4) return false;
            int sumEnd = line.LastIndexOf(',');
            int sum = 0;
            for (int i = 0; i < sumEnd; i++) sum += line[i];
            int checksum;
            if (!int.TryParse(f[f.Length - 1], out checksum) || checksum != (sum & 0xFF)) return false;
            int[] counts = new int[Channels];
            for (int i = 0; i < Channels; i++)
                if (!int.TryParse(f[i + 1], out counts[i])) return false;
            double volts;
            int frame;
            if (!double.TryParse(f[Channels + 1], out volts) || !int.TryParse(f[Channels + 2], out frame)) return false;
            Array.Copy(counts, Counts, Channels);
            SupplyVolts = volts;
            FrameCounter = frame;
            return true;
        }
    }
}
