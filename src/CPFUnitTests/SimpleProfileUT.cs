/*
 * Walks the float through one mission cycle on hardware, state by state: InitMission, surface ops,
 * bellows setting, pre-mission delay, fast buoyancy decrease, descent, a one-minute anchor,
 * StartCPMode, de-anchoring and ascent. The test picks each next state itself in this fixed order.
 * It sets SV.PastState and SV.CurrentState before building each state and handing it to
 * RunStateMachine, which runs it until it asks to leave. The standard mission is created and
 * documented and a science log opened before any state runs.
 */
using System;
using System.Text;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using CPF;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using HWModules;
using Gps = HWModules.GPS1;
using System.IO.Ports;
using Microsoft.SPOT.IO;
using CPF.Surface_States;
using CPF.Profile_States;
using System.Diagnostics;
using SensorModules;

namespace CPFUnitTests
{
    class SimpleProfileUT
    {
        private MotherBoard           motherboard;
        private LheBoard              lheBoard;
        private MessageQueue          messageQ;
        private EnergyMonitorPump     emPump;
        private EnergyMonitorHotel    emBatteryBus;
        private BuoyancyEngine        buoyancyEngine;
        private CTD1                  ctd1;
        private FLBB1                 flbb1;
        private Optode1               optode1;
        private Radiometer1           radiometer1;
        private MSC1                  msc1;

        /// <summary>
        /// Static scratch for difftic, holding only the last reading.
        /// </summary>
        private static long toc;
        private static long diff;

        [ TestMethod ]
        public void TestSimpleProfileStates()
        {
            Init();

            SV.MissionStartTime = DateTime.Now;
            SV.ProfileNum = 0;

            StringBuilder sb = new StringBuilder( 16 );

            sb.Clear().Append( "Init" );
            // sb is assigned here once; the later Clear().Append calls only change its contents to
            // each state's label before that state runs.
            EngrLogger.CurrentState = sb;

            Debug.Print( "Getting battery bus volts" );

            Mission.createStandardMission( 100F, 1, 0, 3 );
            Mission.documentMission();
            SciLogger.openNewLogFile();
            InitMission initstate = new InitMission( "InitUT" );
            SV.CurrentState = CPFStates.InitMission;

            sb.Clear().Append( "InitMission" );
            RunStateMachine( initstate );

            SV.PastState = CPFStates.InitMission;
            SV.CurrentState = CPFStates.Surface;
            sb.Clear().Append( "Surface" );
            SurfaceOps surfaceops = new SurfaceOps( "Surface" );
            RunStateMachine( surfaceops );

            SV.PastState = CPFStates.Surface;
            SV.CurrentState = CPFStates.SOSetBellows;
            sb.Clear().Append( "SOSetBellows" );
            SurfaceOpsSetBellows sosb = new SurfaceOpsSetBellows( "SOSetBellows" );
            RunStateMachine( sosb );

            // SurfaceOpsGo is set after the bellows state has finished and before PreMissionDelay
            // runs.
            SV.SurfaceOpsGo = true;
            SV.PastState = CPFStates.SOSetBellows;
            SV.CurrentState = CPFStates.PreMissionDelay;
            sb.Clear().Append( "PreMissionDelay" );
            PreMissionDelay pmd = new PreMissionDelay( "PreMissionDelay" );
            RunStateMachine( pmd );

            SV.PastState = CPFStates.SOSetBellows;
            SV.CurrentState = CPFStates.ABDecreaseBuoyancyFast;
            sb.Clear().Append( "ABDecFast" );
            ABDecreaseBuoyancyFast abdecfast = new ABDecreaseBuoyancyFast( "ABDecFast" );
            RunStateMachine( abdecfast );

            SV.PastState = CPFStates.ABDecreaseBuoyancyFast;
            SV.CurrentState = CPFStates.Descend;
            sb.Clear().Append( "Descend" );
            Descend desc = new Descend( "Descend" );
            RunStateMachine( desc );

            SV.PastState = CPFStates.Descend;
            SV.CurrentState = CPFStates.Anchor;
            sb.Clear().Append( "Anchor" );
            // new TimeSpan(0, 1, 0) is one minute.
            Anchor anchor = new Anchor( "Anchor", new TimeSpan( 0, 1, 0 ) );
            RunStateMachine( anchor );

            SV.PastState = CPFStates.Anchor;
            SV.CurrentState = CPFStates.StartCPMode;
            sb.Clear().Append( "StartCP" );
            StartCPMode startcp = new StartCPMode( "StartCP" );
            RunStateMachine( startcp );

            SV.PastState = CPFStates.StartCPMode;
            SV.CurrentState = CPFStates.Deanchor;
            sb.Clear().Append( "Deanchor" );
            Deanchor deanchor = new Deanchor( "Deanchor" );
            RunStateMachine( deanchor );

            SV.PastState = CPFStates.StartCPMode;
            SV.CurrentState = CPFStates.Ascend;
            sb.Clear().Append( "Ascend" );
            Ascend ascend = new Ascend( "Ascend" );
            RunStateMachine( ascend );
        }

