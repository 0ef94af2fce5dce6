/*
 * Runs a start-of-profile sequence on real hardware and logs each step through EngrLogger. It
 * powers the boards and pump, initialises the buoyancy engine and CTD, and pumps until the bellows
 * string-pot reads at least 240. It then wakes the CTD, requests fast pressure, and steps the
 * StartCPMode state object until checkEvents reports a state other than the current one. After a
 * 240-second wait it increases buoyancy and polls the bellows until a range or pressure limit
 * stops it, then stops the motor and profile and closes the log. The shared MessageQueue is
 * processed throughout so queued messages keep being handled during each wait.
 */
using System;
using System.Collections;
using System.IO.Ports;
using System.Text;
using System.Threading;
using HWModules;
using SWModules;
using CPF;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;

using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CPFUnitTests
{
    [TestClass]
    public class TerminalVelocityUT
    {
        public StringBuilder sbTemp = new StringBuilder(128);
        public static BuoyancyEngine buoyancyEngine;
        [TestMethod]
        public void terminalVelocityTest()
        {
            BTConsole btConsole = BTConsole.Instance;
            EngrLogger.writeToColumns("Starting terminalVelocityTest");
            SWModules.MessageQueue q = SWModules.MessageQueue.Instance;
            MotherBoard mb = MotherBoard.Instance;

            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_1);
            Thread.Sleep(1000);

            //********** Aux (Linear Actuator Board) Power ********
            mb.EnableChannelPower(MotherBoard.ChannelNames.SWITCHED_POWER_2);
            LheBoard lheBoard = LheBoard.Instance;
            lheBoard.EnablePumpPower(true);
            BuoyancyEngine buoyancyEngine = BuoyancyEngine.Instance;
            // init is called after pump power is enabled on the LHE board.
            buoyancyEngine.init();

            mb.EnableChannelPower(MotherBoard.ChannelNames.USB1_HS_CHANNEL);
            SBE41CTD ctd = CTD1.Instance;
            EngrLogger.writeToColumns("***Initializing CTD");
            ctd.init();
            Thread.Sleep(2000);
            q.processQ(50);


            Profile_States.StartCPMode startCPObj = new Profile_States.StartCPMode("***StartCPMode UT");

            // Both states start at POWERON, so the state loop below keeps running only while
            // checkEvents keeps returning the value held in SV.CurrentState.
            SV.CurrentState = SWModules.CPFStates.POWERON;
            SV.NextState = SWModules.CPFStates.POWERON;
            double bellowsPos = Double.NaN;
            int lct;


            bellowsPos = buoyancyEngine.getBellowsPositionStringPot(false);
            EngrLogger.writeToColumns("Bellows Position = " + bellowsPos.ToString("F2"));
            // The wait ends only once a string-pot reading of at least 240 is seen. For example,
            // readings of 200, 230 and 241 give two one-second sleeps before stopMotor.
            if (bellowsPos < 240)
            {
                EngrLogger.writeToColumns("***Decreasing buoyancy");
                buoyancyEngine.decreaseBuoyancy(100000);
                while (bellowsPos < 240)
                {
                    Thread.Sleep(1000);
                    bellowsPos = buoyancyEngine.getBellowsPositionStringPot(false);
                    EngrLogger.writeToColumns("Bellows Position = " + bellowsPos.ToString("F2"));
                }
                buoyancyEngine.stopMotor();
            }
            EngrLogger.writeToColumns("***Waking CTD");
            ctd.sendCRLF();


            // Three one-second queue passes after the wake-up before pressure is requested.
            for (lct = 0; lct < 3; lct++)
            {
                q.processQ();
                Thread.Sleep(1000);
            }
            EngrLogger.Comment("***Sending fast pressure");
            // Five requests, each followed by 3 s for data to arrive and one queue pass, about 15
            // s in all.
            for (lct = 0; lct < 5; lct++)
            {
                ctd.sendFastPressure();
                Thread.Sleep(3000); //wait for some data to get polled..
                q.processQ();
            }
            
        EngrLogger.writeToColumns("***startCP state do state entry actions");
            startCPObj.doStateEntryActions();

            EngrLogger.writeToColumns("***startCP state do state actions");
            TimeSpan start;
            // Each pass takes the machine time first so StateMachinePacer can pace the loop from
            // that start time.
            do
            {
                start = Utility.GetMachineTime();
                startCPObj.doStateActions();
                q.processQ();

                SV.NextState = startCPObj.checkEvents();
                CPF.StateBase.StateMachinePacer(start);
            } while (SV.NextState == SV.CurrentState);

            
            // move from start CP to stubby..
            EngrLogger.writeToColumns("***Waiting 4 minutes");
            // 240 passes of one second each give the four-minute wait, with the queue drained
            // every second.
            for (lct = 0; lct < 240; lct++)
            {
                q.processQ();
                Thread.Sleep(1000);
            }

            EngrLogger.writeToColumns("***Increasing buoyancy");
            buoyancyEngine.increaseBuoyancy(100000, true);
    
            bool anotherPullNeeded;
            // The loop leaves through the break on a reading above 245 or below 100. It also ends
            // when the reading is 100 or less, or SV.Pressure is 1 or less. A reading of exactly
            // 100 skips the break and ends the loop after one sleep. A reading of 180 with
            // pressure 3 keeps polling.
            do
            {
                bellowsPos = buoyancyEngine.getBellowsPositionStringPot(false);

                EngrLogger.writeToColumns(EngrLiterals.ColumnNums.TIME, DateTime.Now,
                                           EngrLiterals.ColumnNums.STATE, SV.CurrentState,
                                           EngrLiterals.ColumnNums.MESSAGE, sbTemp.ToString(),
                                           EngrLiterals.ColumnNums.PRESSURE, bellowsPos);

                // Bellows position of between 100% and 34% is min/max bellows travel

                if (bellowsPos > 245 || bellowsPos < 100)
                    break;

                Thread.Sleep(1000);
                anotherPullNeeded = ((bellowsPos > 100) && (SV.Pressure > 1));
            } while (anotherPullNeeded);

            EngrLogger.writeToColumns("***Stopping Pump motor");
            buoyancyEngine.stopMotor();

            EngrLogger.writeToColumns("***Stopping CTD CP profile");
            ctd.sendStopProfile();

            EngrLogger.writeToColumns("***Start CP state doing exit actipns");
            // Exit actions run only after the pump motor is stopped and the CTD profile is ended.
            startCPObj.doExitActions(false);

            EngrLogger.writeToColumns("***Clearing the Queue");

            //empty the Q
            for (lct = 0; lct < 10; lct++)
            {
                q.processQ();
                Thread.Sleep(1000);
            }

            // The log is closed last, after the ten final queue passes, so messages handled in
            // those passes are logged first.
            EngrLogger.writeToColumns("***Closing Engr Log File");
            EngrLogger.closeEngrLogFile();

        }

    }
}
