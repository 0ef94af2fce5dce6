using System;
using System.Collections;
using System.Text;
using System.Threading;
using Microsoft.SPOT.Hardware;
using HWModules;
using SensorModules;
using SWModules;

namespace CPF.Surface_States
{
    /// <summary>
    /// Surface operations between two profiles: a GPS fix, science samples at the surface, the
    /// status message over Iridium SBD, the upload of the profile's files over RUDICS, then the
    /// setup of the next profile. One step runs per state machine cycle; an action whose device
    /// does not answer in time is logged and left, so one silent device cannot keep the float
    /// at the surface.
    /// </summary>
    public class SurfaceOps : StateBase
    {
        /// <summary>
        /// The actions in the order they run. APSetup1..3 set up the next profile: new science
        /// files, the descent set point, the bellows at the surface position.
        /// </summary>
        public enum actions
        {
            GPSFix = 0,
            SampleScience,
            SendSBD,
            UploadFiles,
            APSetup1,
            APSetup2,
            APSetup3,
            Done,
        }

        public int CurrentAction;

        /// <summary>
        /// Longest time the whole surface period may take before doTimeoutAction.
        /// </summary>
        public static TimeSpan StateTimeout = new TimeSpan(2, 0, 0);

        /// <summary>
        /// Longest time one action waits for its device.
        /// </summary>
        public static TimeSpan ActionTimeout = new TimeSpan(0, 2, 0);

        /// <summary>
        /// Samples logged at the surface per profile.
        /// </summary>
        public const int SurfaceSamples = 3;

        /// <summary>
        /// RUDICS dial string and login of the shore server (the password a placeholder, as in
        /// the RUDICS unit test).
        /// </summary>
        public static string RudicsNumber = "00881600000100";
        public static string RudicsUser = "cpfloat";
        public static string RudicsPassword = "<password>";

        private TimeSpan _stateStart;
        private TimeSpan _actionStart;
        private int _step;
        private int _profiles;
        private int _sbdSent;
        private int _o2Samples, _ocrFrames, _flbbSamples;
        private readonly StringBuilder _sb = new StringBuilder(256);
        private gpsUBlox.GPSPosition _position;

        public SurfaceOps(string name) : base(name) { }

        public override int doStateEntryActions()
        {
            _stateStart = Utility.GetMachineTime();
            EngrLogger.Comment(stateName + ": entry, profile " + _profiles + " of " + SV.MaxProfiles);
            // The surface samples need science files; the program does not open them at boot.
            if (SciLogger.FileBaseName == null)
                SciLogger.openNewFiles();
            startAction(actions.GPSFix);
            return CurrentAction;
        }

        /// <summary>
        /// Runs one step of the current action and returns the index of the action reached.
        /// </summary>
        public override int doStateActions()
        {
            if (_stateStart == TimeSpan.Zero)
                doStateEntryActions();
            bool late = (Utility.GetMachineTime() - _actionStart) > ActionTimeout;
            try
            {
                switch ((actions)CurrentAction)
                {
                    case actions.GPSFix: gpsFix(late); break;
                    case actions.SampleScience: sampleScience(late); break;
                    case actions.SendSBD: sendSBD(late); break;
                    case actions.UploadFiles: uploadFiles(); break;
                    case actions.APSetup1:
                        SciLogger.openNewFiles();
                        _profiles++;
                        EngrLogger.Comment("APSetup1: new science files " + SciLogger.FileBaseName + ", profile " + _profiles);
                        startAction(actions.APSetup2);
                        break;
                    case actions.APSetup2:
                        SV.PVSetPoint = Mission.descendTable[0].pressure;
                        EngrLogger.Comment("APSetup2: descent set point " + SV.PVSetPoint + " dbar, park " + Mission.descendTable[0].parkTime);
                        startAction(actions.APSetup3);
                        break;
                    case actions.APSetup3: setBellows(late); break;
                }
            }
            catch (Exception e)
            {
                EngrLogger.Comment("[ERROR] Surface action " + (actions)CurrentAction + ": " + e.Message);
                startAction((actions)(CurrentAction + 1));
            }
            return CurrentAction;
        }

        /// <summary>
        /// Leaves the surface when the mission ends (timeout, console exit, last profile) or, once
        /// every action is done, when profiling has been started with "cpf go"; in recovery
        /// (manual profile) mode the float stays at the surface.
        /// </summary>
        public override CPFStates checkEvents()
        {
            CPFStates global = checkGlobalIssues();
            if (global != CPFStates.Surface)
                return global;
            if ((Utility.GetMachineTime() - _stateStart) > StateTimeout)
                return doTimeoutAction();
            if (CurrentAction < (int)actions.Done || SV.ManualProfileMode)
                return CPFStates.Surface;
            if (_profiles >= SV.MaxProfiles)
            {
                EngrLogger.Comment("Last profile of " + SV.MaxProfiles + " done, halting profiling");
                return CPFStates.HaltProfiling;
            }
            return SV.SurfaceOpsGo ? CPFStates.IDLE : CPFStates.Surface;
        }

