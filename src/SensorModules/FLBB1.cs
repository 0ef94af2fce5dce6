using System;
using System.Text;
using HWModules;
using SWModules;

namespace SensorModules
{
    /// <summary>
    /// WET Labs ECO FLBB on COM9 (I2C bridge), 19200 8N1, power channel 9. "!!!!!" stops it,
    /// "$pkt n" sets the samples sent for each "$run", and each sample is a tab-separated line:
    /// date, time, chlorophyll wavelength, its counts, scattering wavelength, its counts,
    /// thermistor counts.
    /// </summary>
    public class FLBB1
    {
        public const string PortName = "COM9";
        public const int BaudRate = 19200;
        public const int SamplesPerRun = 1;

        private static FLBB1 _instance;
        private static readonly object _lock = new object();
        private readonly SensorPort _port;
        private readonly StringBuilder _sb = new StringBuilder(128);

        /// <summary>
        /// Latest sample, in raw counts.
        /// </summary>
        public int ChlCounts, BbCounts, ThermistorCounts;
        public int SampleCount;
        public int BadLineCount;

        private FLBB1()
        {
            _port = new SensorPort(PortName, BaudRate, new MessageHandler(processMessage));
        }

        public static FLBB1 Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new FLBB1();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Opens the port, stops the meter and sets one sample for each run command.
        /// </summary>
        public void init()
        {
            _port.Open();
            _port.Send("!!!!!\r\n");
            _port.Send("$pkt " + SamplesPerRun + "\r\n");
        }

        public void sendRunCmd()
        {
            _port.Send("$run\r\n");
        }

        /// <summary>
        /// Handles one line: a sample line updates the readings, anything else is logged.
        /// </summary>
        public void processMessage(QRecord qRecord)
        {
            string line = new string(SafeEncoding.GetChars(qRecord.byteArray)).Trim();
            if (line.Length == 0) return;
            string[] f = line.Split('\t');
            // Sample lines start with the meter's date, mm/dd/yy.
            if (f.Length < 2 || f[0].IndexOf('/') < 0)
            {
                EngrLogger.Comment("FLBB: " + line);
                return;
            }
            int chl, bb, therm;
            if (f.Length != 7 || !int.TryParse(f[3], out chl) || !int.TryParse(f[5], out bb) || !int.TryParse(f[6], out therm))
            {
                BadLineCount++;
                EngrLogger.Comment("FLBB bad sample: " + line);
                return;
            }
            ChlCounts = chl;
            BbCounts = bb;
            ThermistorCounts = therm;
            SampleCount++;
            _sb.Clear();
            _sb.Append("FLBB chl ").Append(chl).Append(" bb ").Append(bb).Append(" therm ").Append(therm).Append(" counts");
            EngrLogger.Comment(_sb.ToString());
        }
    }
}