        /// <summary>
        /// Entry actions run once. Each pass then runs state actions, drains the queue, asks for
        /// the next state and paces from the pass start. The loop ends on the first pass whose next
        /// state differs from SV.CurrentState, after which exit actions run with false.
        /// </summary>
        private void RunStateMachine( StateBase state )
        {
            state.doStateEntryActions();
            TimeSpan timeStart;
            Int16 humansHandsOnDelay = 0;
            do
            {
                timeStart = Utility.GetMachineTime();
                long osTime = timeStart.Ticks;
                state.doStateActions();
                // The first difftic result is dropped; it only moves osTime to now, so the printed
                // count covers processQ alone. Ticks are 100 ns, so a 12 ms drain prints 120000.
                difftic( ref osTime );
                messageQ.processQ();
                Debug.Print( "^PQ TICKS: " + difftic( ref osTime ) );

                // The global checks are asked only when checkEvents keeps the state.
                SV.NextState = state.checkEvents();
                if( SV.NextState == SV.CurrentState ) SV.NextState = state.checkGlobalIssues();

                StateBase.StateMachinePacer( timeStart );

            }
            while( SV.NextState == SV.CurrentState );
            state.doExitActions( false );
        }

        /// <summary>
        /// Returns the ticks since tic and advances tic to now, so back-to-back calls give
        /// consecutive intervals.
        /// </summary>
        private static long difftic( ref long tic )
        {
            toc = Utility.GetMachineTime().Ticks;
            diff = toc - tic;
            tic = toc;
            return diff;
        }

        private void Init()
        {
            motherboard     = MotherBoard.Instance;
            messageQ        = MessageQueue.Instance;
            ctd1            = CTD1.Instance;
            buoyancyEngine  = BuoyancyEngine.Instance;

            // The buoyancy engine is initialised after a one-second wait, then the queue is
            // drained with processQMaxLimit, all before any channel power is enabled.
            Thread.Sleep( 1000 );
            buoyancyEngine.init();
            Thread.Sleep( 100 );
            messageQ.processQMaxLimit();

            MotherBoard.Instance.EnableChannelPower( MotherBoard.ChannelNames.EnergyMonitorPump );
            MotherBoard.Instance.EnableChannelPower( MotherBoard.ChannelNames.CTD1Power );
            MotherBoard.Instance.EnableChannelPower( MotherBoard.ChannelNames.BTConsoleBeaconPower );
            BTConsole bt = BTConsole.Instance;

            bt.powerUp();
            lheBoard = LheBoard.Instance;
            lheBoard.EnablePumpPower( true );
        }

        /// <summary>
        /// Turns the CTD's startprofile completion code into a step number. A code of 1 turns CP
        /// mode on, takes PID constants from the CP sample period and returns 6. A code of 0 turns
        /// CP mode off, uses the command-mode period, logs a retry and returns 4. Any other code,
        /// such as 2 or -1, acts like 0 but logs an exit and returns 5.
        /// </summary>
        private int sendStartProfileWait()
        {
            StringBuilder msg = new StringBuilder( 256 );
            Boolean responseReceived = false;
            int completion = ctd1.waitForResponse( CTD1.commands.startprofile, 3, 0 );
            if( completion == 1 )
            {
                msg.Clear();
                msg.Append( "Got startprofile response" );
                EngrLogger.writeToColumns( msg );
                responseReceived = true;
                SV.InCPMode = true;
                buoyancyEngine.calcPIDConstants( MissionConfig.SBE41CPSamplePeriod );
                return 6;
            }
            else if( completion == 0 )
            {
                msg.Clear();
                msg.Append( "Didn't get startprofile response, retrying" );
                EngrLogger.writeToColumns( msg );
                responseReceived = false;
                SV.InCPMode = false;
                buoyancyEngine.calcPIDConstants( MissionConfig.SBE41CommandModeSamplePeriod );
                return 4;
            }
            else
            {
                msg.Clear();
                msg.Append( "Didn't get startprofile response, exiting startCPMode" );
                EngrLogger.writeToColumns( msg );
                responseReceived = false;
                SV.InCPMode = false;
                buoyancyEngine.calcPIDConstants( MissionConfig.SBE41CommandModeSamplePeriod );
                return 5;
            }
        }
    }
}
