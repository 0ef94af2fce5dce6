using System;
using Microsoft.SPOT.Hardware;
using HWModules;
using SWModules;

namespace CPF.Surface_States
{
    /// <summary>
    /// Leaves the surface: the pump drives the bellows in at full jog velocity until the float
    /// has sunk below LeavePressure or the bellows reach EndPosition, whichever comes first.
    /// </summary>
    public class ABDecreaseBuoyancyFast : StateBase
    {
        /// <summary>
        /// Pressure (dbar) at which the float counts as gone from the surface.
        /// </summary>
        public static double LeavePressure = 5.0;

        /// <summary>
        /// Bellows position (mm) at which the fast decrease stops.
        /// </summary>
        public static double EndPosition = 190.0;

        public static TimeSpan StateTimeout = new TimeSpan(0, 10, 0);

        private TimeSpan _stateStart;
        private double _position;

        public ABDecreaseBuoyancyFast(string name) : base(name) { }

        public override int doStateEntryActions()
        {
            _stateStart = Utility.GetMachineTime();
            BuoyancyEngine be = BuoyancyEngine.Instance;
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.BellowsPosition);
            _position = be.getBellowsPositionStringPot(false);
            EngrLogger.Comment(stateName + ": entry, bellows " + _position.ToString("F2") + " mm");
            be.decreaseBuoyancy(MissionConfig.SOSetBellowsJV);
            return 0;
        }

        /// <summary>
        /// Reads the bellows and the latest CTD pressure, and logs them.
        /// </summary>
        public override int doStateActions()
        {
            _position = BuoyancyEngine.Instance.getBellowsPositionStringPot(false);
            SV.Pressure = CTD1.Instance.lpfResults.RawPressure;
            EngrLogger.writeToColumns(EngrLiterals.ColumnNums.CurrentState, stateName,
                EngrLiterals.ColumnNums.BPPosition, _position.ToString("F2"),
                EngrLiterals.ColumnNums.Pressure, SV.Pressure.ToString("F2"));
            return 0;
        }

        /// <summary>
        /// The float leaves the surface state (IDLE hands over to the descent) when it has sunk
        /// or the bellows are in; the global checks come first.
        /// </summary>
        public override CPFStates checkEvents()
        {
            CPFStates global = checkGlobalIssues();
            if (global != SV.CurrentState)
                return global;
            if ((Utility.GetMachineTime() - _stateStart) > StateTimeout)
                return doTimeoutAction();
            if (SV.Pressure > LeavePressure || _position >= EndPosition)
            {
                EngrLogger.Comment(stateName + ": left the surface at " + SV.Pressure.ToString("F2") + " dbar, bellows " + _position.ToString("F2") + " mm");
                return CPFStates.IDLE;
            }
            return SV.CurrentState;
        }

        public override int doExitActions(bool timedOut)
        {
            BuoyancyEngine.Instance.stopMotor();
            EngrLogger.Comment(stateName + ": exit" + (timedOut ? ", timed out" : ""));
            return 0;
        }

        /// <summary>
        /// A float that has not sunk in StateTimeout stops the pump and halts profiling.
        /// </summary>
        public override CPFStates doTimeoutAction()
        {
            EngrLogger.Comment("[ERROR] " + stateName + " timed out after " + StateTimeout);
            doExitActions(true);
            return CPFStates.HaltProfiling;
        }
    }
}