        /// <summary>
        /// Stops what the surface actions may have left running: the pump and the modem call.
        /// </summary>
        public override int doExitActions(bool timedOut)
        {
            EngrLogger.Comment(stateName + ": exit in " + (actions)CurrentAction + (timedOut ? ", timed out" : ""));
            try { BuoyancyEngine.Instance.stopMotor(); }
            catch (Exception e) { EngrLogger.Comment("[ERROR] stopping pump: " + e.Message); }
            _stateStart = TimeSpan.Zero;
            return CurrentAction;
        }

        /// <summary>
        /// A surface period that outlasts StateTimeout halts profiling, so a float that cannot
        /// finish its surface work stays at the surface where it can be found.
        /// </summary>
        public override CPFStates doTimeoutAction()
        {
            EngrLogger.Comment("[ERROR] Surface ops timed out after " + StateTimeout + " in " + (actions)CurrentAction);
            doExitActions(true);
            return CPFStates.HaltProfiling;
        }

        private void startAction(actions next)
        {
            CurrentAction = (int)next;
            _actionStart = Utility.GetMachineTime();
            _step = 0;
            EngrLogger.Comment("Surface action " + next);
        }

        /// <summary>
        /// Sets the clock from GPS time and keeps the position for the status message.
        /// </summary>
        private void gpsFix(bool late)
        {
            GPS1 gps = GPS1.Instance;
            if (_step++ == 0)
                gps.synchToGPSTime();
            _position = gps.getPUBX00Position();
            if (_position != null && _position.latSB.Length > 0)
            {
                EngrLogger.Comment("GPS fix " + _position.latSB + " " + _position.lonSB);
                startAction(actions.SampleScience);
            }
            else if (late)
            {
                EngrLogger.Comment("[ERROR] No GPS fix in " + ActionTimeout);
                startAction(actions.SampleScience);
            }
        }

        /// <summary>
        /// Asks every instrument for a sample on one cycle; on the next, handles the replies and
        /// logs the readings in the science log.
        /// </summary>
        private void sampleScience(bool late)
        {
            if (_step % 2 == 0)
            {
                CTD1.Instance.sendFastPressure();
                Optode1.Instance.doSample();
                Radiometer1.Instance.sendPollSample();
                FLBB1.Instance.sendRunCmd();
            }
            else
            {
                MessageQueue.Instance.processQ(MessageQueue.MaxLimit);
                SV.Pressure = CTD1.Instance.lpfResults.RawPressure;
                Optode1 o = Optode1.Instance;
                Radiometer1 r = Radiometer1.Instance;
                FLBB1 f = FLBB1.Instance;
                _sb.Clear().Append("Surface sample ").Append(_step / 2 + 1).Append(",P,").Append(SV.Pressure.ToString("F2"));
                // An instrument that did not answer since the last sample gets "-", not old values.
                if (o.SampleCount == _o2Samples) _sb.Append(",O2,-");
                else _sb.Append(",O2,").Append(o.O2Concentration.ToString("F3")).Append(",O2 T,").Append(o.Temperature.ToString("F3"));
                _sb.Append(",OCR");
                if (r.FrameCount == _ocrFrames) _sb.Append(",-");
                else for (int i = 0; i < r.Counts.Length; i++) _sb.Append(',').Append(r.Counts[i]);
                if (f.SampleCount == _flbbSamples) _sb.Append(",Chl,-");
                else _sb.Append(",Chl,").Append(f.ChlCounts).Append(",Bb,").Append(f.BbCounts);
                _o2Samples = o.SampleCount;
                _ocrFrames = r.FrameCount;
                _flbbSamples = f.SampleCount;
                SciLogger.writeLogLine(_sb.ToString());
                EngrLogger.Comment(_sb.ToString());
            }
            if (++_step >= 2 * SurfaceSamples || late)
                startAction(actions.SendSBD);
        }

