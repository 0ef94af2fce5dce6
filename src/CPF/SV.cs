using System;
using System.Text;

namespace SWModules
{
    /// <summary>
    /// State variables shared by the state machine, the console and the drivers.
    /// </summary>
    public static class SV
    {
        public static CPFStates CurrentState = CPFStates.IDLE;
        public static CPFStates NextState = CPFStates.IDLE;
        public static CPFStates PastState = CPFStates.IDLE;
        public static StringBuilder CurrentStateName = new StringBuilder("IDLE");

        public static bool SurfaceOpsGo;
        public static bool ManualProfileMode;
        public static bool UploadEngrFile;
        public static int MaxProfiles = 10;

        public static DateTime MissionStartTime = DateTime.Now;
        public static TimeSpan MissionTimeoutTS = new TimeSpan(0, 24, 0, 0);
        public static bool MissionTimedOut;

        /// <summary>
        /// Latest CTD pressure (dbar), bus voltage (V), and the pressure-velocity controller's
        /// set point and run flag.
        /// </summary>
        public static double Pressure;
        public static double busVoltage;
        public static double PVSetPoint;
        public static bool RunPVPID;
    }
}
