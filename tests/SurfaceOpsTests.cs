/*
 * Tests the surface operations state and the fast buoyancy decrease state, both stepped by hand
 * through their StateBase calls. It also covers the ut surfaceops console run and the mission
 * document. Static timeouts and end positions are shrunk to force the timeout paths and are
 * restored afterwards. WithSV saves the SV fields the state tests change and restores them in
 * finally. Exits and errors are checked through their lines in Terminal.DebugOutput.
 */
using System;
using System.IO;
using CPF;
using CPF.Surface_States;
using HWModules;
using SWModules;
using Xunit;

namespace CPFUnitTests.Tests
{
    public class SurfaceOpsTests
    {
        static readonly Terminal term = Terminal.Start();

        /// <summary>Runs body with the state variables it changes put back afterwards.</summary>
        static void WithSV(Action body)
        {
            // MissionStartTime and MissionTimedOut are not saved; in finally they are reset to a
            // fresh mission instead, so a test that ages the mission leaves it unexpired.
            CPFStates current = SV.CurrentState;
            int maxProfiles = SV.MaxProfiles;
            bool go = SV.SurfaceOpsGo, manual = SV.ManualProfileMode;
            try { SV.CurrentState = CPFStates.Surface; body(); }
            finally
            {
                SV.CurrentState = current; SV.MaxProfiles = maxProfiles;
                SV.SurfaceOpsGo = go; SV.ManualProfileMode = manual;
                SV.MissionStartTime = DateTime.Now; SV.MissionTimedOut = false;
            }
        }

        [Fact]
        public void UtSurfaceOpsRunsToTheNextProfileSetup()
        {
            // The console run reads its password from this variable, so it is set to
            // SurfaceOps.RudicsPassword.
            Environment.SetEnvironmentVariable("RUDICS_PASSWORD", SurfaceOps.RudicsPassword);
            // The command does not bring the prompt back, so it runs in the background and the
            // test waits for a line instead.
            term.RunInBackground("ut surfaceops");
            string o = term.WaitFor("Surface action APSetup3", 240);
            Assert.Contains("GPS fix ", o);
            Assert.Contains("Surface sample 3,P,", o);
            Assert.Contains("SBD status message sent", o);
            // The backreference requires the uploaded count to equal the total.
            Assert.Matches(@"Uploaded (\d+) of \1 files", o);
            // "ED:" matches the end of both PASSED and FAILED, so this waits up to 10 seconds (100
            // × 100 ms) for either result before checking which one appeared.
            for (int i = 0; i < 100 && !Terminal.DebugOutput.Contains("ED: SurfaceOpsUnitTests.TestSurfaceOpsFileTransfer"); i++)
                System.Threading.Thread.Sleep(100);
            Assert.Contains("PASSED: SurfaceOpsUnitTests.TestSurfaceOpsFileTransfer", Terminal.DebugOutput);
        }

        [Fact]
        public void SilentGpsIsLeftAfterTheActionTimeout()
        {
            TimeSpan saved = SurfaceOps.ActionTimeout;
            // The GPS power state is recorded so that finally switches it back on only if it was
            // on before.
            bool powered = MotherBoard.Instance.QueryChannelPower((int)MotherBoard.ChannelNames.GPS1Power);
            MotherBoard.Instance.DisableChannelPower(MotherBoard.ChannelNames.GPS1Power);
            try
            {
                // With a zero action timeout the silent GPS is given up at once, and the next
                // action must be SampleScience.
                SurfaceOps.ActionTimeout = TimeSpan.Zero;
                SurfaceOps so = new SurfaceOps("SO silent GPS");
                so.doStateEntryActions();
                Assert.Equal((int)SurfaceOps.actions.SampleScience, so.doStateActions());
            }
            finally
            {
                SurfaceOps.ActionTimeout = saved;
                if (powered) MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.GPS1Power);
            }
            Assert.Contains("[ERROR] No GPS fix", Terminal.DebugOutput);
        }

        [Fact]
        public void SurfaceEventsLeaveOnlyWhenDoneAndStarted()
        {
            WithSV(() =>
            {
                SurfaceOps so = new SurfaceOps("SO events");
                // With go set, automatic mode and profiles left, only the Done action leaves
                // Surface; APSetup3 stays in Surface.
                SV.SurfaceOpsGo = true; SV.ManualProfileMode = false; SV.MaxProfiles = 10;
                so.CurrentAction = (int)SurfaceOps.actions.APSetup3;
                Assert.Equal(CPFStates.Surface, so.checkEvents());
                so.CurrentAction = (int)SurfaceOps.actions.Done;
                Assert.Equal(CPFStates.IDLE, so.checkEvents());
                // Manual mode, or a cleared go flag, keeps the state in Surface even when the
                // action is Done.
                SV.ManualProfileMode = true;
                Assert.Equal(CPFStates.Surface, so.checkEvents());
                SV.ManualProfileMode = false; SV.SurfaceOpsGo = false;
                Assert.Equal(CPFStates.Surface, so.checkEvents());
                // With no profiles left, the result becomes HaltProfiling even though go is clear.
                SV.MaxProfiles = 0;
                Assert.Equal(CPFStates.HaltProfiling, so.checkEvents());
            });
        }

