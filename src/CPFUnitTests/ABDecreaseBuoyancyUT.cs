/*
 * Drives the fast buoyancy-decrease state on live hardware. Init powers the RIO, pump
 * energy-monitor and CTD channels and the pump, then initialises the buoyancy engine. The test
 * then enters the state and steps its actions by hand, prompting the CTD for fast pressure and
 * draining the shared message queue. No event check is made, so the loop always runs its full
 * count.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;
using MFUnitTest;
using CPF;
using System.Threading;
using Microsoft.SPOT;
using SWModules;
using HWModules;
using Gps = HWModules.GPS1;
using System.IO.Ports;
using Microsoft.SPOT.IO;
using CPF.Surface_States;

namespace CPFUnitTests
{
    class ABDecreaseBuoyancyUT
    {
        private MotherBoard          motherboard;
        private EnergyMonitorPump    emPump;
        private BuoyancyEngine       buoyancyEngine;

        [ TestMethod ]
        public void TestABDecreaseBuoyancy()
        {
            Init();

            MessageQueue mq = MessageQueue.Instance;
            ABDecreaseBuoyancyFast abstate = new ABDecreaseBuoyancyFast( "AB Decrease Buoyancy Fast" );

            CTD1 ctd1 = CTD1.Instance;
            ctd1.init();

            double d = double.NaN;
            BuoyancyEngine ulpb = BuoyancyEngine.Instance;

            // emulate CPF in surface ops
            BTConsole console = BTConsole.Instance;
            // The console gets one second after power-up before init is called.
            console.powerUp();
            Thread.Sleep( 1000 );
            console.init();
            d = ulpb.getBellowsPositionStringPot( false );

            abstate.doStateEntryActions();

            // i runs from 1 to 9999, giving 9999 passes. Each pass sleeps 100 ms after the CRLF
            // and ten more times in the drain loop, about 1.1 s in all, so a full run takes a
            // little over three hours.
            for( int i = 1; i < 10000; i++ )
            {
                abstate.doStateActions();

                ctd1.sendCRLF();
                Thread.Sleep( 100 );

                ctd1.sendFastPressure();
                d = ulpb.getBellowsPositionStringPot( false );

                for( int j = 0; j < 10; j++ )
                {
                    mq.processQ();
                    Thread.Sleep( 100 );
                }
            }
        }

        /// <summary>
        /// Each power step is followed by a one-second sleep. The buoyancy engine is initialised
        /// only after the RIO, pump-monitor and CTD channels and the LHE pump power are on.
        /// </summary>
        private void Init()
        {
            Thread.Sleep( 1000 );
            this.motherboard = MotherBoard.Instance;
            Thread.Sleep( 1000 );
            emPump = EnergyMonitorPump.Instance;
            Thread.Sleep( 1000 );
            motherboard.EnableChannelPower( ( int ) MotherBoard.ChannelNames.RIOPower );

            Thread.Sleep( 1000 );
            motherboard.EnableChannelPower( ( int ) MotherBoard.ChannelNames.EnergyMonitorPump );
            Thread.Sleep( 1000 );
            motherboard.EnableChannelPower( ( int ) MotherBoard.ChannelNames.CTD );
            Thread.Sleep( 1000 );
            LheBoard lheBoard = LheBoard.Instance;
            lheBoard.EnablePumpPower( true );
            Thread.Sleep( 1000 );
            buoyancyEngine = BuoyancyEngine.Instance;
            Thread.Sleep( 1000 );
            buoyancyEngine.init();
            Thread.Sleep( 1000 );
        }
    }
}
