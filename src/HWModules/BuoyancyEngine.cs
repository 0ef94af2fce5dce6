using System;
using Microsoft.SPOT.Hardware;
using SWModules;

namespace HWModules
{
    /// <summary>
    /// The buoyancy engine: the pump motor that moves oil between the inner bellows and the
    /// outer bladder, the motorized valve, the string pot that measures the bellows position, and
    /// the depth controller that turns a depth error into a pump jog velocity. A positive jog
    /// velocity pulls the bellows in (position falls) and raises buoyancy.
    /// </summary>
    public class BuoyancyEngine
    {
        /// <summary>
        /// The string pot's ADC: an I2C delta-sigma converter on the LHE slot whose 32-bit reading
        /// is offset binary (0x80000000 is 0 V), sent most significant byte first.
        /// </summary>
        public const ushort StringPotAdcAddress = 0x24;
        public const int StringPotAdcSlot = LheBoard.I2CSlot;
        private const byte AdcConversionConfig = 0x00;

        /// <summary>
        /// Accelerations (counts/s^2) of a normal start and of a soft start.
        /// </summary>
        public const int Acceleration = 1000000;
        public const int SoftStartAcceleration = 100000;

        /// <summary>
        /// How long the valve may take to reach a commanded end, and the poll interval.
        /// </summary>
        private const int ValveTimeoutMs = 5000;
        private const int ValvePollMs = 100;

        /// <summary>
        /// Dual lead compensator K (s+Z)^2/(s+P)^2 from depth error (dbar) to pump speed
        /// (rev/s), its output limit, and the encoder's counts per revolution (times 4 for
        /// quadrature) that turn rev/s into a jog velocity.
        /// </summary>
        private const double LeadGain = 40.0;
        private const double LeadZero = 0.05;
        private const double LeadPole = 0.5;
        private const double MaxPumpRevPerSecond = 50.0;
        private const int CountsPerRev = 512;
        /// <summary>
        /// The reference governor moves the depth reference towards the target at most this fast
        /// (dbar/s), so a far target does not saturate the controller at once.
        /// </summary>
        private const double MaxReferenceRate = 0.1;

        private static BuoyancyEngine _instance;
        private static readonly object _lock = new object();

        private readonly MotherBoard _mb = MotherBoard.Instance;
        private readonly I2CPortBase _adc;
        private readonly byte[] _adcBytes = new byte[4];
        private ElmoTwitter _elmo;

        private double _b0, _b1, _b2, _a1, _a2;
        private readonly double[] _x = new double[3];
        private readonly double[] _y = new double[3];
        private double _reference;
        private double _referenceStep;

        /// <summary>
        /// Powers the string pot so the bellows position can be read from the start.
        /// </summary>
        private BuoyancyEngine()
        {
            _adc = new I2CPortBase(new I2CDevice.Configuration(StringPotAdcAddress, 100), StringPotAdcSlot);
            _mb.EnableChannelPower(MotherBoard.ChannelNames.BellowsPosition);
        }

        public static BuoyancyEngine Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new BuoyancyEngine();
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Readies the pump motor and the depth controller for the command mode sample period.
        /// </summary>
        public void init()
        {
            initPumpMotor();
            calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
        }

        /// <summary>
        /// Puts the pump drive in jog velocity mode with the motor off.
        /// </summary>
        public void initPumpMotor()
        {
            motor.init();
        }

        /// <summary>
        /// Pumps the bellows in at jogVelocity counts/s, whatever its sign; a soft start ramps
        /// up slowly to spare the supply.
        /// </summary>
        public void increaseBuoyancy(int jogVelocity, bool softStart)
        {
            motor.jog(Math.Abs(jogVelocity), softStart ? SoftStartAcceleration : Acceleration);
        }

        /// <summary>
        /// Pumps the bellows out at jogVelocity counts/s, whatever its sign.
        /// </summary>
        public void decreaseBuoyancy(int jogVelocity)
        {
            motor.jog(-Math.Abs(jogVelocity), Acceleration);
        }

        public void stopMotor()
        {
            motor.stopMotor();
        }

        public void stopMotorAndCloseValve()
        {
            stopMotor();
            closeMV();
        }

        /// <summary>
        /// Powers the valve, drives it open and waits for its opened input (active low).
        /// </summary>
        public void openMV()
        {
            _mb.EnableChannelPower(MotherBoard.ChannelNames.MotVbr);
            _mb.openMV();
            EngrLogger.Comment(waitForValve(true) ? "MV opened" : "MV open timed out");
        }

        public void closeMV()
        {
            _mb.EnableChannelPower(MotherBoard.ChannelNames.MotVbr);
            _mb.closeMV();
            EngrLogger.Comment(waitForValve(false) ? "MV closed" : "MV close timed out");
        }

        /// <summary>
        /// Asks the drive for VX, ID, IQ, MF, MO and SO; the replies go on the MessageQueue.
        /// </summary>
        public void getPumpMotorStats()
        {
            motor.getMotorStats();
        }

        /// <summary>
        /// The raw offset-binary reading of the string pot ADC; 0 when the ADC does not answer.
        /// </summary>
        public int getBellowsADCValue()
        {
            if (!_adc.ReadRegisters(AdcConversionConfig, _adcBytes))
            {
                EngrLogger.Comment("String pot ADC not answering");
                return 0;
            }
            return (_adcBytes[0] << 24) | (_adcBytes[1] << 16) | (_adcBytes[2] << 8) | _adcBytes[3];
        }