        /// <summary>
        /// Loads the status message into the modem (SBDWT), then sends it (SBDIX).
        /// </summary>
        private void sendSBD(bool late)
        {
            IridiumModem1 modem = IridiumModem1.Instance;
            if (_step == 0)
            {
                modem.SBDWTMsg = statusMessage();
                SciLogger.writeMsgLine(modem.SBDWTMsg.ToString().TrimEnd('\r'));
                _step = 1;
            }
            int r = modem.waitForResponse(_step == 1 ? NAL_A3LAR.commands.SBDWT : NAL_A3LAR.commands.SBDIX);
            if (r > 0 && _step == 1)
                _step = 2;
            else if (r > 0)
            {
                _sbdSent++;
                EngrLogger.Comment("SBD status message sent (" + _sbdSent + ")");
                startAction(actions.UploadFiles);
            }
            else if (r < 0 || late)
            {
                EngrLogger.Comment("[ERROR] SBD status message not sent, " + (r < 0 ? "modem error" : "no answer"));
                startAction(actions.UploadFiles);
            }
        }

        private StringBuilder statusMessage()
        {
            StringBuilder m = new StringBuilder(256);
            m.Append("STATUS,").Append(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            m.Append(',').Append(_position == null ? "" : _position.latSB.ToString());
            m.Append(',').Append(_position == null ? "" : _position.lonSB.ToString());
            m.Append(',').Append(Mission.descendTable[0].parkTime).Append(',').Append(Mission.descendTable[0].pressure);
            m.Append(',').Append(_profiles).Append(',').Append(SV.MaxProfiles).Append(',').Append(SV.Pressure.ToString("F2"));
            m.Append(',').Append(SV.MissionTimeoutTS).Append(',').Append(SV.ManualProfileMode).Append('\r');
            return m;
        }

        /// <summary>
        /// Closes the science files and sends them, the mission document and, when asked for
        /// ("set upengr 1"), the engineering file, over a RUDICS call. The call blocks this cycle.
        /// </summary>
        private void uploadFiles()
        {
            string baseName = SciLogger.FileBaseName;
            SciLogger.closeFiles();
            ArrayList files = new ArrayList();
            if (baseName != null) { files.Add(baseName + ".log"); files.Add(baseName + ".msg"); }
            if (Mission.DocumentFileName != null) files.Add(Mission.DocumentFileName);
            if (SV.UploadEngrFile && EngrLogger.FileName != null) files.Add(EngrLogger.FileName);

            IridiumPosixSession session = new IridiumPosixSession(IridiumModem1.Instance);
            session.Username = RudicsUser;
            session.Password = RudicsPassword;
            session.LoginPrompt = "login:";
            session.PasswordPrompt = "Password:";
            session.CommandPrompt = "$ ";
            int sent = 0;
            int r = -1;
            for (int tries = 0; tries < 3 && r != 0; tries++)
                r = session.Connect(Encoding.UTF8.GetBytes(RudicsNumber));
            if (r != 0)
                EngrLogger.Comment("[ERROR] RUDICS call failed: " + r);
            else if ((r = session.Login()) != 0)
                EngrLogger.Comment("[ERROR] RUDICS login failed: " + r);
            else
            {
                // The server answers a broadcast with its prompt, which each transfer waits for.
                session.Broadcast("CPF surfaced, profile " + _profiles + ", sending " + files.Count + " files");
                for (int i = 0; i < files.Count; i++)
                {
                    string file = (string)files[i];
                    if (!session.WaitForPrompt()) break;
                    r = session.ZModemSendTransaction(file);
                    EngrLogger.Comment("Upload " + file + (r == 0 ? " done" : " failed: " + r));
                    if (r == 0) sent++;
                }
                session.Logout();
            }
            session.Disconnect();
            IridiumModem1 modem = IridiumModem1.Instance;
            while (modem.waitForResponse(NAL_A3LAR.commands.NOCONNECT) == 0)
            {
                MessageQueue.Instance.processQ();
                Thread.Sleep(50);
            }
            EngrLogger.Comment("Uploaded " + sent + " of " + files.Count + " files");
            startAction(actions.APSetup1);
        }

        /// <summary>
        /// Moves the bellows to the surface set position before the descent; done when it is
        /// within a millimetre, late, or the string pot gives no position to steer by.
        /// </summary>
        private void setBellows(bool late)
        {
            BuoyancyEngine be = BuoyancyEngine.Instance;
            MotherBoard.Instance.EnableChannelPower(MotherBoard.ChannelNames.BellowsPosition);
            double pos = be.getBellowsPositionStringPot(false);
            double error = pos - MissionConfig.SOSetBellowsPosition;
            if ((error < 1.0 && error > -1.0) || late || double.IsNaN(pos))
            {
                be.stopMotor();
                EngrLogger.Comment("APSetup3: bellows at " + pos.ToString("F2") + " mm" + (late ? ", late" : ""));
                startAction(actions.Done);
            }
            else if (_step++ == 0)
            {
                if (error > 0) be.increaseBuoyancy(MissionConfig.SOSetBellowsJV, true);
                else be.decreaseBuoyancy(MissionConfig.SOSetBellowsJV);
            }
        }
    }
}
