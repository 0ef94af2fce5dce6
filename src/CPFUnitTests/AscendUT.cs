/*
 * Runs InitMission, StartCPMode, Deanchor and Ascend one after another on hardware, after building
 * and documenting a standard mission and opening a science log. RunStateMachine runs each state
 * until it asks for a state other than SV.CurrentState. The SV fields carry current, past and next
 * state between this runner and the state objects, so the test sets SV.CurrentState before every
 * run.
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
    class AscendUT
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
        /// Static scratch fields for difftic; they hold only the last reading.
        /// </summary>
        private static long toc;
        private static long diff;

        [ TestMethod ]
        public void TestAscendState()
        {
            Init();

            SV.MissionStartTime = DateTime.Now;
            SV.ProfileNum = 0;

            StringBuilder sb = new StringBuilder( 16 );

            sb.Clear().Append( "Init" );
            EngrLogger.CurrentState = sb;

            Debug.Print( "Getting battery bus volts" );

            Mission.createStandardMission( 100F, 1, 0, 3 );
            Mission.documentMission();
            SciLogger.openNewLogFile();
            InitMission initstate = new InitMission( "InitUT" );
            // RunStateMachine loops while SV.NextState equals SV.CurrentState, so the current
            // state must be set before the run starts.
            SV.CurrentState = CPFStates.InitMission;

            sb.Clear().Append( "InitMission" );
            RunStateMachine( initstate );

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
        /// Calls entry actions once. Each pass then runs state actions, drains the queue, asks for
        /// the next state and paces from the pass start. The first pass whose next state differs
        /// from SV.CurrentState ends the loop, and exit actions then run with false.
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
                // This first difftic only moves osTime up to now, so the tick count printed next
                // covers processQ alone. Ticks are 100 ns, so a 3 ms drain prints 30000.
                difftic( ref osTime );
                messageQ.processQ();
                Debug.Print( "^PQ TICKS: " + difftic( ref osTime ) );

                // The global checks are asked only when checkEvents keeps the state.
                SV.NextState = state.checkEvents();
                if( SV.NextState == SV.CurrentState ) SV.NextState = state.checkGlobalIssues();

                // The pacer is given the time taken at the start of the pass, not the time after
                // the actions and queue work.
                StateBase.StateMachinePacer( timeStart );

            }
            while( SV.NextState == SV.CurrentState );
            state.doExitActions( false );
        }

        /// <summary>
        /// Returns the ticks elapsed since tic and moves tic to now, so repeated calls give
        /// back-to-back intervals.
        /// </summary>
        private static long difftic( ref long tic )
        {
            toc = Utility.GetMachineTime().Ticks;
            diff = toc - tic;
            tic = toc;
            return diff;
        }

        /// <summary>
        /// The buoyancy engine is initialised after a one-second wait, and the queue is drained
        /// with processQMaxLimit before the channels and pump are powered.
        /// </summary>
        private void Init()
        {
            motherboard = MotherBoard.Instance;
            messageQ = MessageQueue.Instance;
            ctd1 = CTD1.Instance;
            buoyancyEngine = BuoyancyEngine.Instance;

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
        /// Maps the CTD's startprofile completion code to a return value. A code of 1 logs success,
        /// sets CP mode, takes PID constants from the CP sample period and returns 6. A code of 0
        /// logs a retry, clears CP mode, uses the command-mode sample period and returns 4. Any
        /// other code, such as -1, does the same as 0 but logs an exit and returns 5.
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
