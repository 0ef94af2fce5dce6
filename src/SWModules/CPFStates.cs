namespace SWModules
{
    /// <summary>
    /// States of the profiling state machine. SV.CurrentState, SV.NextState and SV.PastState hold
    /// one of these; a QRecord carries the state it was queued in.
    /// </summary>
    public enum CPFStates
    {
        IDLE = 0,
        Surface,
        HaltProfiling,
    }
}
