/*
 * Holds two hardware tests of SurfaceOps. The first powers the RIO, console, GPS and radiometer
 * channels, initialises the CTD, optode and radiometer, drains the queue once, then calls the
 * state's actions alone until one returns more than 3. The second powers more channels and devices
 * and builds and documents the standard mission. It then runs the state with entry actions,
 * pacing, queue draining and event checks until the state asks for another state or reaches the
 * APSetup3 action.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MFUnitTest;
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
using SensorModules;

namespace CPFUnitTests
{
    [ TestClass ]
    public class SurfaceOpsUnitTests
    {
        [ TestMethod ]
        public void TestSurfaceOpsSciLogger()
        {
            MotherBoard mb = MotherBoard.Instance;

            mb.EnableChannelPower( MotherBoard.ChannelNames.RIOPower );
            mb.EnableChannelPower( MotherBoard.ChannelNames.BTConsoleBeaconPower );
            mb.EnableChannelPower( MotherBoard.ChannelNames.GPS1Power );
            mb.EnableChannelPower( MotherBoard.ChannelNames.SatlanticOCR504 );

            Thread.Sleep( 1000 );
            MessageQueue messageQ = MessageQueue.Instance;
            SurfaceOps surfaceopsstate = new SurfaceOps( "Surface Ops" );

            CTD1 ctd1 = CTD1.Instance;
            ctd1.init();

            Optode1 optode1 = Optode1.Instance;
            optode1.init();

            Radiometer1 radiometer1 = Radiometer1.Instance;
            radiometer1.init();

            messageQ.processQ();

            // No entry actions, pacing or queue draining happen inside this loop; return values 0
            // to 3 keep it going and the first return of 4 or more ends it.
            int nextState = 0;
            do
            {
                nextState = surfaceopsstate.doStateActions();
            }
            while( nextState <= 3 );
        }

        [ TestMethod ]
        public void TestSurfaceOpsFileTransfer()
        {
            MotherBoard mb = MotherBoard.Instance;

            mb.EnableChannelPower( MotherBoard.ChannelNames.RIOPower );
            mb.EnableChannelPower( MotherBoard.ChannelNames.BTConsoleBeaconPower );
            mb.EnableChannelPower( MotherBoard.ChannelNames.ContinuousPressureSensorB );
            mb.EnableChannelPower( MotherBoard.ChannelNames.GPS1Power );
            mb.EnableChannelPower( MotherBoard.ChannelNames.SatlanticOCR504 );
            mb.EnableChannelPower( MotherBoard.ChannelNames.Optode4330Power );
            mb.EnableChannelPower( MotherBoard.ChannelNames.EnergyMonitorPump );
            Thread.Sleep( 1000 );
            MessageQueue messageQ = MessageQueue.Instance;
            SurfaceOps surfaceopsstate = new SurfaceOps( "Surface Ops" );

            CTD1 ctd1 = CTD1.Instance;
            ctd1.init();

            BuoyancyEngine ulpb = BuoyancyEngine.Instance;
            ulpb.init();

            HWModules.IridiumModem1 icomms = HWModules.IridiumModem1.Instance;
            icomms.init();

            HWModules.GPS1 gps1 = HWModules.GPS1.Instance;

            Optode1 optode1 = Optode1.Instance;
            optode1.init();

            Radiometer1 radiometer1 = Radiometer1.Instance;
            radiometer1.init();

            // The PTH sensor is created directly rather than taken from an Instance property, and
            // is read once after init.
            HWModules.RMG185_PTHSensor pth = new RMG185_PTHSensor();
            pth.init();

            pth.getPTH( true );

            FLBB1 flbb1 = FLBB1.Instance;
            flbb1.init();

            // build our standard mission which includes out standard messages
            Mission.createStandardMission( 85f, 2, 6, 0 );
            // Document the mission file for later copy/compare/sanity checking
            Mission.documentMission();

            // Mission start time is set after all device setup, just before the state starts.
            SV.MissionStartTime = DateTime.Now;

            messageQ.processQ();
            EngrLogger.Comment( "Starting Surface Ops" );

            SV.CurrentState = CPFStates.Surface;
            surfaceopsstate.doStateEntryActions();
            short s = 0;

            TimeSpan timeStart;

            int nextState = 0;

            do
            {
                timeStart = Utility.GetMachineTime();
                nextState = surfaceopsstate.doStateActions();
                // s counts passes from 1 to 10 and is reset on the tenth, so the current action is
                // logged every tenth pass.
                if( ++s == 10 )
                {
                    s = 0;
                    EngrLogger.Comment( "Surface Ops current action = " + surfaceopsstate.CurrentAction );
                }
                messageQ.processQ();
                SV.NextState = surfaceopsstate.checkEvents();
                StateBase.StateMachinePacer( timeStart );
            }
            while( ( SV.NextState == SV.CurrentState ) && ( surfaceopsstate.CurrentAction < ( int ) SurfaceOps.actions.APSetup3 ) );
        }
    }
}
