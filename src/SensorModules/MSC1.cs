using System;
using System.Text;
using HWModules;
using SWModules;

namespace SensorModules
{
    /// <summary>
    /// The multi-sensor controller on COM6 (9600 8N1, power channel 5). The commands send one line
    /// each (protocol in MSC); the Sequence... methods are called once per state machine cycle
    /// and return 0 while running, 1 when done and a negative value on failure, so the mission
    /// loop never blocks on the controller.
    /// </summary>
    public class MSC1 : MSC
    {
        public const string PortName = "COM6";
        public const int Baud = 9600;
        /// <summary>
        /// Sequencer result when the controller holds no errors to download.
        /// </summary>
        public const short NoErrors = -3;
        /// <summary>
        /// Tries of the wake step; a suspended controller may miss the first.
        /// </summary>
        private const short MaxAttempts = 3;
        private static readonly TimeSpan WakeTimeout = new TimeSpan(0, 0, 2);
        private static readonly TimeSpan CommandTimeout = new TimeSpan(0, 0, 5);
        /// <summary>
        /// A deep sample takes the controller a few seconds before it answers.
        /// </summary>
        private static readonly TimeSpan SampleTimeout = new TimeSpan(0, 0, 15);

        private static MSC1 _instance;
        private static readonly object _lock = new object();

        public SampleMode CurrentMode = SampleMode.deep;

        private long _ctdTime;
        private float _temperature, _salinity, _pressure;
        private int _fitLo, _fitHi, _specLo, _specHi;
        private int _errorCount, _errorIndex;
        private float[] _spectrum = new float[0];

        /// <summary>
        /// Modes of the samples a T1T2 sequence takes: T1 the full spectrum, T2 the fit window.
        /// </summary>
        private SampleMode[] _sampleArray = new SampleMode[0];
        private readonly SampleMode[] _oneSample = new SampleMode[1];
        private int _sampleIndex;

        private short _remAttempts;
        private short _ctdSeq = -1, _fitSeq = -1, _specSeq = -1, _errSeq = -1, _cfgSeq = -1, _samplesSeq = -1, _sampleSeq = -1;
        private readonly StringBuilder _sb = new StringBuilder(128);

        private MSC1()
        {
            openPort(PortName, Baud);
        }