        /// <summary>
        /// Bellows position (mm) from the ADC and MissionConfig's string pot calibration; NaN
        /// when the ADC does not answer.
        /// </summary>
        public double getBellowsPositionStringPot(bool log)
        {
            int raw = getBellowsADCValue();
            double position = raw == 0 ? double.NaN : positionFromAdc(raw);
            if (log) EngrLogger.Comment("Bellows position = " + position.ToString("F2") + " mm");
            return position;
        }

        /// <summary>
        /// Turns the offset-binary reading into a signed code, then into millimetres.
        /// </summary>
        internal static double positionFromAdc(int raw)
        {
            int signed = raw ^ unchecked((int)0x80000000);
            return signed / MissionConfig.StringPotInverseSlope + MissionConfig.StringPotIntercept;
        }

        /// <summary>
        /// Discretizes the dual lead compensator for a controller that runs every samplePeriod
        /// seconds (one CTD sample), by the bilinear transform of each lead (s+Z)/(s+P).
        /// </summary>
        public void calcPIDConstants(int samplePeriod)
        {
            double w = 2.0 / samplePeriod;
            double n0 = (w + LeadZero) / (w + LeadPole);
            double n1 = (LeadZero - w) / (w + LeadPole);
            double d1 = (LeadPole - w) / (w + LeadPole);
            _b0 = LeadGain * n0 * n0;
            _b1 = LeadGain * 2.0 * n0 * n1;
            _b2 = LeadGain * n1 * n1;
            _a1 = 2.0 * d1;
            _a2 = d1 * d1;
            _referenceStep = MaxReferenceRate * samplePeriod;
        }

        /// <summary>
        /// Starts the reference at the present depth and clears the controller's history, so a
        /// new run starts from rest. Depths are negative downwards.
        /// </summary>
        public void InitializeReferenceGovernor(double target, double depth)
        {
            _reference = depth;
            for (int i = 0; i < _x.Length; i++)
            {
                _x[i] = 0.0;
                _y[i] = 0.0;
            }
            EngrLogger.Comment("Reference governor from " + depth.ToString("F2") + " to " + target.ToString("F2"));
        }

        /// <summary>
        /// One controller step: moves the reference towards target, runs the dual lead
        /// compensator on the reference's error to depth (both negative downwards), limits it to
        /// the pump's speed and returns the jog velocity; positive means increase buoyancy.
        /// </summary>
        public int DualLeadDepthController(double target, double depth)
        {
            if (target > _reference + _referenceStep) _reference += _referenceStep;
            else if (target < _reference - _referenceStep) _reference -= _referenceStep;
            else _reference = target;

            for (int i = _x.Length - 1; i > 0; i--)
            {
                _x[i] = _x[i - 1];
                _y[i] = _y[i - 1];
            }
            _x[0] = _reference - depth;
            double output = _b0 * _x[0] + _b1 * _x[1] + _b2 * _x[2] - _a1 * _y[1] - _a2 * _y[2];

            // The history keeps the limited output, so the compensator does not wind up while the
            // pump runs at full speed.
            if (output > MaxPumpRevPerSecond) _y[0] = MaxPumpRevPerSecond;
            else if (output < -MaxPumpRevPerSecond) _y[0] = -MaxPumpRevPerSecond;
            else _y[0] = output;
            int jogVelocity = (int)(_y[0] * CountsPerRev * 4.0);

            EngrLogger.writeToColumns(EngrLiterals.ColumnNums.Timestamp, DateTime.Now,
                EngrLiterals.ColumnNums.CurrentState, "Dual Lead Depth Controller",
                EngrLiterals.ColumnNums.BPPosition, getBellowsPositionStringPot(false).ToString("F2"),
                EngrLiterals.ColumnNums.BusVoltage, SV.busVoltage,
                EngrLiterals.ColumnNums.SetPoint, _reference.ToString("F2"),
                EngrLiterals.ColumnNums.Pressure, depth.ToString("F2"),
                EngrLiterals.ColumnNums.LGMDualLeadCompOut, output.ToString("F3"),
                EngrLiterals.ColumnNums.LGMDualLeadCompOutLimited, _y[0].ToString("F3"),
                EngrLiterals.ColumnNums.PumpJVDualLeadCompOutLimited, jogVelocity);
            return jogVelocity;
        }

        /// <summary>
        /// Polls the status inputs (active low) until the valve is open, or has stopped short of
        /// open after a close; false on timeout.
        /// </summary>
        private bool waitForValve(bool open)
        {
            for (int waited = 0; waited < ValveTimeoutMs; waited += ValvePollMs)
            {
                bool opened = !_mb.getMVOpenedStatus();
                if (open ? opened : !opened && !_mb.getMVReadyStatus()) return true;
                System.Threading.Thread.Sleep(ValvePollMs);
            }
            return false;
        }

        private ElmoTwitter motor
        {
            get
            {
                lock (_lock)
                {
                    if (_elmo == null)
                        _elmo = new ElmoTwitter("PumpMotor", "COM2", 115200, System.IO.Ports.Parity.None, 8,
                                                System.IO.Ports.StopBits.One, 5000, 20, false, 59, 59);
                    return _elmo;
                }
            }
        }
    }
}
