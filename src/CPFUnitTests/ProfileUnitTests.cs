/*
 * Simulates ten ascents with a synthetic pressure. Before each one, the CTD's pressure filter is
 * fed the start depth. The Ascend state then runs its actions and event checks while the test
 * feeds a depth that falls with time and drains the message queue. A profile ends only when the
 * simulated depth reaches zero; the state's chosen next state does not stop it.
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
using System.Diagnostics;
using CPF.Profile_States;
using SensorModules;

namespace CPFUnitTests
{
    [ TestClass ]
    public class ProfileUnitTests
    {
        /// <summary>
        /// Shared by the test and UpdatedDepth: the profile clock and the depth it starts from.
        /// </summary>
        private static DateTime _startTime;
        private static Double _startDepth = 100.0;

        [ TestMethod ]
        public void TestProfileFakePressure()
        {
            /*****************************************************************
             * Setup Objects                                                 *
             *****************************************************************/
            MotherBoard mb = MotherBoard.Instance;

            mb.EnableChannelPower( ( int ) MotherBoard.ChannelNames.BTConsoleBeaconPower );
            mb.EnableChannelPower( MotherBoard.ChannelNames.GPS1Power );
            mb.EnableChannelPower( MotherBoard.ChannelNames.RIOPower );
            mb.EnableChannelPower( MotherBoard.ChannelNames.Optode4330Power );
            mb.EnableChannelPower( MotherBoard.ChannelNames.FLBBPower );

            Thread.Sleep( 2000 );

            MessageQueue messageQ = MessageQueue.Instance;

            StateBase pstate = new Ascend( "Profile Ascend" );

            BTConsole console = BTConsole.Instance;
            console.powerUp();
            console.init();

            BuoyancyEngine ulpb = BuoyancyEngine.Instance;
            ulpb.init();

            GPS1 gps1 = GPS1.Instance;

            Optode1    optode1 = Optode1.Instance;
            optode1.init();

            CTD1       ctd1    = CTD1.Instance;
            ctd1.init();

            MSC1       msc1    = MSC1.Instance;

            RMG185_PTHSensor pth = new RMG185_PTHSensor();

            pth.init();
            Double d;
            d = pth.getPTH( true );

            FLBB1 flbb1 = FLBB1.Instance;
            flbb1.init();

            // build our standard mission which includes out standard messages
            Mission.createStandardMission( 85f, 2, 6, 0 );
            // Document the mission file for later copy/compare/sanity checking
            Mission.documentMission();

            int k;
            for( int i = 0; i < 10; i++ )
            {
                // Primes the filter with 127 readings at the start depth, with k running from 1 to
                // 127; k then continues from 128 in the profile loop.
                for( k = 1; k < 128; k++ )
                    ctd1.LPFPressure( _startDepth, k, 1000, false );
                // The clock restarts after priming, so each profile begins at the full 100 depth.
                _startTime = DateTime.Now;
                messageQ.processQ();
                Debug.Print( "Starting Profile Ops" );

                SV.CurrentState = CPFStates.Ascend;
                pstate.doStateEntryActions();
                int nextState;
                TimeSpan timeStart;
                do
                {
                    timeStart = Utility.GetMachineTime();
                    // UpdatedDepth is read again for the print and for the loop test, each at a
                    // slightly later time than the value fed here.
                    ctd1.LPFPressure( UpdatedDepth, ++k, 1000, false );
                    Debug.Print( "Current Depth: " + UpdatedDepth );
                    nextState = pstate.doStateActions();
                    SV.NextState = pstate.checkEvents();
                    messageQ.processQ();
                    // pause until the next state is to be processed
                    StateBase.StateMachinePacer( timeStart );
                }
                while( UpdatedDepth > 0 );
            }
        }
        private Double UpdatedDepth
        {
            get
            {
                TimeSpan elapsedTime = DateTime.Now - _startTime;
                // Elapsed ticks over 600000000 (60 s) times 10 gives a fall of 10 per minute. From
                // 100, the depth is 55 after 4 min 30 s and hits 0 after 10 minutes.
                double updatedDepth = _startDepth - ( ( 10.0 ) * ( elapsedTime.Ticks / 600000000.0 ) );
                // Clamped at zero, so the profile loop's test of depth above 0 fails and the
                // profile ends.
                if( updatedDepth > 0.0 )
                    return updatedDepth;
                else
                    return 0.0;
            }
        }
    }
}