        public static MSC1 Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new MSC1();
                    return _instance;
                }
            }
        }

        public void Wake() { send("WAKE", null); }
        public void ReqSensorConfig() { send("SCFG", null); }
        public void ReqSendErrorCount() { send("ERRC", null); }
        public void ReqPowerCount() { send("PWRC", null); }
        public void ReqMscSampleCount() { send("SCNT", null); }
        public void ReqSampleTime() { send("STIM", null); }
        public void ReqMscConfig() { send("MCFG", null); }
        public void InitMsc() { send("INIT", null); }
        public void Suspend() { send("SUSP", null); }
        public void ReqRTC() { send("RTC", null); }
        public void ReqCTD() { send("CTD", null); }
        public void ReqFitWindow() { send("FIT", null); }
        public void ReqSpectra() { send("SPEC", null); }
        public void ReqMode() { send("MODE", null); }
        public void SetRTC() { send("RTC", Utils.dateTimeToPosixTime(DateTime.Now).ToString()); }
        public void SendMode() { send("MODE", CurrentMode == SampleMode.deep ? "DEEP" : "FIT"); }
        private void sendCtd() { send("CTD", _ctdTime + "," + _temperature.ToString("F3") + "," + _salinity.ToString("F3") + "," + _pressure.ToString("F2")); }
        private void sendFit() { send("FIT", _fitLo + "," + _fitHi); }
        private void sendSpectra() { send("SPEC", _specLo + "," + _specHi); }
        private void reqError() { send("ERR", _errorIndex.ToString()); }
        private void sample() { send("SAMP", null); }

        /// <summary>
        /// Keeps the CTD values (POSIX time, degC, PSU, dbar) that the next sequence sends: the
        /// controller corrects its nitrate and pH for them.
        /// </summary>
        public void SetCTDValues(long time, float temperature, float salinity, float pressure)
        {
            _ctdTime = time;
            _temperature = temperature;
            _salinity = salinity;
            _pressure = pressure;
        }

        public short SequenceSendCtdValues()
        {
            return commandSequence(ref _ctdSeq, sendCtd);
        }

        public short SequenceSendFitValues(int lo, int hi)
        {
            _fitLo = lo;
            _fitHi = hi;
            return commandSequence(ref _fitSeq, sendFit);
        }

        public short SequenceSendSpectraValues(int lo, int hi)
        {
            _specLo = lo;
            _specHi = hi;
            return commandSequence(ref _specSeq, sendSpectra);
        }

        /// <summary>
        /// Wake, then the one command.
        /// </summary>
        private short commandSequence(ref short seq, SendCommand cmd)
        {
            switch (begin(ref seq))
            {
                case 0: return wakeStep(ref seq);
                case 1: return CheckStateAndAdvance(WaitForResponse(cmd, CommandTimeout), ref seq);
                default: return finish(ref seq);
            }
        }

        /// <summary>
        /// Reads the error count, then each error into the engineering log; NoErrors when there
        /// are none.
        /// </summary>
        public short SequenceDownloadErrors()
        {
            short r;
            switch (begin(ref _errSeq))
            {
                case 0: return wakeStep(ref _errSeq);
                case 1:
                    _errorIndex = 0;
                    r = CheckStateAndAdvance(WaitForResponse(ReqSendErrorCount, CommandTimeout), ref _errSeq);
                    if (_errSeq == 2 && _errorCount == 0)
                    {
                        _errSeq = -1;
                        return NoErrors;
                    }
                    return r;
                case 2:
                    r = WaitForResponse(reqError, CommandTimeout);
                    if (r == Done && ++_errorIndex < _errorCount) return Waiting;
                    return CheckStateAndAdvance(r, ref _errSeq);
                default: return finish(ref _errSeq);
            }
        }

        /// <summary>
        /// Reads the sensor and controller configurations into the log; suspends the controller
        /// afterwards when asked.
        /// </summary>
        public short SequenceGetConfigs(bool suspendWhenDone)
        {
            switch (begin(ref _cfgSeq))
            {
                case 0: return wakeStep(ref _cfgSeq);
                case 1: return CheckStateAndAdvance(WaitForResponse(ReqSensorConfig, CommandTimeout), ref _cfgSeq);
                case 2: return CheckStateAndAdvance(WaitForResponse(ReqMscConfig, CommandTimeout), ref _cfgSeq);
                case 3:
                    if (!suspendWhenDone) return CheckStateAndAdvance(Done, ref _cfgSeq);
                    return CheckStateAndAdvance(WaitForResponse(Suspend, CommandTimeout), ref _cfgSeq);
                default: return finish(ref _cfgSeq);
            }
        }

        /// <summary>
        /// Loads the T1 (deep) and T2 (fit) samples and puts the sequencers at their first step.
        /// </summary>
        public void startT1T2SampleSequence()
        {
            _sampleArray = new SampleMode[] { SampleMode.deep, SampleMode.fit };
            ResetSequencers();
        }

        /// <summary>
        /// Puts every sequencer back at its first step and forgets the command in flight.
        /// </summary>
        public void ResetSequencers()
        {
            _ctdSeq = _fitSeq = _specSeq = _errSeq = _cfgSeq = _samplesSeq = _sampleSeq = -1;
            dropPending();
        }

        public short SequenceT1T2Samples()
        {
            return sequenceSamples(_sampleArray);
        }

        /// <summary>
        /// One pH and nitrate sample in CurrentMode.
        /// </summary>
        public short SequencePHandNO3Samples()
        {
            _oneSample[0] = CurrentMode;
            return sequenceSamples(_oneSample);
        }

        /// <summary>
        /// Wake, set mode, sample, read the spectrum. Started by a samples sequence it skips the
        /// wake, the controller being awake already.
        /// </summary>
        public short SequenceSample(SampleMode mode)
        {
            switch (begin(ref _sampleSeq))
            {
                case 0: return wakeStep(ref _sampleSeq);
                case 1:
                    CurrentMode = mode;
                    return CheckStateAndAdvance(WaitForResponse(SendMode, CommandTimeout), ref _sampleSeq);
                case 2: return CheckStateAndAdvance(WaitForResponse(sample, SampleTimeout), ref _sampleSeq);
                case 3: return CheckStateAndAdvance(WaitForResponse(ReqSpectra, CommandTimeout), ref _sampleSeq);
                default: return finish(ref _sampleSeq);
            }
        }

        /// <summary>
        /// Wake, send the CTD values, take each sample of modes, suspend.
        /// </summary>
        private short sequenceSamples(SampleMode[] modes)
        {
            switch (begin(ref _samplesSeq))
            {
                case 0: return wakeStep(ref _samplesSeq);
                case 1:
                    _sampleIndex = 0;
                    _sampleSeq = 1;
                    return CheckStateAndAdvance(WaitForResponse(sendCtd, CommandTimeout), ref _samplesSeq);
                case 2:
                    if (_sampleIndex >= modes.Length) return CheckStateAndAdvance(Done, ref _samplesSeq);
                    short r = SequenceSample(modes[_sampleIndex]);
                    if (r == Done && ++_sampleIndex < modes.Length)
                    {
                        _sampleSeq = 1;
                        return Waiting;
                    }
                    return CheckStateAndAdvance(r, ref _samplesSeq);
                case 3: return CheckStateAndAdvance(WaitForResponse(Suspend, CommandTimeout), ref _samplesSeq);
                default: return finish(ref _samplesSeq);
            }
        }

        /// <summary>
        /// Starts a sequence that is idle, with a full retry budget; gives its step.
        /// </summary>
        private short begin(ref short seq)
        {
            if (seq < 0)
            {
                seq = 0;
                _remAttempts = MaxAttempts;
            }
            return seq;
        }

        private short wakeStep(ref short seq)
        {
            return CheckStateAndTryAgain(WaitForResponse(Wake, WakeTimeout), ref seq, ref _remAttempts);
        }

        private short finish(ref short seq)
        {
            seq = -1;
            return Done;
        }

        protected override bool parseReply(string[] f)
        {
            _sb.Clear();
            _sb.Append("MSC ");
            try
            {
                string name = f[0];
                if (name == "RTC")
                {
                    long t = long.Parse(f[1]);
                    _sb.Append("clock ").Append(posixToString(t)).Append(", ");
                    _sb.Append(t - Utils.dateTimeToPosixTime(DateTime.Now)).Append(" s from the float's");
                }
                else if (name == "MODE")
                {
                    CurrentMode = f[1] == "FIT" ? SampleMode.fit : SampleMode.deep;
                    _sb.Append("mode ").Append(f[1]);
                }
                else if (name == "ERRC")
                {
                    _errorCount = int.Parse(f[1]);
                    _sb.Append("errors: ").Append(_errorCount);
                }
                else if (name == "ERR")
                    _sb.Append("error ").Append(f[1]).Append(" at ").Append(posixToString(long.Parse(f[2]))).Append(": ").Append(f[3]);
                else if (name == "STIM")
                    _sb.Append("last sample ").Append(posixToString(long.Parse(f[1])));
                else if (name == "SAMP")
                {
                    _sb.Append("sample ").Append(f[5]).Append(" (").Append(f[2]).Append(") at ").Append(posixToString(long.Parse(f[1])));
                    _sb.Append(": pH ").Append(double.Parse(f[3]).ToString("F3")).Append(", NO3 ").Append(double.Parse(f[4]).ToString("F2")).Append(" umol/L");
                }
                else if (name == "SPEC")
                    parseSpectrum(f);
                else
                {
                    _sb.Append(name);
                    for (int i = 1; i < f.Length; i++) _sb.Append(i == 1 ? ": " : " ").Append(f[i]);
                }
            }
            catch (Exception)
            {
                EngrLogger.Comment("MSC bad reply to " + f[0]);
                return false;
            }
            EngrLogger.Comment(_sb.ToString());
            return true;
        }

        /// <summary>
        /// Keeps the last spectrum (lo, hi, n, n absorbances) and logs its window and peak.
        /// </summary>
        private void parseSpectrum(string[] f)
        {
            int lo = int.Parse(f[1]), hi = int.Parse(f[2]), n = int.Parse(f[3]);
            if (f.Length != n + 4) throw new ArgumentException("spectrum length");
            if (_spectrum.Length != n) _spectrum = new float[n];
            int peak = 0;
            for (int i = 0; i < n; i++)
            {
                _spectrum[i] = (float)double.Parse(f[i + 4]);
                if (_spectrum[i] > _spectrum[peak]) peak = i;
            }
            _sb.Append("spectral window ").Append(lo).Append('-').Append(hi).Append(" nm, ").Append(n).Append(" channels");
            if (n > 1)
                _sb.Append(", peak absorbance ").Append(_spectrum[peak].ToString("F4")).Append(" at ").Append(lo + peak * (hi - lo) / (n - 1)).Append(" nm");
        }

        private static string posixToString(long t)
        {
            return Utils.PosixEpoch.AddTicks(t * TimeSpan.TicksPerSecond).ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
