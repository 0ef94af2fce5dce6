/*
 * Maps each column of the engineering log to its zero-based index.
 */
namespace HWModules
{
    /// <summary>
    /// Column layout of the engineering log's tabular lines.
    /// </summary>
    public static class EngrLiterals
    {
        public enum ColumnNums
        {
            Timestamp = 0,
            CurrentState,
            BPPosition,
            BusVoltage,
            SetPoint,
            Pressure,
            LGMDualLeadCompOut,
            LGMDualLeadCompOutLimited,
            PumpJVDualLeadCompOutLimited,
        }

        /// <summary>
        /// Taken from the last member (8 + 1 = 9 here), so a column appended after it must replace
        /// it in this line.
        /// </summary>
        public const int ColumnCount = (int)ColumnNums.PumpJVDualLeadCompOutLimited + 1;
    }
}
