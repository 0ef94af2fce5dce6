/*
 * Runs StartCPMode against a powered CTD and buoyancy engine. After a fast-pressure request, the
 * state loops until its event check asks for another state. The queue is then drained for about 20
 * s, a stop-profile command is sent, the state's exit actions run, and the queue is drained for a
 * further 10 s.
 */
using System;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using CPF;
using CPF.Profile_States;
using SWModules;
using HWModules;
using System.Threading;

namespace CPFUnitTests
{
    [ TestClass ]
    public class StartCPModeUT
    {
        [ TestMethod ]
        public void StartCPModeTest()
        {
            MessageQueue mq = MessageQueue.Instance;
            MotherBoard mb = MotherBoard.Instance;

            mb.EnableChannelPower( MotherBoard.ChannelNames.RIOPower );
            Thread.Sleep( 1000 );

            BuoyancyEngine ba = BuoyancyEngine.Instance;
            ba.init();

            CTD1 ctd1 = CTD1.Instance;
            ctd1.init();

            Thread.Sleep( 2000 );
            mq.processQ( 50 );

            StartCPMode sta = new StartCPMode( "StartCPMode UT" );

            SV.CurrentState = CPFStates.StartCPMode;
            // Both are set equal so the loop starts in-state; only checkEvents, not the global
            // checks, can end it.
            SV.NextState = CPFStates.StartCPMode;
            EngrLogger.Comment( "Sending fast pressure" );
            ctd1.sendFastPressure();

            Thread.Sleep( 2000 );
            mq.processQ();

            sta.doStateEntryActions();
            TimeSpan timeStart;
            do
            {
                timeStart = Utility.GetMachineTime();
                sta.doStateActions();
                mq.processQ();
                SV.NextState = sta.checkEvents();
                StateBase.StateMachinePacer( timeStart );
            }
            while( SV.NextState == SV.CurrentState );

            // Twenty drains one second apart, about 20 s.
            for( var i = 0; i < 20; i++ )
            {
                mq.processQ();
                Thread.Sleep( 1000 );
            }

            ctd1.sendStopProfile();

            sta.doExitActions( false );

            for( var i = 0; i < 10; i++ )
            {
                mq.processQ();
                Thread.Sleep( 1000 );
            }
        }
    }
}
