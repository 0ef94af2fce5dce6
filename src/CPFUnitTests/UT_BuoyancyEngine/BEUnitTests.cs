/*
 * Hardware tests for the buoyancy engine. They read the bellows string pot and run the engine's
 * own dual-lead depth controller. A multi-phase run presets the bellows, runs PVPID, runs a local
 * dual-lead compensator and then surfaces, and a full-stroke run logs as it goes. Tests power
 * mother-board channels and LHE pump power before touching the engine. The local compensator keeps
 * its history in two shared arrays, which initDualLeadDepthCompensator zeroes before
 * calcDualLeadDepthCompensator is called in a loop; sendJVCommandToPump turns its signed result
 * into an engine command.
 */
using System;
using System.IO.Ports;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using System.Text;
using CPF;
using SWModules;
using HWModules;
using SensorModules;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CPFUnitTests.UT_BuoyancyEngine
{
    [TestClass]
    public class BEUnitTests
    {
        /// <summary>
        /// Set by TestPositionSensor and TestGMDualLead; the compensator helpers and
        /// readPositionSensor read it, so one of those tests must assign it first.
        /// </summary>
        public BuoyancyEngine buoyancyEngine;
        private const int historyLength = 10;
        public CTD1 ctd1 = CTD1.Instance;
        public EnergyMonitorPump emPump = EnergyMonitorPump.Instance;
        public EnergyMonitorLTC2946.EM_VandI emData;

        /// <summary>
        /// The newest error is at index 0, and older ones shift up by one on each compensator call;
        /// only indexes 0 to 2 feed the filter.
        /// </summary>
        private double[] xHistory = new double[10];
        /// <summary>
        /// Index 0 holds the last saturated output, so the recursive terms use the limited value
        /// rather than the raw one.
        /// </summary>
        private double[] yRPSHistory = new double[10];
        /// <summary>
        /// COUNTSperREV × 4.0 gives 2048 counts per unit of compensator output when pumpJV is
        /// formed.
        /// </summary>
        private const int COUNTSperREV = 512;
        private const double gain = 25.0;

        private StringBuilder sbTemp = new StringBuilder(64);
        private DateTime timeStamp;
        

        [TestMethod]
        //This unit test SHALL read the bellows position sensor and toggle pump power.
        public void TestPositionSensor()
        {
            MotherBoard mb = MotherBoard.Instance;  //MB must be on to get pump power
            // Twenty toggles 200 ms apart give about 4 s of blinking before anything else starts.
            for (int i = 0; i < 20; i++) { mb.ToggleDebugLED(); Thread.Sleep(200); }

            //Prior to pump controller unit test, need to enable pump power.
            //Derived from LheBoard.EnablePumpPower(true).
            mb.EnableChannelPower(MotherBoard.ChannelNames.LheSBE41);  //Used to be regular LHE

            //Buoy Engine has StringPot
            buoyancyEngine = BuoyancyEngine.Instance;

            // Takes fifty reads one second apart, all logged before pump power is switched.
            readPositionSensor( 50);

            EngrLogger.writeToColumns( "Enabling pump power");
            LheBoard lb = LheBoard.Instance;
            // Pump power stays on for 5 s and is then switched off.
            lb.EnablePumpPower(true);
            Thread.Sleep(5000);
            EngrLogger.writeToColumns( "Disabling pump power");
            lb.EnablePumpPower(false);

        }

        [TestMethod]
        //This unit test SHALL verify the DualLeadDepthController algorithm.
        public void TestDualLeadController()
        {
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower( (byte)MotherBoard.ChannelNames.LheSBE41);
            mb.EnableChannelPower( (byte)MotherBoard.ChannelNames.BtConsole);

            // start pump controller
            LheBoard lb = LheBoard.Instance;
            lb.EnablePumpPower(true);
            BuoyancyEngine be = BuoyancyEngine.Instance;
            be.init();

            // start Bluetooth console
            BTConsole bt = BTConsole.Instance;
            bt.powerUp();
            bt.init();

            //Mission control depth variables
            double preRunTimeout = double.NaN;

            //  Battery monitor
            EnergyMonitorPump emPump = EnergyMonitorPump.Instance;
            EnergyMonitorLTC2946.EM_VandI emData;

            CTD1 ctd1 = CTD1.Instance;
            MessageQueue messageQueue = MessageQueue.Instance;

            mb.EnableChannelPower(1);

            // poll sample frequency
            ctd1.init();

            // historyLength serves here only as a count: ten queue passes one second apart run
            // before sendCRLF and three after it, all before the PID constants are computed.
            for (int i = 0; i < historyLength; i++) { messageQueue.processQ(); Thread.Sleep(1000); }
            ctd1.sendCRLF();
            for (int i = 0; i < 3; i++) { messageQueue.processQ(); Thread.Sleep(1000); }
            // The PID constants come from the same sample period the command-mode timer is started
            // with, so the two calls must use the same MissionConfig value.
            be.calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
            ctd1.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);
            System.Threading.Thread.Sleep(5000);

            double pressure;
            int pumpJV;

            //PVPID
            EngrLogger.writeToColumns( "Run Controller");
            SV.RunPVPID = false;  //This allows the main loop to estimate velocity for the PVPID controller

            // Main loop
            TimeSpan missionTS = Utility.GetMachineTime();
            // The limit is compared against whole elapsed minutes (integer Ticks /
            // TicksPerMinute), so the loop runs until 10 full minutes have passed.
            double CONTROL_TIME_OUT_MIN = 10.0;

            TimeSpan stabilizeTS = new TimeSpan(0, 0, 3);
            double bottomDepthBackDOWN = 1.5;

            //Send initial depth reference
            pressure = ctd1.lpfResults.RawPressure;
            // Reference and measured pressure are both negated, as in every controller call below,
            // and the governor is seeded with the first reading before the loop starts.
            be.InitializeReferenceGovernor(-1.0 * bottomDepthBackDOWN, -1.0 * pressure);

            do
            {
                TimeSpan loopStartTS = Utility.GetMachineTime();

                //SBE41 CTD runs in command mode
                messageQueue.processQ();

                pressure = ctd1.lpfResults.RawPressure;

                pumpJV = be.DualLeadDepthController(-1.0 * bottomDepthBackDOWN, -1.0 * pressure);

                // A zero result counts as increasing buoyancy; a negative result passes its
                // negative count straight to decreaseBuoyancy.
                if (pumpJV >= 0)
                {
                    EngrLogger.writeToColumns( "Increasing Buoyancy");
                    be.increaseBuoyancy(pumpJV, true);
                }
                else if (pumpJV < 0)
                {
                    EngrLogger.writeToColumns( "Decreasing Buoyancy");
                    be.decreaseBuoyancy(pumpJV);
                }

                // Pads each pass to at least 3 s from loopStartTS, so pass length does not depend
                // on how long processQ and the controller took; a pass already over 3 s is not
                // shortened.
                while ((Utility.GetMachineTime() - loopStartTS) < stabilizeTS)
                    Thread.Sleep(100);

            } while ((Utility.GetMachineTime() - missionTS).Ticks / TimeSpan.TicksPerMinute < CONTROL_TIME_OUT_MIN);
            be.stopMotor();
        }

        //---------
        [TestMethod]
        public void TestGMDualLead()
        {
            MessageQueue messageQueue = MessageQueue.Instance;

            //Turn on power channels
            MotherBoard mb = MotherBoard.Instance;
            // A single state object, ABDecreaseBuoyancyFast, supplies the event and global checks
            // for every phase below.
            StateBase[] sbase = new StateBase[1];

            // start pump controller
            mb.EnableChannelPower((byte)MotherBoard.ChannelNames.LheSBE41);
            mb.EnableChannelPower((byte)MotherBoard.ChannelNames.BtConsole);
            mb.EnableChannelPower((byte)MotherBoard.ChannelNames.PumpMotor);
            LheBoard lb = LheBoard.Instance;
            lb.EnablePumpPower(true);

            // start Bluetooth console
            BTConsole bt = BTConsole.Instance;
            bt.powerUp();
            bt.init();

            //Set SV Parameters
            //  *****NOTE********SetupSV  is called by SW_filer (not in unit tests)
            SV.RunPVPID = false;
            SV.MissionStartTime = System.DateTime.Now;
			SV.MissionTimeoutTS = new TimeSpan(0, 60, 0);  //1 hour for testing purposes

			//Create and initialize State sbase[]
			int sbaseIndex = 0;
			sbase[sbaseIndex] = new CPF.Surface_States.ABDecreaseBuoyancyFast("Dual Lead UT Init");

			SV.CurrentState = (CPFStates)(historyLength);//set it to a bogus number so that it forces a state change event to initialize
			SV.CurrentStateName = sbase[sbaseIndex].stateName;
			EngrLogger.CurrentState = sbase[sbaseIndex].stateName;
			// NextState and PastState start out equal to CurrentState. Each phase snapshots
			// CurrentState as initState and ends, with the motor stopped, when a check returns
			// anything else.
			SV.NextState = SV.CurrentState;
			SV.PastState = SV.CurrentState;

            // poll sample frequency
			ctd1.init();

            //Calculate Velocity PID coefficents b/c controller now in Command Mode. 
            buoyancyEngine = HWModules.BuoyancyEngine.Instance;
            BuoyancyEngine be = buoyancyEngine;
            be.init();
            // This is the same queue-drain, sendCRLF and PID-setup sequence as in
            // TestDualLeadController.
            for (int i = 0; i < historyLength; i++) { messageQueue.processQ(); Thread.Sleep(1000); }
			ctd1.sendCRLF();
            for (int i = 0; i < 3; i++) { messageQueue.processQ(); Thread.Sleep(1000); }
            be.calcPIDConstants(MissionConfig.SBE41CommandModeSamplePeriod);
			ctd1.startCommandModeTimer(MissionConfig.SBE41CommandModeSamplePeriod);

            //Go down 3 CTD cycles to make sure initial Kp, Ki, and Kp are sent to BE
            System.Threading.Thread.Sleep(5000);



            //Preset to 191.5 mm bellows position (2.5mm extra).  Extend and retract method does not filter out hysteresis in StringPot
            double sP = double.NaN;
            sP = be.getBellowsPositionStringPot(false);
            EngrLogger.writeToColumns( "Preset BP = " + sP.ToString("F2"));

            EngrLogger.CurrentState.Clear();  EngrLogger.CurrentState.Append("Preset bellows");

            Boolean keepLooping = false;
            // Above 190 the engine increases buoyancy and below 185 it decreases it, each with
            // 200000. Between 185 and 190 inclusive no motion starts and the loop is skipped.
            if (sP > 190.0)
            {
                be.increaseBuoyancy(200000, true);
                keepLooping = true;
            }
            else if (sP < 185.0)
            {
                be.decreaseBuoyancy(200000);
                keepLooping = true;
            }
            else 
                keepLooping = false;

            CPFStates initState = SV.CurrentState;
            while (keepLooping)
            {
                SV.NextState = sbase[sbaseIndex].checkGlobalIssues();
                    if (SV.NextState != initState)
                {
                    be.stopMotor();
                    keepLooping = false;
                    break;
                }

                sP = be.getBellowsPositionStringPot( false);
                EngrLogger.writeToColumns( "BP = " + sP.ToString("F2"));

                // The motor stops only strictly inside 185 to 190, with readings every 2 s; a
                // global issue also ends the loop.
                if ((sP < 190.0) && (sP > 185.0))
                {
                    be.stopMotor();
                    keepLooping = false;
                }

                Thread.Sleep(2000);
            }
            be.stopMotor();


            //extend bellows down to 191.5mm ("Preset Bellows") position =50%.  No need to worry about velocity threshold 50.284mm/s. 
            EngrLogger.CurrentState.Clear(); EngrLogger.CurrentState.Append("AB Decrease Buouyancy Fast");
            // Entry actions run once. The loop then runs state actions every 3 s until a check
            // returns a different state, which stops the motor and breaks out.
            sbase[sbaseIndex].doStateEntryActions();
            initState = SV.CurrentState;
            do
            {
                sbase[sbaseIndex].doStateActions();											//run any state activities

				SV.NextState = sbase[sbaseIndex].checkEvents();

                messageQueue.processQ();

				// The global checks are asked only when checkEvents keeps the state.
				if (SV.NextState == initState) SV.NextState = sbase[sbaseIndex].checkGlobalIssues();
				if (SV.NextState != initState)
				{
                    be.stopMotor();
                    break;
                }


                if (SV.NextState != SV.CurrentState)
                {
                    messageQueue.processQMaxLimit();
                    sbase[sbaseIndex].doExitActions(false);
                }


                Thread.Sleep(3000);

            } while (SV.NextState == SV.CurrentState);

            be.stopMotor();



            //Run PVPID  //This allows the main loop to estimate velocity for the PVPID controller

            EngrLogger.CurrentState.Clear(); EngrLogger.CurrentState.Append("Running PVPID until PV is near zero");
            // With RunPVPID true and a zero set point, this loop only services the queue and
            // global checks every 3 s until isPVNearZero holds.
            SV.PVSetPoint = 0.0;
            SV.RunPVPID = true;
            initState = SV.CurrentState;
            do
            {

				messageQueue.processQ();

				SV.NextState = sbase[sbaseIndex].checkGlobalIssues();
				if (SV.NextState != initState)
				{
                    be.stopMotor();
                    break;
                }
                Thread.Sleep(3000);

            } while (this.isPVNearZero() == false);


            be.stopMotor();
            // RunPVPID is cleared before the local compensator takes over the pump.
            SV.RunPVPID = false;



            // The target is 3.0 above the filtered RawPressure read at this moment, held for the
            // whole loop; a reading of 12.4 gives a set point of 15.4.
            double setPoint = ctd1.lpfResults.RawPressure + 3.0;
            //Running DL DC @ GM 
            EngrLogger.CurrentState.Clear(); EngrLogger.CurrentState.Append("Running GM dual lead compensator ");
            // Zeroes both history arrays so the first compensator outputs do not use errors left
            // from an earlier run.
            this.initDualLeadDepthCompensator();



            int pumpJV = 0;
            initState = SV.CurrentState;
            // At most 100 passes with a 2.8 s sleep each, so roughly 280 s plus processing, unless
            // a global issue ends the loop early.
            for (int i = 0; i < 100; i++)
            {
				messageQueue.processQ();

                pumpJV = this.calcDualLeadDepthCompensator(setPoint, ctd1.lpfResults.RawPressure);
                this.sendJVCommandToPump(pumpJV);

				SV.NextState = sbase[sbaseIndex].checkGlobalIssues();
				if (SV.NextState != initState)
				{
                    EngrLogger.writeToColumns( "Exiting GM Dual Lead Loop. Next state = " + SV.NextState);
					be.stopMotor();
					break;
				}

                Thread.Sleep(2800);
            }
            be.stopMotor();

            // While the bellows reads above SOSetBellowsPosition, the loop commands
            // increaseBuoyancy with SOSetBellowsJV; otherwise it stops the motor. It repeats every
            // 3 s until SV.Pressure is 0.5 or below.
            double targetPOsition = MissionConfig.SOSetBellowsPosition;
            EngrLogger.CurrentState.Clear(); EngrLogger.CurrentState.Append("Going to surface");
            initState = SV.CurrentState;
            do
            {
                messageQueue.processQ();

                SV.NextState = sbase[sbaseIndex].checkGlobalIssues();
                if (SV.NextState != initState)
                {
                    be.stopMotor();
                    break;
                }

                sP = be.getBellowsPositionStringPot(false);
                if (sP > targetPOsition)
                {
                    EngrLogger.writeToColumns( "Increasing buoyancy");
                    be.increaseBuoyancy(MissionConfig.SOSetBellowsJV, true);
                }
                else
                    be.stopMotor();


                
                Thread.Sleep(3000);
            } while (SV.Pressure > 0.5);

            be.stopMotor();
            EngrLogger.closeEngrLogFile();
            SciLogger.closeMsgFile();
			SciLogger.closeLogFile();

            return;
        }

        /// <summary>
        /// Zero and negative counts go to increaseBuoyancy and positive counts to decreaseBuoyancy,
        /// each passed unchanged. With calcDualLeadDepthCompensator, a pressure below the set point
        /// gives a positive error and so a decrease.
        /// </summary>
        private void sendJVCommandToPump(  int pumpJV)
        {
            if (pumpJV <= 0)
            {
                EngrLogger.writeToColumns( "Increasing Buoyancy");
                buoyancyEngine.increaseBuoyancy(pumpJV, true);
            }
            else
            {
                EngrLogger.writeToColumns( "Decreasing Buoyancy");
                buoyancyEngine.decreaseBuoyancy(pumpJV);
            }

            return;
        }
        private void initDualLeadDepthCompensator()
        {
            for (int i = 0; i < xHistory.Length; i++)
            {
                xHistory[i] = 0.0;
                yRPSHistory[i] = 0.0;
            }

            return;
        }
        /// <summary>
        /// Builds a pump count from a second-order filter on the depth error (setPoint − pressure),
        /// shifting the shared history arrays once per call, so each call advances the filter by
        /// one step.
        /// </summary>
        private int calcDualLeadDepthCompensator(double setPoint, double pressure)
        {

            timeStamp = DateTime.Now;

            int pumpJV;
            double currentPosition = buoyancyEngine.getBellowsPositionStringPot( false);
            
            double graphUnitsError = (setPoint - pressure);  //error = depthGUT - depthACT

            /**History Registers**/
            for (int i = xHistory.Length - 1; i > 0; i--)
            {
                // Shifting from the top down copies each older value before it is overwritten; the
                // value at index 9 drops out.
                xHistory[i] = xHistory[i - 1];
                yRPSHistory[i] = yRPSHistory[i - 1];
            }

            xHistory[0] = graphUnitsError;
            // The error coefficients 8.7, −17.4 and 8.7 sum to zero, so a constant error
            // contributes nothing. Only the change in error between calls drives the output,
            // together with the two previous limited outputs.
            double yUnitsRPS = gain*(8.7 * xHistory[0]  - 17.4 * xHistory[1] + 8.7 * xHistory[2]       +0.54 * yRPSHistory[1] + 0.148 * yRPSHistory[2]);
			Microsoft.SPOT.Debug.Print("xHistory0-2, yRPSHistory1-2, v: " +
				xHistory[0].ToString("F3") + 
				xHistory[1].ToString("F3") +
				xHistory[2].ToString("F3") + 
				yRPSHistory[1].ToString("F3") + 
				yRPSHistory[2].ToString("F3") + 
				yUnitsRPS.ToString("F3"));


            //Software Overflow: Saturate to +-50mm/s
            if (yUnitsRPS < -50.0)
                yRPSHistory[0] = -50.0;
            else if (yUnitsRPS > 50.0)
                yRPSHistory[0] = 50.0;
            else
                yRPSHistory[0] = yUnitsRPS;


            // With empty history, an error of 0.1 gives 25 × 0.87 = 21.75, so pumpJV = (int)(21.75
            // × 2048) = 44544. An error of 1.0 gives 217.5, which is clamped to 50, giving 102400.
            // The cast truncates toward zero.
            pumpJV = (int)(yRPSHistory[0] * COUNTSperREV * 4.0);
            
			// Writes one log row per call with the raw and limited outputs side by side, so
			// saturation shows up as a mismatch between them.
			EngrLogger.writeToColumns( EngrLiterals.ColumnNums.Timestamp, timeStamp,
                               EngrLiterals.ColumnNums.CurrentState, "Dual Lead Compensator GM",
                               EngrLiterals.ColumnNums.BPPosition, currentPosition,
                               EngrLiterals.ColumnNums.BusVoltage, SV.busVoltage,
							   EngrLiterals.ColumnNums.SetPoint, setPoint,
                               EngrLiterals.ColumnNums.Pressure, pressure,
							   EngrLiterals.ColumnNums.LGMDualLeadCompOut, yUnitsRPS,
							   EngrLiterals.ColumnNums.LGMDualLeadCompOutLimited, yRPSHistory[0],
							   EngrLiterals.ColumnNums.PumpJVDualLeadCompOutLimited, pumpJV);

            return pumpJV;
        }

        /// <summary>
        /// Returns true only when the filtered DiffVelocity is strictly between −0.010 and 0.010; a
        /// value of exactly ±0.010 returns false.
        /// </summary>
        public bool isPVNearZero()
        {
            if (ctd1.lpfResults.DiffVelocity < 0.010 && ctd1.lpfResults.DiffVelocity > -0.010)
                return true;
            else
                return false;
        }


        [TestMethod]
        //This unit test SHALL record the response rate for extending and retracting the full stroke (286mm)
        public void TestFullExtendRetract()
        {
            //MB must be on for pump power to be enabled
            MotherBoard mb = MotherBoard.Instance;
            mb.EnableChannelPower((byte)MotherBoard.ChannelNames.LheSBE41);
            mb.EnableChannelPower((byte)MotherBoard.ChannelNames.BtConsole);

            //Prior to pump controller unit test, need to enable pump power.
            //Derived from LheBoard.EnablePumpPower(true).
            LheBoard lb = LheBoard.Instance;
            lb.EnablePumpPower(true);

            BuoyancyEngine buoyancyEngine = BuoyancyEngine.Instance;
            buoyancyEngine.init();

            double pos = double.NaN;

            EnergyMonitorPump emPump = EnergyMonitorPump.Instance;
            EnergyMonitorLTC2946.EM_VandI emData;

            StringBuilder editor = new StringBuilder(128);
            StringBuilder delimiter = new StringBuilder("\t");
            editor.Clear();
            // The header columns follow the order appended on each pass: time of day, bellows
            // position, battery volts and amps.
            editor.Append("Time of Day" + "\t" + "Inner Bellows Position" + "\t" + "Battery Voltage" + "\t" + "Battery Current (mA)");
            EngrLogger.writeToColumns( editor.ToString());

            int pumpJV = 150000;  //this means to retract
            // increaseBuoyancy is started once with 150000 and is not stopped here; the loop below
            // only logs.
            buoyancyEngine.increaseBuoyancy(pumpJV, true);
            // The loop has no exit condition, so a row is written about once per second until the
            // run is halted.
            do
            {
                //read the stroke sensor 
                pos = buoyancyEngine.getBellowsPositionStringPot(false);
                
                //read the battery
                emData = emPump.getVoltsAndMilliAmps();
                editor.Clear();
                editor.Append(DateTime.Now.TimeOfDay);
                editor.Append(delimiter);
                editor.Append(pos.ToString("F2"));
                editor.Append(delimiter);
                editor.Append(emData.volts.ToString("F3"));
                editor.Append(delimiter);
                editor.Append(emData.amps.ToString("F3"));

                EngrLogger.writeToColumns( editor.ToString());

                Thread.Sleep(1000);
            } 
            while (true);
        }

        /// <summary>
        /// Logs numReads bellows readings one second apart, so 50 reads take about 50 s. The
        /// buoyancyEngine field must already be set.
        /// </summary>
        private void readPositionSensor(int numReads)
        {
            //Figure out what the voltages output by the SBE41CTD string potentiometer
            for (int i = 0; i < numReads; i++)
            {
                EngrLogger.writeToColumns(  "Position = " + buoyancyEngine.getBellowsPositionStringPot( false).ToString());
                Thread.Sleep(1000);
            }


        }
        
    }
}
