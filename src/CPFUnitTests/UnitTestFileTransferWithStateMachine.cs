/*
 * Steps the float's mission state machine by hand, starting in Surface Ops and stopping at the
 * first state change. Init runs once per process behind a static flag. It fills cpfState with one
 * state object per state, indexed by the enum's integer value, and powers up or initialises the
 * console, modem, CTD, GPS, optode and MSC. The test loop runs entry actions when SV.DoStateEntry
 * is set, processes the message queue, runs the state's actions and asks checkEvents for the next
 * state. When that differs, exit actions run and the loop ends without entering the new state.
 */
namespace CPFUnitTests 
{
    using System;
    using HWModules;
    using Microsoft.VisualStudio.TestTools.UnitTesting;
    using Microsoft.SPOT;
    using SensorModules;
    using SWModules;
    using CPF;

    [TestClass]
    public class UnitTestFileTransferWithStateMachine
    {
        /// <summary>
        /// Static, so Init's body runs only once per process even when more than one instance is
        /// created.
        /// </summary>
        static private bool runonce = false;
        static private CPFStates currentState;
        /// <summary>
        /// Indexed by casting a CPFStates value to int, so every state used must have a value below
        /// 18 and a filled slot.
        /// </summary>
        private StateBase[] cpfState = new StateBase[18];
        static private CPFStates pastState;
        static private CPFStates nextState;
        /// <summary>
        /// Backed by static fields, so the state is shared by all instances. The loop reads the
        /// field currentState and the property interchangeably.
        /// </summary>
        static public CPFStates CurrentState
        {
            get
            {
                return currentState;
            }
            protected set
            {
                currentState = value;
            }
        }

        static public CPFStates PastState
        {
            get { return pastState; }
            protected set { pastState = value; }
        }

        static public CPFStates NextState
        {
            get { return nextState; }
            protected set { nextState = value; }
        }

        private IridiumModem1 iModem1;
        private CTD1 ctd1;
        private GPS1 gps;
        private Optode1 optode;
        private MSC1 msc;
        private BTConsole btConsole;

        [TestMethod]
        public void TestRUDICSwithinThread()
        {
            Init();

            SWModules.MessageQueue messageQ = SWModules.MessageQueue.Instance;


            // Overrides the CP_STATE_SM_NOT_RUNNING start that Init sets, so the run begins in
            // Surface Ops.
            CurrentState = CPFStates.CP_STATE_SURFACE_OPS;
            NextState = CurrentState;


            // Set once here and not updated by the loop.
            PastState = CPFStates.CP_STATE_SM_NOT_RUNNING;
            do
            {
                if (SV.DoStateEntry)
                    cpfState[(int)currentState].doStateEntryActions();

                messageQ.processQMaxLimit();
                cpfState[(int)currentState].doStateActions();
                // If checkEvents keeps returning CP_STATE_SURFACE_OPS, the loop repeats. The first
                // different value triggers doExitActions(false) on Surface Ops and ends the loop,
                // leaving CurrentState unchanged.
                NextState = cpfState[(int)currentState].checkEvents();

                if (NextState != CurrentState)
                    cpfState[(int)CurrentState].doExitActions(false);
            }
            while (NextState == CurrentState);
        }

        public void Init()
        {
            if (!runonce)
            {
                runonce = true;
                Debug.Print("Initializing Iridium Modem");
                Debug.Print("Program Started");

                // The not-running slot holds an InitMission object with its own name.
                cpfState[(int)CPFStates.CP_STATE_SM_NOT_RUNNING] = new CPF.Surface_States.InitMission("SM Not Running");
                cpfState[(int)CPFStates.CP_STATE_INIT_MISSION] = new CPF.Surface_States.InitMission("Init Mission");
                cpfState[(int)CPFStates.CP_STATE_INIT_PROFILE] = new CPF.Surface_States.InitProfile("Init Profile");
                cpfState[(int)CPFStates.CP_STATE_DESCEND] = new CPF.Profile_States.Descend("Descend");
                cpfState[(int)CPFStates.CP_STATE_ASCEND] = new CPF.Profile_States.Ascend("Ascend");
                cpfState[(int)CPFStates.CP_STATE_SURFACE_OPS_SET_BELLOWS] = new CPF.Surface_States.SurfaceOpsSetBellows("Surface Ops Set Bellows");
                cpfState[(int)CPFStates.CP_STATE_SURFACE_OPS] = new CPF.Surface_States.SurfaceOps("Surface Ops");
                cpfState[(int)CPFStates.CP_STATE_PRE_MISSION_DELAY] = new CPF.Surface_States.PreMissionDelay("Pre-Mission Delay");
                cpfState[(int)CPFStates.CP_STATE_DUMP_CP_DATA] = new CPF.Surface_States.DumpCPData("Dump CP Data");
                cpfState[(int)CPFStates.CP_STATE_DEC_BUOY_FAST] = new CPF.Surface_States.ABDecreaseBuoyancyFast("Dec Buocy Fast");
                cpfState[(int)CPFStates.CP_STATE_DEC_BUOY_SLOW] = new CPF.Surface_States.ABDecreaseBuoyancySlow("Dec Buocy Slow");
                cpfState[(int)CPFStates.CP_STATE_PARK] = new CPF.Profile_States.Park("Park");
                // Anchor is the only state given an extra argument, a 10-minute TimeSpan (0 h, 10
                // min, 0 s).
                cpfState[(int)CPFStates.CP_STATE_ANCHOR] = new CPF.Profile_States.Anchor("Anchor", new TimeSpan(0, 10, 0));
                cpfState[(int)CPFStates.CP_STATE_DEANCHOR] = new CPF.Profile_States.Deanchor("DeAnchor");
                cpfState[(int)CPFStates.CP_STATE_START_CP_MODE] = new CPF.Profile_States.StartCPMode("Start CP Mode");
                cpfState[(int)CPFStates.CP_STATE_RECOVERY_MODE] = new CPF.Surface_States.Recovery("RecoveryMode");
                cpfState[(int)CPFStates.CP_STATE_EXIT] = new CPF.Surface_States.Exit("Exit");

                // Resets the shared state fields. default(CPFStates) is the enum's zero value.
                CurrentState = CPFStates.CP_STATE_SM_NOT_RUNNING;
                NextState = CurrentState;
                PastState = default(CPFStates);

                btConsole = BTConsole.Instance;
                btConsole.init();
                btConsole.powerUp();

                iModem1 = IridiumModem1.Instance;
                iModem1.init();

                ctd1 = CTD1.Instance;
                ctd1.powerUp();
                ctd1.init();

                gps = GPS1.Instance;
                gps.powerUp();

                optode = Optode1.Instance;
                optode.init();
                optode.powerUp();

                msc = MSC1.Instance;
                msc.powerUp(); // You can read configurations without a bulk erase...
            }
        }

    }
}