        [Fact]
        public void MissionTimeoutHaltsSurfaceOpsAtOnce()
        {
            WithSV(() =>
            {
                SurfaceOps so = new SurfaceOps("SO global");
                // A start two days back makes checkEvents halt at once through the global check
                // and set MissionTimedOut.
                SV.MissionStartTime = DateTime.Now - new TimeSpan(2, 0, 0, 0);
                SV.MissionTimedOut = false;
                Assert.Equal(CPFStates.HaltProfiling, so.checkEvents());
                Assert.True(SV.MissionTimedOut);
            });
        }

        [Fact]
        public void SurfaceTimeoutHaltsProfilingAndLogsTheExit()
        {
            TimeSpan saved = SurfaceOps.StateTimeout;
            WithSV(() =>
            {
                SurfaceOps so = new SurfaceOps("SO timeout");
                // With a zero state timeout the first check times out; the log shows that the exit
                // happened in the GPSFix action.
                SurfaceOps.StateTimeout = TimeSpan.Zero;
                Assert.Equal(CPFStates.HaltProfiling, so.checkEvents());
            });
            // This timeout is restored outside WithSV, since WithSV saves only SV fields.
            SurfaceOps.StateTimeout = saved;
            Assert.Contains("SO timeout: exit in GPSFix, timed out", Terminal.DebugOutput);
        }

        [Fact]
        public void FastDecreaseLeavesWhenTheBellowsAreOutAndHaltsOnTimeout()
        {
            MotherBoard mb = MotherBoard.Instance;
            // The 5 V rail, the pump channel and pump power must be on before the engine is
            // initialized so that the bellows can move.
            mb.Enable5V();
            mb.EnableChannelPower(MotherBoard.ChannelNames.PumpMotor);
            LheBoard.Instance.EnablePumpPower(true);
            BuoyancyEngine.Instance.init();
            double saved = ABDecreaseBuoyancyFast.EndPosition;
            TimeSpan savedTimeout = ABDecreaseBuoyancyFast.StateTimeout;
            WithSV(() =>
            {
                ABDecreaseBuoyancyFast ab = new ABDecreaseBuoyancyFast("ABDecFast UT");
                // This channel powers the bellows position reading, which gives the start point
                // for the target below.
                mb.EnableChannelPower(MotherBoard.ChannelNames.BellowsPosition);
                double start = BuoyancyEngine.Instance.getBellowsPositionStringPot(false);
                // The target is 1.0 past the current position, so the first phase ends once the
                // bellows have moved that far.
                ABDecreaseBuoyancyFast.EndPosition = start + 1.0;
                ab.doStateEntryActions();
                CPFStates next = CPFStates.Surface;
                // Up to 20 cycles of 250 ms, about 5 seconds, to reach the target.
                for (int i = 0; i < 20 && next == CPFStates.Surface; i++)
                {
                    System.Threading.Thread.Sleep(250);
                    // Pressure is kept at 0 each cycle, so reaching the position is the only way
                    // out in this phase.
                    CTD1.Instance.lpfResults.RawPressure = 0;
                    ab.doStateActions();
                    next = ab.checkEvents();
                }
                ab.doExitActions(false);
                Assert.Equal(CPFStates.IDLE, next);
                Assert.True(BuoyancyEngine.Instance.getBellowsPositionStringPot(false) >= start + 1.0);

                // A pressure just above LeavePressure must end the state after one action,
                // whatever the position.
                CTD1.Instance.lpfResults.RawPressure = ABDecreaseBuoyancyFast.LeavePressure + 1;
                ab.doStateEntryActions();
                ab.doStateActions();
                Assert.Equal(CPFStates.IDLE, ab.checkEvents());
                ab.doExitActions(false);
                CTD1.Instance.lpfResults.RawPressure = 0;

                // An end position of 1000 cannot be reached, so with a zero timeout the state
                // halts profiling.
                ABDecreaseBuoyancyFast.EndPosition = 1000.0;
                ABDecreaseBuoyancyFast.StateTimeout = TimeSpan.Zero;
                ab.doStateEntryActions();
                Assert.Equal(CPFStates.HaltProfiling, ab.checkEvents());
            });
            ABDecreaseBuoyancyFast.EndPosition = saved;
            ABDecreaseBuoyancyFast.StateTimeout = savedTimeout;
            Assert.Contains("ABDecFast UT: exit, timed out", Terminal.DebugOutput);
        }

        [Fact]
        public void MissionDocumentHoldsTheParkEntry()
        {
            // The arguments 85, 2 and 6 show up in the first Descend entry as 85 and 02:06:00, and
            // a second Descend entry has zeros.
            Mission.createStandardMission(85f, 2, 6, 0);
            Mission.documentMission();
            string doc = File.ReadAllText(Mission.DocumentFileName);
            Assert.Contains("Descend,0,85,02:06:00", doc);
            Assert.Contains("Descend,1,0,00:00:00", doc);
            Assert.Contains("Message,STATUS,", doc);
        }
    }
}
