using System;
using System.Text;
using Microsoft.SPOT.Hardware;
using HWModules;
using SWModules;

namespace CPF
{
    /// <summary>
    /// A state of the profiling state machine: entry, repeated and exit actions, the events that
    /// leave it, and the checks every state shares.
    /// </summary>
    public abstract class StateBase
    {
        public StringBuilder stateName;

        protected StateBase() : this("") { }

        protected StateBase(string name)
        {
            stateName = new StringBuilder(name);
        }

        public abstract int doStateEntryActions();
        public abstract int doStateActions();
        public abstract CPFStates checkEvents();
        public abstract int doExitActions(bool timedOut);
        public abstract CPFStates doTimeoutAction();

        /// <summary>
        /// Checks shared by all states: once the mission has run longer than its timeout, profiling
        /// halts. Otherwise the current state stays.
        /// </summary>
        public virtual CPFStates checkGlobalIssues()
        {
            if (!SV.MissionTimedOut && (DateTime.Now - SV.MissionStartTime) > SV.MissionTimeoutTS)
            {
                SV.MissionTimedOut = true;
                EngrLogger.Comment("Mission timed out, halting profiling");
            }
            return SV.MissionTimedOut ? CPFStates.HaltProfiling : SV.CurrentState;
        }

        /// <summary>
        /// Pads a state machine cycle that began at cycleStartTime to MissionConfig.smCyclePeriod,
        /// and logs a cycle that ran longer.
        /// </summary>
        public static void StateMachinePacer(TimeSpan cycleStartTime)
        {
            TimeSpan duration = Utility.GetMachineTime() - cycleStartTime;
            if (duration < MissionConfig.smCyclePeriod)
            {
                int dur = (int)((MissionConfig.smCyclePeriod.Ticks - duration.Ticks) / TimeSpan.TicksPerMillisecond);
                if (dur > MissionConfig.smCyclePeriodMilliseconds)
                    dur = MissionConfig.smCyclePeriodMilliseconds;
                System.Threading.Thread.Sleep(dur);
            }
            else if (duration > MissionConfig.smCyclePeriod)
            {
                EngrLogger.writeToColumns("[ERROR] State machine cycle time exceeded SMCyclePeriod = " + duration);
            }
        }
    }
}
