using System;
using Microsoft.SPOT.Hardware;

namespace HWModules
{
    /// <summary>
    /// The motherboard's power switches: the 5 V and 12 V rails, nineteen switched channels and
    /// the debug LED, each on a processor pin.
    /// </summary>
    public class MotherBoard
    {
        /// <summary>
        /// Switched power channels, as printed by the console's power table. Several names stand
        /// for the same channel.
        /// </summary>
        public enum ChannelNames
        {
            CTD = 1, LheSBE41 = 1,
            Elmo12 = 2, PumpMotor = 2, Lhe = 2, EnergyMonitorPump = 2,
            BtConsole = 3, Slot1A_Chan3 = 3, BTConsoleBeaconPower = 3,
            Iridium = 4, MODEM1 = 4, P_IridModem = 4, BAT = 4,
            MSC = 5,
            Optode4330Power = 6,
            Slot3_J2 = 7, RIOPower = 7, ContinuousPressureSensorB = 7,
            SatlanticOCR504 = 8,
            FLBB = 9,
            BellowsPosition = 14, P_POS3V3 = 14,
            GPS1Power = 15,
            MotVbr = 16, Channel4_MV = 16,
            IsbJ4 = 17, IsbJ5 = 18, IsbJ6 = 19,
        }

        public const int ChannelCount = 19;
        /// <summary>
        /// Pin of channel n is PowerPinBase + n.
        /// </summary>
        public const int PowerPinBase = 100;
        public const int Rail5VPin = 90;
        public const int Rail12VPin = 91;
        public const int DebugLEDPin = 92;
        /// <summary>
        /// The motorized valve: two drive lines (open, close) and two status inputs, both active
        /// low, so a pulled-up high level means not ready / not opened.
        /// </summary>
        public const int MVOpenPin = 93;
        public const int MVClosePin = 94;
        public const int MVReadyPin = 95;
        public const int MVOpenedPin = 96;

        private static MotherBoard _instance;
        private static readonly object _lock = new object();
        private readonly OutputPort[] _channels = new OutputPort[ChannelCount + 1];
        private readonly OutputPort _rail5V;
        private readonly OutputPort _rail12V;
        private readonly OutputPort _debugLED;
        private readonly OutputPort _mvOpen;
        private readonly OutputPort _mvClose;
        private readonly InputPort _mvReady;
        private readonly InputPort _mvOpened;

        private MotherBoard()
        {
            for (int i = 1; i <= ChannelCount; i++)
                _channels[i] = new OutputPort((Cpu.Pin)(PowerPinBase + i), false);
            _rail5V = new OutputPort((Cpu.Pin)Rail5VPin, false);
            _rail12V = new OutputPort((Cpu.Pin)Rail12VPin, false);
            _debugLED = new OutputPort((Cpu.Pin)DebugLEDPin, false);
            _mvOpen = new OutputPort((Cpu.Pin)MVOpenPin, false);
            _mvClose = new OutputPort((Cpu.Pin)MVClosePin, false);
            _mvReady = new InputPort((Cpu.Pin)MVReadyPin, false, InputPort.ResistorMode.PullUp);
            _mvOpened = new InputPort((Cpu.Pin)MVOpenedPin, false, InputPort.ResistorMode.PullUp);
        }

        public static MotherBoard Instance
        {
            get
            {
                lock (_lock)
                {
                    if (_instance == null) _instance = new MotherBoard();
                    return _instance;
                }
            }
        }

        public void Enable5V() { _rail5V.Write(true); }
        public void Enable12V() { _rail12V.Write(true); }

        public void EnableChannelPower(ChannelNames channel) { EnableChannelPower((int)channel); }
        public void DisableChannelPower(ChannelNames channel) { DisableChannelPower((int)channel); }

        public void EnableChannelPower(int channel) { port(channel).Write(true); }
        public void DisableChannelPower(int channel) { port(channel).Write(false); }

        public bool QueryChannelPower(int channel) { return port(channel).Read(); }

        public void ToggleDebugLED() { _debugLED.Write(!_debugLED.Read()); }

        /// <summary>
        /// Drives the valve open; the close line is released first so the two never fight.
        /// </summary>
        public void openMV()
        {
            _mvClose.Write(false);
            _mvOpen.Write(true);
        }

        public void closeMV()
        {
            _mvOpen.Write(false);
            _mvClose.Write(true);
        }

        /// <summary>
        /// Level of the ready input: false (low) when the valve is powered and not moving.
        /// </summary>
        public bool getMVReadyStatus() { return _mvReady.Read(); }

        /// <summary>
        /// Level of the opened input: false (low) when the valve is fully open.
        /// </summary>
        public bool getMVOpenedStatus() { return _mvOpened.Read(); }

        private OutputPort port(int channel)
        {
            if (channel < 1 || channel > ChannelCount) throw new ArgumentOutOfRangeException("channel");
            return _channels[channel];
        }
    }
}
