/*
 * Runs an interactive console over a serial port: typed bytes are echoed and buffered, and each
 * finished line is split into space- or comma-separated tokens whose first token picks a handler
 * for SD card files, power channels, buoyancy hardware, mission settings, unit tests or Zmodem
 * transfers. read and readUntilLN take only what the port holds and return, so they must be called
 * repeatedly; a line end calls gotCommand, which decodes the buffer into sbInput and runs
 * ProcessCommand, which fills cmdtok, dispatches and reprints the prompt. Handlers share cmdtok
 * and pwDir, against which relative paths resolve. The com command sets modeCMD to COM, after
 * which typed bytes go to a second port.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Text;
using System.Threading;
using CPF;
using HWModules;
using Math = System.Math;
using MFUnitTest;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
using Zmodem;
using SensorModules;
using GHI.Hardware;

namespace CPFUnitTests
{
    /// <summary>
    /// The constructor opens the port it is given and sets pwDir to the SD card root, so an
    /// instance can take input as soon as it is built; all later state lives in the fields below.
    /// </summary>
    public class CpfConsole
    {
        
  /// <summary>
  /// Command codes returned by decodeCommand. UNKNOWN is both the result for any unrecognised first
  /// token and the normal line-editing value of modeCMD, while COM marks passthrough mode; the
  /// values are only compared, so their order has no further meaning.
  /// </summary>
  public enum CMD:int
    {
        HELP=0,
        PWD,        //print current working directory
        DIR,
        SCAN,
        CD,         //change to a new directory
        MKDIR,
        CP,
        RM,
        MV,
        SZ,         //send a file via zmodem
        RZ,         //receive a file via zmodem
        UT,         //Unit Test
        COM,        //entering COM mode
        REBOOT,
        POW,        //Power a Channel
        DATE,       //set the system date and time
        SET,
        CPF,
        SLEEP,
        CHARGEMON,
        UNKNOWN,
        READSTRINGPOT,
        VALVE,
        PUMP,
        PUMPMON,
        TOUCH,
        BREAKLOGS
    };
        /// <summary>
        /// Unit test selectors produced by DecodeUnitTest from the first ut argument; Unknown falls
        /// to the default branch of ut, which reports an unknown test.
        /// </summary>
        enum UT
        {
            Iridium=0,
            Rudics,
            Ctd,
            Optode,
            Pump,
            Elmo,
            Pth,
            Flbb,
            Gps,
            Watchdog,
            EMonBatt,
            EMonPump,
            Msc,
            IncBuoy,
            DecBuoy,
            FileFlood,
            SurfaceOps,
            DualLead,
            MotorizedValve,
            BellowsPosition,
            Unknown,
            Ocr
        };

        /// <summary>
        /// With local echo on, every byte read from the console is written straight back, so the
        /// terminal shows what was typed; the backspace handling in readUntilLN relies on that
        /// echoed byte having already moved the cursor.
        /// </summary>
        const bool GC_LOCALECHO = true;
        /// <summary>
        /// Upper bound on the pieces Split returns: a line with more separators puts all remaining
        /// text, separators included, into the tenth token.
        /// </summary>
        const byte GC_MAXTOKENS = 10;
        const byte GC_MAXFILEN = 255;
        /// <summary>
        /// Used as the initial capacity of the path and message builders; a StringBuilder still
        /// grows past it when more text is appended.
        /// </summary>
        const int GC_MAXPATHL = 4095;
        /// <summary>
        /// Sizes the receive buffer, so a line can hold at most 4095 bytes before resetInputIfFull
        /// discards it, and also the first transmit buffer.
        /// </summary>
        const int GC_MAXMESSAGESIZE = 4095;

        /// <summary>
        /// Space and comma both split tokens and neither is collapsed, so "cp a  b" yields an empty
        /// token between a and b, which shifts the positions handlers read.
        /// </summary>
        private char[] GC_DELIMITERS = new char[] {' ', ','};

        /// <summary>
        /// StringBuilder to use for printing out messages
        /// </summary>
        private System.Text.StringBuilder sbTemp = new StringBuilder(GC_MAXPATHL);
        /// <summary>
        /// StringBuilder for parsing input from the serial port.
        /// </summary>
        private System.Text.StringBuilder sbInput = new StringBuilder(GC_MAXPATHL);

       
        /// <summary>
        /// Console port passed to the constructor; prompts, echoes, handler output and bytes
        /// relayed from a passthrough port all go out here.
        /// </summary>
        private SerialPort sPort;
        /// <summary>
        /// Native passthrough port opened by com for port numbers up to 6; isI2cPort false selects
        /// it.
        /// </summary>
        private SerialPort comPort;
        /// <summary>
        /// Passthrough port used for numbers above 6, reached through I2CSerialPort; selected when
        /// isI2cPort is true.
        /// </summary>
        private I2CSerialPort i2cComport;

        private bool isI2cPort;

        /// <summary>
        /// Whether CTRL-C (byte 3) ends passthrough; set by the sixth com argument and kept across
        /// com sessions, because ParseSerialConfig writes this field by reference.
        /// </summary>
        bool closeOnEtx=true;
        

        MotherBoard _mb;
        LheBoard _lhe;

        MessageQueue _messageQueue;
        QRecord _msgQEntry;
      
        
        GHI.IO.Storage.SDCard sdCard;
        Microsoft.SPOT.IO.VolumeInfo viSDCard;

        /// <summary>
        /// Token array; ProcessCommand replaces it with the output of Split, so while a handler
        /// runs its Length equals the number of tokens on the line, which the usage checks compare
        /// against.
        /// </summary>
        string[] cmdtok = new string[GC_MAXTOKENS];

        /// <summary>
        /// Scratch paths filled by changeWorkingDir: srcdir holds the path a command reads, deletes
        /// or changes to, desdir the target of mkdir, cp and mv.
        /// </summary>
        StringBuilder srcdir = new StringBuilder(GC_MAXPATHL);
        StringBuilder desdir = new StringBuilder(GC_MAXPATHL);
        /// <summary>
        /// Current working directory, starting at the SD card root and replaced only by cd;
        /// relative arguments are appended to it.
        /// </summary>
        StringBuilder pwDir = new StringBuilder(GC_MAXPATHL);

        /// <summary>
        /// txbuff is replaced by each writeLine with freshly encoded bytes; rxbuff holds the line
        /// being typed, with rxbuffpos as the index of the next free byte.
        /// </summary>
        byte[] txbuff, rxbuff;
        int rxbuffpos;
        /// <summary>
        /// Snapshot of BytesToRead shared by the read methods; each reads no more than this many
        /// bytes per call.
        /// </summary>
        int bytesAvailable;
        readonly byte[] prompt = Encoding.UTF8.GetBytes("CPF> ");

        /// <summary>
        /// Backing field for modeCMD; readUntilLN checks the mode on every byte to choose between
        /// line editing and passthrough.
        /// </summary>
        CMD g;
        /// <summary>
        /// Readable by anyone; only this class or a subclass can change the mode.
        /// </summary>
        public CMD modeCMD
        {
            get { return g; }
            protected set { g = value; }
        }

        public CpfConsole(SerialPort port)
        {
            // Starts in line-editing mode; com is the handler that switches to COM.
            modeCMD = CMD.UNKNOWN;

            sPort = port;
            txbuff = new byte[GC_MAXMESSAGESIZE];
            rxbuff = new byte[GC_MAXMESSAGESIZE];
            // The motherboard and LHE board singletons; handlers switch power channels and the
            // pump supply through them.
            _mb = MotherBoard.Instance;
            _lhe = LheBoard.Instance;
            rxbuffpos = 0;

            // The port is opened here, and after a 3 s pause a fixed string is written to it
            // before any other output.
            sPort.Open();

            System.Threading.Thread.Sleep(3000);
            byte[] outmsg = System.Text.Encoding.UTF8.GetBytes("ATS10=0\r\n");
            sPort.Write(outmsg, 0, outmsg.Length);

            // If the SD volume cannot be opened the error is printed on the console, which is
            // already open at this point.
            try
            {
                 viSDCard = new Microsoft.SPOT.IO.VolumeInfo("\\SD");
            }

            catch (Exception e)
            {
                writeLine("Can't Load SDCard:" + e.ToString());
            }

            // The working directory starts at the SD volume's root directory, which
            // changeWorkingDir later joins with relative arguments.
            pwDir.Clear();
            pwDir.Append(viSDCard.RootDirectory);

            //Get messagequeue instance, so console can stic messages in there if needed.
            _messageQueue = MessageQueue.Instance;

            // The queue record wraps ProcessMessage, which returns without reading the record it
            // receives.
            _msgQEntry = new QRecord(ProcessMessage);
         }

        public void welcomeMessage()
        {
            // Print the executing assembly
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            // The full name of the executing assembly includes its version, so the banner shows
            // which build is running.
            writeLine("\r\nCoastal Profiling Float Console \r\nAssembly: " + myAssembly.FullName + "\r\n\r\n");
            
        }
               
        /// <summary>
        /// printPrompt() 
        /// </summary>
        public void printPrompt()
        {
            // Writes the prompt bytes encoded once at construction, with no line end, so typed
            // input appears on the same line.
            sPort.Write(prompt, 0, prompt.Length);
        }

        public void printPowerTable()
        {
            // Fixed table of the channel numbers pow accepts and their labels; pow prints the live
            // on or off state of channels 1 to 19 right after it.
            writeLine(" 1:  CTD\r\n 2:  Elmo12\r\n 3:  BT\r\n 4:  IRIDIUM\r\n 5:  MSC\r\n 6:  Optode\r\n 7:  Slot3-J2\r\n 8:  OCR\r\n 9:  FLBB\r\n 10: Open\r\n 11: Open\r\n 12: Open\r\n 13: N/A\r\n 14: BellowPos\r\n 15: GPS\r\n 16: Valve\r\n 17: I2C ISB-J4\r\n 18: I2C ISB-J5\r\n 19: SPI ISB-J6\r\n");
        }

        
        public void sleep()
        {
            // cmdtok holds exactly this command's tokens here, so fewer than two means no argument
            // was given.
            if (cmdtok.Length < 2)
            {
                writeLine("usage sleep <2^(n-1) Minutes [0-7]>\r\n");
                return;
            }

            

            int mins;
            try
            {
                // Accepts 1 to 7; out-of-range numbers and non-numbers both land in the catch,
                // which prints the exception and returns without sleeping.
                mins = int.Parse(cmdtok[1]);
                if (mins < 1 || mins > 7) throw new ArgumentException("Invalid input, please choose a value between 1 and 7");
            }

            catch (Exception e)
            {
                writeLine("Input failure for command sleep.\r\n" + e + "\r\n");
                return;
            }
            
            // The announced duration is 2^(mins-1) minutes, for example 3 gives 4 minutes and 7
            // gives 64, while the LHE board receives the raw exponent, not the minutes.
            writeLine("Sleeping system for " + (int)Math.Pow(2, mins - 1) + " minutes.\r\n");
            _lhe.Sleep((byte)mins);
        }

        public void touch()
        {
            // Needs a file name token; the name goes to File.Create as typed and is not joined
            // with pwDir.
            if (cmdtok.Length < 2)
            {
                writeLine("usage touch <filename>\r\n");
                return;
            }

            // File.Create truncates an existing file, so touching an existing name resets its
            // contents to the fixed test text.
            FileStream fs = System.IO.File.Create(cmdtok[1]);

            Byte[] info = new UTF8Encoding().GetBytes("TEST FILE");

            fs.Write(info, 0, info.Length);
            fs.Close();

            // Each created file is recorded in the engineering log.
            EngrLogger.Comment(" Touch: " + cmdtok[1]);
        }
        public void read()
        {
            // Reads at most one byte per call, so a caller must keep calling while bytes are
            // waiting; a carriage return as the newest byte completes the line.
            bytesAvailable = sPort.BytesToRead;
            bool local = false;
            if (bytesAvailable > 0)
            {
                // Checking the index before the read means a full buffer is discarded rather than
                // written past its end.
                resetInputIfFull();
                sPort.Read(rxbuff, rxbuffpos, 1);
                if (GC_LOCALECHO)
                {
                    local = true;
                    sPort.Write(rxbuff, rxbuffpos, 1);
                }

                rxbuffpos++;
            }

            else return;



            // Only carriage return ends a line here; backspace and line feed are stored like any
            // other byte, unlike in readUntilLN.
            if (rxbuff[rxbuffpos - 1] == 13)
            {
                gotCommand();
            }

        }

        /// <summary>
        /// Non-blocking by default: returns false when nothing is waiting. With nonblock false it
        /// calls itself until a byte arrives. A received byte is also appended to rxbuff, so it
        /// shares the line buffer with the command reader.
        /// </summary>
        public bool getch(ref byte ch, bool nonblock=true )
        {
            bytesAvailable = sPort.BytesToRead;
           
            if (bytesAvailable <= 0)
            {
                if (nonblock) return false;

                return getch(ref ch, false);
            }
            resetInputIfFull();
            sPort.Read(rxbuff, rxbuffpos, 1);
            ch = rxbuff[rxbuffpos];
            rxbuffpos++;
            return true;

        }

        public void readUntilLN()
        {
            // Drains every byte counted on entry, echoing each, and may complete a command part
            // way through; gotCommand then resets the buffer, so later bytes of the same batch
            // start a new line.
            bytesAvailable = sPort.BytesToRead;

            if (bytesAvailable <= 0) return;


            for (int i = 0; i < bytesAvailable; i++)
            {
                resetInputIfFull();
                sPort.Read(rxbuff, rxbuffpos, 1);
                bool local = false;
                if (GC_LOCALECHO)
                {
                    local = true;
                    sPort.Write(rxbuff, rxbuffpos, 1);
                }

                // In passthrough mode the byte is forwarded instead of kept: rxbuffpos is not
                // advanced, and the method returns after the first byte, leaving the rest for
                // later calls.
                if (modeCMD == CMD.COM)
                {
                    try
                    {

                        // CTRL-C closes the passthrough port and returns to line mode only when
                        // closeOnEtx is set; otherwise byte 3 is forwarded like any other byte.
                        if (rxbuff[rxbuffpos] == 3 && closeOnEtx )  //is CTRL-C then exit
                        {
                            writeLine("CTRL-C Received, exiting program...\r\n\r\n");
                            modeCMD = CMD.UNKNOWN;
                            
                            if (isI2cPort)
                                i2cComport.Close();
                            else
                                comPort.Close();
                        }
                            
                        else
                        {
                            if (isI2cPort)
                                i2cComport.WriteByte(rxbuff[rxbuffpos]);
                            else
                                comPort.WriteByte(rxbuff[rxbuffpos]);
                                
                        }
                    }
                    catch
                    {
                        // A write failure ends passthrough the same way CTRL-C does, closing
                        // whichever port was active.
                        writeLine("Error writing to com port, exiting com program.\r\n");
                        if (isI2cPort)
                            i2cComport.Close();
                        else
                            comPort.Close();
                        modeCMD = CMD.UNKNOWN;
                    }

                    return;
                }

                // Advancing first means the checks below look at the byte just stored, at
                // rxbuffpos - 1.
                rxbuffpos++;

                // Backspace removes itself and the previous character: with "ab" stored and then a
                // backspace, rxbuffpos goes from 3 to 1. The echoed backspace already moved the
                // terminal cursor back, so a space blanks the character and another backspace
                // moves back again.
                if (rxbuff[rxbuffpos - 1] == 8) //BACKSPACE
                {
                    rxbuffpos -= 2;//skip the 8
                    if (rxbuffpos < 0) rxbuffpos = 0;
                    sPort.WriteByte(32);
                    sPort.WriteByte(8);
                }

                else if (rxbuff[rxbuffpos-1] == 13 || rxbuff[rxbuffpos-1]== 10)
                {
                    // Either CR or LF ends the line here, so a CR LF pair gives the command and
                    // then a line holding only the LF, which gotCommand treats as empty and
                    // answers with a fresh prompt.
                    gotCommand();
                }
            }
        }

        // Drops a partial input line that has filled the receive buffer
        private void resetInputIfFull()
        {
            // With 4095 bytes stored and no line end yet, the next byte lands at index 0 of an
            // emptied buffer.
            if (rxbuffpos >= rxbuff.Length)
            {
                rxbuffpos = 0;
                Array.Clear(rxbuff, 0, rxbuff.Length);
            }
        }

        // Convenience method to make life easier
        public void writeLine(String s)
        {
            // Encodes the whole string as UTF-8 and writes it in one call, replacing txbuff each
            // time; callers add their own CR LF.
            txbuff = Encoding.UTF8.GetBytes(s);
            sPort.Write(txbuff, 0, txbuff.Length);
        }
        public void writeLine(StringBuilder s)
        {
            writeLine(s.ToString());
        }

        public void gotCommand()
        {
            // rxbuffpos of 1 means the buffer holds only the line end, so an empty line just
            // reprints the prompt without tokenising.
            if (rxbuffpos == 1)
            {
                rxbuffpos = 0;
                Array.Clear(rxbuff, 0, rxbuff.Length);
                writeLine("\r\n");
                printPrompt();
                return;
            }

            sbInput.Clear();

            try
            {
               
               // rxbuffpos - 1 bytes are decoded, which leaves the terminating CR or LF out of the
               // command text.
               sbInput.Append(SafeEncoding.GetChars(rxbuff, 0, rxbuffpos - 1));

               Debug.Print("GOT LINE: " + sbInput.ToString());

               // Any exception from decoding or from a handler is swallowed by the empty catch, so
               // a failing command skips the prompt ProcessCommand would print while the console
               // keeps running.
               ProcessCommand();

            }
            catch
            {
                
                
            }

            // The buffer is reset whether or not the command succeeded, so the next byte starts a
            // new line.
            rxbuffpos = 0;
            Array.Clear(rxbuff, 0, rxbuff.Length);
        }

        public void ProcessMessage(QRecord qRecord)
        {
            return;
        }
        #region CommandHandlerFunctions
        
        /// <summary>
        /// The processCommand function is the dispatcher for the commands received
        /// via the console. This function merely breaks the input string into
        /// tokens and calls the appropriate dispatch function when the command is
        /// identified. 
        /// </summary>
        private void ProcessCommand()
        {
            
            CMD c = CMD.UNKNOWN;
            byte tokennum = 0;
            // The old tokens are cleared before Split replaces the array; the line is trimmed
            // first, split into at most GC_MAXTOKENS pieces, and the first piece chooses the
            // command through decodeCommand.
            Array.Clear(cmdtok, 0, cmdtok.Length);

            //Break up the input into tokens.
            cmdtok = sbInput.ToString().Trim().Split(GC_DELIMITERS, GC_MAXTOKENS);

            //The first token should be the command, the remaining tokens are arguments to be passed to each command

            c = decodeCommand(cmdtok[0]);

            foreach (string s in cmdtok)
            {
                if (tokennum == 0) continue;
                Debug.Print("GOT TOK: " + s);
                tokennum++;
            }

            // A line end is written first so handler output starts below the echoed command.
            writeLine("\r\n");
            // Each case hands over to one handler that reads its own arguments from cmdtok; cp and
            // mv share cpormv, told apart by the command value.
            switch (c)
            {
                case CMD.HELP:
                    {
                        printHelp();
                        break;
                    }

                case CMD.PWD:
                    {
                        presentWorkingDirectory();
                        break;
                    }
                case CMD.DIR:
                    {
                        dir();
                        break;
                    }
                case CMD.SCAN:
                    {
                        scanFiles();
                        break;
                    }
                case CMD.CD:
                    {
                        cd();
                        break;
                    }
                case CMD.MKDIR:
                    {
                        mkdir();
                        break;
                    }
                case CMD.CP:
                    {
                        cpormv(CMD.CP);
                        break;
                    }
                case CMD.RM:
                    {
                        rm();
                        break;
                    }
                case CMD.MV:
                    {
                        cpormv(CMD.MV);
                        break;
                    }
                case CMD.SZ:
                    {
                        sz();
                        break;
                    }
                case CMD.RZ:
                    {
                        rz();
                        break;
                    }
                case CMD.UT:
                    {
                        ut();
                        break;
                    }

                case CMD.COM:
                    {
                        com();
                        break;
                    }

                case CMD.POW:
                    {
                        pow();
                        break;
                    }

                case CMD.REBOOT:
                    {
                        reboot();
                        break;
                    }

                case CMD.DATE:
                    {
                        date();
                        break;
                    }
                case CMD.SET:
                    {
                        changeSetting();
                        break;
                    }
                case CMD.CPF:
                    {
                        cpfChange();
                        break;
                    }
                case CMD.SLEEP:
                    {
                        sleep();
                        break;
                    }
                case CMD.READSTRINGPOT:
                    {
                        readStringPot();
                        break;
                    }
                case CMD.BREAKLOGS:
                    {
                        breakLogs();
                        break;
                    }
                case CMD.TOUCH:
                    {
                        touch();
                        break;
                    }
                case CMD.VALVE:
                    {
                        valve();
                        break;
                    }
                case CMD.PUMP:
                    {
                        pump();
                        break;
                    }
                case CMD.CHARGEMON:
                    {
                        BatteryPrograms.ChargeMonitor(this);
                        break;
                    }
               
                case CMD.PUMPMON:
                    {
                        monitor_pump();
                        break;
                    }
                case CMD.UNKNOWN:
                    {
                        writeLine("ERROR: Unknown CMD\r\n");
                        break;
                    }


            }

            // The prompt follows every handler that returns normally, including the unknown
            // command message.
            printPrompt();
        }

        private void monitor_pump()
        {
            // Reads the pump energy monitor once and writes the result to the engineering log.
            HWModules.EnergyMonitorPump pumpEMon = HWModules.EnergyMonitorPump.Instance;

            EngrLogger.Comment(pumpEMon.getVoltsAndMilliAmps().ToString());

        }
        
        private void cpfChange()
        {
            // Needs an action token; the action is lowered before matching, so GO and go are the
            // same.
            if (cmdtok.Length < 2)
            {
                writeLine("usage: cpf <action> \r\n\t Actions: \r\n\t   GO: Start profiling operations\r\n\t   RECOVERYTRUE: Enable recovery mode\r\n\t   RECOVERYFALSE: Disable recovery mode\r\n\t   STARTDOG: Start watchdog timer\r\n\t   FAKEMTSBD: Send fase MTSBD using Iridium\r\n\t   EXIT: Halt state machine\r\n");
                return;
            }

            string action;
            action = cmdtok[1].ToLower();

            // Each action sets shared state or calls one routine: go raises SurfaceOpsGo, the
            // recovery actions set ManualProfileMode, startdog starts the watchdog and exit moves
            // the state machine to HaltProfiling.
            switch (action)
            {
                case "go":
                    SV.SurfaceOpsGo = true;
                    break;
                case "recoverytrue":
                    SV.ManualProfileMode = true;
                    EngrLogger.writeToColumns("Recovery mode set true");
                    break;
                case "recoveryfalse":
                    SV.ManualProfileMode = false;
                    EngrLogger.writeToColumns("Recovery mode set false");
                    break;
                case "startdog":
                    WatchDog.startWatchdog();
                    EngrLogger.writeToColumns("Starting watchdog");
                    break;
                case "fakemtsbd":
                    NAL_A3LAR.fakeMTSBD();
                    break;
                case "exit":
                    SV.CurrentState = CPFStates.HaltProfiling;
                    break;
                default:
                    writeLine("ERROR: Unknown cpf action requested\r\n");
                    break;
            }

            return;
        }

        

        private void changeSetting()
        {
            // A field and a value are both required, even for fields that ignore the value.
            if (cmdtok.Length < 3)
            {
                writeLine("usage: set <field> <value>\r\n");
                return;
            }
            
            string field;
            double val = -1;
            // A value that does not parse prints an error and leaves val at -1, and the switch
            // still runs: -1 fails every range check below, while simp and upengr behave as usual.
            try
            {
                val = Double.Parse(cmdtok[2]);
            }
            catch
            {
                writeLine("ERROR: Cannot parse setting field.\r\n");
            }

            field = cmdtok[1].ToLower();
            switch (field)
            {
                // simp is accepted but changes nothing.
                case "simp":
                    break;
                
                // upengr ignores val and only sets the upload flag.
                case "upengr":
                    SV.UploadEngrFile = true;
                    break;
                case "maxprofiles":
                    // Profiles must be 1 to 199; the int cast truncates, so 5.9 sets 5.
                    if ((int)val > 0 && (int)val < 200)
                        SV.MaxProfiles = (int)val;
                    else
                        {
                            // The break inside each else skips the log line, so only accepted
                            // values are logged.
                            writeLine("ERROR: Invalid profile setting\r\n");
                            break;
                        }
                    sbTemp.Clear().Append("Setting Max Number of Profiles to: ").Append(SV.MaxProfiles);
                    EngrLogger.writeToColumns(sbTemp);
                    break;
                case "missiontimeout":
                    // Timeout is 1 to 119 hours, stored as a TimeSpan of val hours; accepting a
                    // value also clears MissionTimedOut.
                    if ((int)val > 0 && (int)val < 120)
                        SV.MissionTimeoutTS = new TimeSpan(0, (int)val, 0, 0);
                    else
                        {
                            writeLine("ERROR: Invalid mission timeout\r\n");
                            break;
                        }
                    SV.MissionTimedOut = false;
                    sbTemp.Clear().Append("Set MissionTimeout hours to: ").Append(SV.MissionTimeoutTS);
                    EngrLogger.writeToColumns(sbTemp);
                    break;
                case "parktime":
                    // Park time is in minutes, 1 to 172799, written to the first descend table
                    // entry only; for example 90 gives a TimeSpan of 1 h 30 min.
                    if ((int)val > 0 && (int)val < 172800)
                        CPF.Mission.descendTable[0].parkTime = new TimeSpan(0, 0, (int)val, 0);
                    else
                        {
                            writeLine("ERROR: Invalid park time\r\n");
                            break;
                        }
                    sbTemp.Clear().Append("Park time minutes to: ");
                    sbTemp.Append(CPF.Mission.descendTable[0].parkTime);
                    EngrLogger.writeToColumns(sbTemp);
                    break;
                case "parkpressure":
                    // Park pressure must be strictly between 4 and 300, so 4 itself is refused; it
                    // is written to the first descend table entry only.
                    if ((float)val > 4 && (float)val < 300)
                        CPF.Mission.descendTable[0].pressure = (float)val;
                    else
                        {
                            writeLine("ERROR: Invalid park pressure\r\n");
                            break;
                        }
                    sbTemp.Clear().Append("Setting Park Pressure to: ");
                    sbTemp.Append(CPF.Mission.descendTable[0].pressure);
                    EngrLogger.writeToColumns(sbTemp);
                    break;
                default:
                    writeLine("ERROR: Unknown field.\r\n");
                    break;
            }

            return;
           
        }

        private void date()
        {
            // With fewer than six date fields it shows the current time and the usage instead of
            // changing anything.
            if (cmdtok.Length < 7)
            {
                writeLine(System.DateTime.Now + "\r\n");
                writeLine("usage: date <year> <month> <day> <hour> <minute> <second> [NUMERIC]\r\n");
                return;
            }

            int y, mo, d, h, mi, s;

            // Int32.Parse and the DateTime constructor throw on non-numbers or impossible dates
            // such as month 13; nothing here catches them, so the exception reaches gotCommand and
            // neither clock is changed.
            y = Int32.Parse(cmdtok[1]);
            mo = Int32.Parse(cmdtok[2]);
            d = Int32.Parse(cmdtok[3]);
            h = Int32.Parse(cmdtok[4]);
            mi = Int32.Parse(cmdtok[5]);
            s = Int32.Parse(cmdtok[6]);

            System.DateTime t = new DateTime(y, mo, d, h, mi, s);

            // The runtime's local time and the processor's real-time clock are set from the same
            // value, so both agree.
            Utility.SetLocalTime(t);
            GHI.Processor.RealTimeClock.SetDateTime(t);
            
            //close old engineering files and open new ones with the current date
            EngrLogger.openNewEngFile();

        }
        private void pow()
        {
            int val=-1;
            // Without both arguments it prints usage, the channel table and the current state of
            // channels 1 to 19 read from the motherboard.
            if (cmdtok.Length < 3)
            {
                writeLine("usage: pow <channel [1..19] [20=pump]> <on/off>\r\n");
                printPowerTable();
                for (int i = 1; i <= 19; i++)
                {
                    writeLine("CH" + i + ":" + _mb.QueryChannelPower(i) + "\r\n");
                }

                return;
            }

            try
            {
                // Channels 1 to 20 are accepted; 20 is not a motherboard channel but the pump
                // power switch on the LHE board.
                val = Int32.Parse(cmdtok[1]);
                if (val < 1 || val > 20) throw new ArgumentOutOfRangeException();
            }
            catch
            {
                writeLine("Invalid channel number: " + cmdtok[1] + "\r\n");
                return;
            }
            // The on/off word is compared case-sensitively, so ON or Off match neither branch and
            // nothing changes, with no error message.
            if (string.Equals("on", cmdtok[2]))
            {
                if (val <= 19)
                    _mb.EnableChannelPower(val);
                else
                    _lhe.EnablePumpPower(true);

                
            }

            else if (string.Equals("off", cmdtok[2]))
            {
                if (val <= 19)
                    _mb.DisableChannelPower(val);
                else
                    _lhe.EnablePumpPower(false);
            }
            
        }

       
        private void com()
        {
            // Only the port number is required; missing later arguments keep the defaults set
            // below.
            if (cmdtok.Length < 2)
            {
                writeLine("usage: com <portnum [2-12]> <baudrate> <databits 8/7/6/5> <parity O/E/N/M/S> <stopbits 1/1.5/2/0> <close on ETX> \r\n\t defaults are 9600 8 N 1 1\r\n\r\n");
                return;
            }

            // Values used when arguments are missing: port 2, 19200 baud, 8 data bits, no parity,
            // one stop bit.
            int portnum = 2;
            int baud = 19200;
            int databits = 8;
            System.IO.Ports.Parity parity = System.IO.Ports.Parity.None;
            System.IO.Ports.StopBits stopbits = System.IO.Ports.StopBits.One;

            // A false return means an error message has already been printed; no port is opened.
            if (!ParseSerialConfig(ref portnum, ref baud, ref databits, ref parity, ref closeOnEtx)) return;

            // Ports up to 6 are opened as native serial ports, higher ones through I2CSerialPort;
            // the receive handler is attached after opening, and isI2cPort tells readUntilLN which
            // port gets typed bytes.
            if (portnum <= 6)
            {
                try
                {
                    comPort = new SerialPort("COM" + portnum.ToString(), baud, parity, databits, stopbits);
                    if (!comPort.IsOpen) comPort.Open();
                    comPort.DataReceived += new SerialDataReceivedEventHandler(ComPortOnDataReceived);
                    isI2cPort = false;
                }
                catch (Exception e)
                {
                    // An open failure returns before modeCMD changes, so the console stays in line
                    // mode.
                    writeLine("Error Opening SerialPort " + portnum.ToString() + ":" + e.ToString() + "\r\n\r\n");
                    return;
                }
            }

            if (portnum > 6)
            {
                // This branch has no try block, so an open failure propagates to the catch in
                // gotCommand and modeCMD stays unchanged.
                i2cComport = new I2CSerialPort("COM" + portnum.ToString(), baud, databits, parity, stopbits);
                i2cComport.Open();
                i2cComport.DataReceived += new UartDataReceivedEventHandler(I2CPortOnDataReceived);
                isI2cPort = true;
            }

            if (closeOnEtx)
                writeLine("Serial Port Connected, press CTRL-C to exit program...\r\n\r\n");
            else
                writeLine("Serial Port Connected, reboot to exit...\r\n\r\n");

            // Setting COM last means typed bytes are forwarded only once a port is open.
            modeCMD = CMD.COM;
        }

        private void I2CPortOnDataReceived(object sender, Microsoft.SPOT.EventArgs e)
        {
            // Copies each byte received on the I2C port to the console port, up to the count seen
            // on entry; a ReadByte result of -1 stops early.
            int bytesAvailable = i2cComport.BytesToRead;

            if (bytesAvailable == 0) return;

            int b;

            for (int i = 0; i < bytesAvailable; i++)
            {

                 b = i2cComport.ReadByte();

                if (b == -1) return; //Some major error

                sPort.WriteByte((byte)b);
            }

        }

        private void ComPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            // Same relay for the native port, run from its DataReceived event: each byte is
            // written back to the console unchanged.
            int bytesAvailable = comPort.BytesToRead;

            if (bytesAvailable == 0) return;

            int b;

            for (int i = 0; i < bytesAvailable; i++)
            {
                
                b = comPort.ReadByte();
                
                if (b == -1) return; //Some major error
                
                sPort.WriteByte((byte)b);
            }
        }


        /// <summary>
        /// parseSerialConfig takes the input arguments for the COM port mode and sets the
        /// communications code. 
        /// </summary>
        /// <param name="portnum"></param>
        /// <param name="baud"></param>
        /// <param name="databits"></param>
        /// <param name="parity"></param>
        /// <returns></returns>
        private bool ParseSerialConfig(ref int portnum, ref int baud, ref int databits, ref System.IO.Ports.Parity parity, ref bool closeOnEtx)
        {
            // Each index present in cmdtok is parsed in order, so a line with only a port number
            // sets only portnum; any bad field prints a message and returns false at once, leaving
            // later fields unparsed.
            System.IO.Ports.StopBits sb;
            for (int i = 1; i < cmdtok.Length; i++)
            {
                switch (i)
                {
                    case 1: 
                        {
                            #region portnum
                            try
                            {
                                portnum = Int32.Parse(cmdtok[1]);
                                // Rejects numbers outside 1 to 12 and the console's own port name:
                                // if the console is COM1, "com 1" fails, so the console port
                                // cannot be reopened for passthrough.
                                if (string.Equals("COM" + portnum.ToString(), sPort.PortName) || portnum < 1 || portnum > 12) throw new ArgumentOutOfRangeException("invalid portnum");
                            }
                            catch
                            {
                                writeLine("Invalid Portnum Specified " + cmdtok[1] + "\r\n");
                                return false;
                            }
                            break;
                            #endregion
                        }

                    case 2:
                        {
                            #region baud
                            try
                            {
                                baud = Int32.Parse(cmdtok[2]);
                            }
                            catch
                            {
                                writeLine("Invalid Baud Rate Specified: " + cmdtok[2] + "\r\n");
                                return false;
                            }
                            break;
                        #endregion
                        }
                    case 3:
                        {
                            #region databits
                            try
                            {
                                databits = Int32.Parse(cmdtok[3]);
                                // Data bits must be 5 to 8.
                                if (databits < 5 || databits > 8) throw new ArgumentOutOfRangeException("invalid databits");
                            }
                            catch
                            {
                                writeLine("Invalid Databits Specified: " + cmdtok[3] + "\r\n");
                                return false;
                            }
                            break;
                            #endregion
                        }
                    case 4:
                        {
                            #region parity
                            try
                            {
                                // Parity letters n, e, o, m and s are matched case-insensitively.
                                if (string.Equals(cmdtok[4].ToLower(), "n"))
                                    parity = System.IO.Ports.Parity.None;
                                else if (string.Equals(cmdtok[4].ToLower(), "e"))
                                    parity = System.IO.Ports.Parity.Even;
                                else if (string.Equals(cmdtok[4].ToLower(), "o"))
                                    parity = System.IO.Ports.Parity.Odd;
                                else if (string.Equals(cmdtok[4].ToLower(), "m"))
                                    parity = System.IO.Ports.Parity.Mark;
                                else if (string.Equals(cmdtok[4].ToLower(), "s"))
                                    parity = System.IO.Ports.Parity.Space;
                                else
                                    throw new ArgumentOutOfRangeException("Invalid parity");
                            }
                            catch
                            {
                                writeLine("Invalid Parity Specified: " + cmdtok[4] + "\r\n");
                                return false;

                            }
                            break;
                            #endregion
                        }
                    case 5:
                        {
                            #region stopbits
                            try
                            {
                                // Stop bits are parsed as a number so 1.5 can be given; only 0, 1,
                                // 1.5 and 2 are accepted.
                                double sbi = Double.Parse(cmdtok[5]);
                                if (sbi == 1)
                                    sb = System.IO.Ports.StopBits.One;
                                else if (sbi == 1.5)
                                    sb = System.IO.Ports.StopBits.OnePointFive;
                                else if (sbi == 2)
                                    sb = System.IO.Ports.StopBits.Two;
                                else if (sbi == 0)
                                    sb = System.IO.Ports.StopBits.None;
                                else
                                   throw new ArgumentOutOfRangeException("Invalid stopbits");

                               
                                
                            }
                            catch
                            {
                                writeLine("Invalid Stopbits Specified: " + cmdtok[5] + "\r\n");
                                return false;
                            }

                            break;
                            #endregion
                        }
                    case 6:
                        {
                            try
                            {
                                // Only 0 or 1: 1 lets CTRL-C end passthrough, 0 forwards CTRL-C to
                                // the device.
                                int temp = Int32.Parse(cmdtok[6]);
                                if (temp == 1 || temp == 0)
                                {
                                    closeOnEtx = (temp == 1) ? true : false;
                                }
                                else
                                    throw new ArgumentOutOfRangeException("0 or 1 for close on etx");
                            }
                            catch
                            {
                                writeLine("Invalid CloseOnEtx Specified, use a 0 or 1\r\n");
                                return false;
                            }

                            break;
                        }


                }
            }
            // Reached only when every supplied field parsed.
            return true;
        }
        

        private void mkdir()
        {
            if (cmdtok.Length < 2)
            {
                writeLine("usage: mkdir <dir>\r\n\r\n");
                return;
            }

            // The new directory path is built in desdir from the first argument, relative to pwDir
            // unless it starts with a backslash.
            changeWorkingDir(ref desdir, 1);

            DirectoryInfo di;
            try
            {
                if (Directory.Exists(desdir.ToString()))
                {
                    writeLine("ERROR: directory already exists.\r\n");
                    return;
                }

                // A null result or any exception counts as failure; on success the creation time
                // in UTC is printed.
                di = Directory.CreateDirectory(desdir.ToString());
                if (di == null)
                {
                    writeLine("ERROR: directory creation failed.\r\n");
                    return;
                }
            }
            catch
            {
                writeLine("ERROR: directory creation failed.\r\n");
                return;
            }
            writeLine("Directory successfully created at " + di.CreationTimeUtc + "\r\n");

        }
        private void rm()
        {
            int fd = 0;
            if (cmdtok.Length < 2)
            {
                writeLine("usage: rm <file> or rm -f <dir>\r\n");
                return;
            }

            // A leading '-' on the first argument selects directory removal and moves the path to
            // the second argument; a leading '*' selects deleting every file in pwDir. For example
            // "rm -f logs" removes pwDir\logs as a directory.
            fd = (cmdtok[1][0] == '-')  ? 1 : 0;
            bool wc = (cmdtok[1][0] == '*');

            changeWorkingDir(ref srcdir, 1 + fd);

            try
            {
                // The wildcard deletes only the files listed directly in pwDir; a file that raises
                // IOException is reported and the loop moves on to the next.
                if (wc)
                {
                    string[] fileNames = Directory.GetFiles(pwDir.ToString());
                
                    foreach (string fileName in fileNames)
                    {
                        writeLine("Deleting: " + fileName + "\r\n");

                        try
                        {

                            File.Delete(fileName);

                        }
                        catch (IOException)
                        {
                            writeLine("Cannot delete file.\r\n");
                        }
                    }

                    return;
                }

                else if (!File.Exists(srcdir.ToString()) && !Directory.Exists(srcdir.ToString()))
                {
                    writeLine("ERROR: file/dir does not exist\r\n");
                    return;
                }
            }
            catch
            {
                writeLine("ERROR: file/dir does not exist\r\n");
                return;
                
            }

            

            // fd 0 deletes srcdir as a file and fd 1 as a directory; Directory.Delete without the
            // recursive flag fails on a directory that still has entries, which is reported as a
            // failed delete.
            if (fd == 0)
            {
                try
                {
                    File.Delete(srcdir.ToString());
                }
                catch
                {
                    writeLine("ERROR: File delete failed.\r\n");
                    return;
                }
                writeLine("File(s) deleted.\r\n");
            }
            else if (fd == 1)
            {
                try
                {
                    Directory.Delete(srcdir.ToString());
                }
                catch
                {
                    writeLine("ERROR: Directory delete failed.\r\n");
                    return;
                }
                writeLine("Directory deleted. \r\n");
            }


 
        }

        private void rz()
        {
            writeLine("Beginning Zmodem Receive.\r\n");
            // The receiver works on the console port itself, so the console takes no commands
            // until the transfer loop ends; received file names get the \SD\ prefix.
            ZmodemReceiver zmodemReceiver = new ZmodemReceiver(sPort, false);
            zmodemReceiver.filePrefix = "\\SD\\";
            int result = 0;
            // doTasks is called until it returns a non-zero value; no result is printed
            // afterwards.
            do
            {
                result = zmodemReceiver.doTasks();
            } while (result == 0);
        }

        //Transfer a file to a remote system via Zmodem
        private void sz()
        {
            if (cmdtok.Length < 2)
            {
                writeLine("usage sz <srcfile>\r\n");
                return;
            }
            // The source path is resolved from the first argument against pwDir and must name an
            // existing file before the sender is created.
            changeWorkingDir(ref srcdir, 1);

            try
            {
                if (!File.Exists(srcdir.ToString()))
                {
                    writeLine("ERROR: No such source file.\r\n");
                    return;
                }
            }
            catch
            {
                writeLine("ERROR: No such source file.\r\n");
                return;
            }



            // Like rz, the sender takes over the console port; the loop ends on the first non-zero
            // result, which is printed as the result code.
            ZmodemSender zmodemSender = new ZmodemSender(sPort, srcdir.ToString());


            int result = 0;
            do
            {
                result = zmodemSender.doTasks();
            } while (result == 0);


            writeLine("Zmodem Finished... Result code: " + result + "\r\n");


        }
        private void reboot()
        {
            // The reboot is issued straight away, with no confirmation asked.
            PowerState.RebootDevice(false);


        }

        private void readStringPot()
        {
            BuoyancyEngine be = BuoyancyEngine.Instance;

            // Powers the bellows position channel before sampling; the channel is left on
            // afterwards.
            _mb.EnableChannelPower(MotherBoard.ChannelNames.BellowsPosition);

            int rawADC = be.getBellowsADCValue();
            // XOR with 0x80000000 flips only bit 31 of the raw reading, and that result is logged
            // as the Volts field, with the raw value logged in hex beside it.
            int voltsADC = (int)(rawADC^0x80000000);
            // The position is logged with three decimals.
            double bellowsPos_nop = be.getBellowsPositionStringPot(false);

            
            EngrLogger.Comment("\tUnit Test Bellows Position = " + bellowsPos_nop.ToString("f3") + " Volts = " + voltsADC + " Raw = " + rawADC.ToString("X")  );
        }

        private void valve()
        {
             if (cmdtok.Length < 2)
            {
                writeLine("usage valve <open/close>\r\n");
                return;
            }

            bool open=false;

            // open and close are matched case-sensitively.
            if (string.Equals(cmdtok[1], "open"))
                open = true;
            else if (string.Equals(cmdtok[1], "close"))
                open = false;
            else
            {
                writeLine("Please enter open or close\r\n");
            }

            BuoyancyEngine be = BuoyancyEngine.Instance;
            // The motorized valve supply channel is powered before the ready status is polled.
            _mb.EnableChannelPower(MotherBoard.ChannelNames.MotVbr);
            
            // The poll runs at most 9 times, because --count is tested first with count starting
            // at 10, with 2 s between polls, about 18 s in all; the valve command is then issued
            // whatever the status.
            int count=10;
            while((--count > 0) && _mb.getMVReadyStatus())
            {
                EngrLogger.Comment("MV Not Ready");
                Thread.Sleep(2000);
            }

            if(open)
                be.openMV();
            else
                be.closeMV();
            
        }

        private void pump()
        {
            if (cmdtok.Length < 2)
            {
                writeLine("usage: pump <jog velocity +/- =  inc/dec buoyancy>\r\n");
                return;
            }

            int rpm;
            try
            {
                // The signed integer is the jog velocity: its sign picks the direction and its
                // magnitude the speed.
                rpm = Int32.Parse(cmdtok[1]);
            }
            catch (Exception)
            {
                writeLine("bad int value\r\nusage: pump <jog velocity +/- =  inc/dec buoyancy> \r\n");
                return;
            }
            // Power comes up in order with 250 ms gaps: motherboard channel 2, then the LHE pump
            // supply, then the motor is initialised.
            _mb.EnableChannelPower(2);
            Thread.Sleep(250);
            LheBoard _lhe = LheBoard.Instance;
            _lhe.EnablePumpPower(true);
            Thread.Sleep(250);
            BuoyancyEngine be= BuoyancyEngine.Instance;
            Thread.Sleep(250);
            be.initPumpMotor();
            // 0 stops the motor; a positive value increases buoyancy at that value; a negative
            // value goes unchanged to decreaseBuoyancy and is printed as its magnitude, for
            // example -300 prints 300.
            if (rpm == 0)
                be.stopMotor();
            
            else if (rpm > 0) //increase buoyancy
            {
                
           
                be.increaseBuoyancy(rpm, true);
                writeLine("Increasing buoyancy at " + rpm + " bellows at " + be.getBellowsPositionStringPot(false) +"\r\n");
                 
            }

            else if (rpm < 0) //decrease
            {
                
                 

                be.decreaseBuoyancy(rpm);
                writeLine("Decreasing buoyancy at " + (-1 * rpm) + " bellows at " + be.getBellowsPositionStringPot(false) + "\r\n");

            }
           
             
        }

        private void ut()
        {
            if (cmdtok.Length < 2)
            {
                writeLine("usage ut <utname> <numattempts>\r\n");
                writeLine("\t available options are: \r\n\t\t iridium   - test iridium driver functions except for rudics\r\n\t\t rudics    - test iridium drivers for full rudics connections to the main server\r\n\t\t ctd       - test the seabird 41 drivers\r\n\t\t optode    - optode driver test\r\n\t\t ocr       - ocr driver test\t\t gps       - test the GPS and driver\r\n\t\t pump      - test the elmo driver\r\n\t\t bellows   - test the string pot adc\r\n\t\t IncBuoy   - Increase buoyancy\r\n\t\t DecBuoy   - Decrease buoyancy\r\n\t\t pth       - test pressure temp and humid sensor\r\n\t\t msc       - test OBVAREX multi-sensor controller\r\n\t\t flbb      - test the flbb driver\r\n\t\t emonbatt  - test energy monitors on the battery\r\n\t\t emonpump  - test energy monitor on the pump\r\n\t\t valve     - test motorized valve\r\n\t\t watchdog  - test the watchdog\r\n");
                return;
            }

            int loopCount = 1;
            // A count is read only when exactly three tokens are present; 1 or less, including 0
            // and negatives, keeps a single run, and a non-number aborts with a message.
            if (cmdtok.Length == 3)
            {
                int ucmd;
                try
                {
                    ucmd = Int32.Parse(cmdtok[2]);
                }
                catch
                { 
                    writeLine("Bad Input, try again \r\n");
                    return;
                }
                if (ucmd > 1)
                {
                    loopCount = ucmd;
                }
            }
            // The test name is decoded again on every pass, so an unknown name prints its message
            // loopCount times.
            for (int x = 0; x < loopCount; x++)
            {
                // Most cases run a whole test class through TestManager; some pass a method name
                // to run only that test, for example emonbatt runs only TestEnergyMonitorVI.
                switch (DecodeUnitTest(cmdtok[1]))
                {
                    case UT.Ctd:
                        {
                            writeLine("Running Unit Test\r\n");
                            TestManager.RunTest(typeof(CTDUnitTests));
                            break;
                        }
                    case UT.Gps:
                        {
                            writeLine("Running GPS Unit Test\r\n");
                            TestManager.RunTest(typeof(UT_MotherBoard.UnitTest_MotherBoard_GPS));
                            break;
                        }
                    case UT.Optode:
                        {
                            writeLine("Running Optode Unit Test\r\n");
                            TestManager.RunTest(typeof(OptodeUnitTests));
                            break;
                        }
                    case UT.Pth:
                        {
                            writeLine("Running PTH Unit Test\r\n");
                            TestManager.RunTest(typeof(UnitTest_BoschPTH));
                            break;
                        }
                    case UT.Flbb:
                        {
                            writeLine("Running Flbb Unit Test\r\n");
                            TestManager.RunTest(typeof(FLBBUnitTest));
                            break;
                        }
                    case UT.Ocr:
                        {
                            writeLine("Running OCR Unit Test\r\n");
                            TestManager.RunTest(typeof(OCR504UnitTest));
                            break;
                        }
                    case UT.Pump:
                        {
                            writeLine("Running Pump Unit Test\r\n");
                            TestManager.RunTest(typeof(PumpMotorUnitTests));
                            break;
                        }
                    case UT.Elmo:
                        {
                            writeLine("Running Elmo Twitter Unit Test\r\n");
                            TestManager.RunTest(typeof(ElmoTwitterUnitTest));
                            break;
                        }
                    case UT.Watchdog:
                        {
                            writeLine("Running Watchdog Unit Test\r\n");
                            break;
                        }
                    case UT.Iridium:
                        {
                            writeLine("Running Iridium Unit Test\r\n");
                            TestManager.RunTest(typeof(UnitTestIridium));
                            break;
                        }
                    case UT.Rudics:
                        {
                            writeLine("Running Rudics Unit Test\r\n");
                            TestManager.RunTest(typeof(UnitTestIridiumRUDICS));
                            break;
                        }
                    case UT.EMonBatt:
                        {
                            writeLine("Running Battery Energy Monitor Test\r\n");
                            TestManager.RunTest(typeof(UnitTest_MotherBoard_EnergyMonitor), "TestEnergyMonitorVI");
                            break;
                        }
                    case UT.EMonPump:
                        {
                            writeLine("Running Pump Energy Monitor Pump\r\n");
                            TestManager.RunTest(typeof(LheBoardUnitTests), "TestLhePumpEnergyMonitor");
                            break;
                        }
                    case UT.Msc:
                        {
                            writeLine("Running MSC Unit Test\r\n");
                            TestManager.RunTest(typeof(UnitTestMsc), "TestPHandNO3SampleT1T2");
                            break;
                        }
                    case UT.IncBuoy:
                        {
                            writeLine("Running IncreaseBuoyancy Unit Test\r\n");
                            TestManager.RunTest(typeof(PumpMotorUnitTests), "IncreaseBuoyancy");
                            break;
                        }
                    case UT.DecBuoy:
                        {
                            writeLine("Running DecreaseBuoyancy Unit Test\r\n");
                            TestManager.RunTest(typeof(PumpMotorUnitTests), "DecreaseBuoyancy");
                            break;
                        }
                    case UT.SurfaceOps:
                        {
                            writeLine("Running SurfaceOps Unit Test\r\n");
                            TestManager.RunTest(typeof(SurfaceOpsUnitTests), "TestSurfaceOpsFileTransfer");
                            break;
                        }
                    case UT.DualLead:
                        {
                            writeLine("Running Dual Lead Controller Unit Test\r\n");
                            TestManager.RunTest(typeof(UT_BuoyancyEngine.BEUnitTests),"TestDualLeadController");
                            break;
                        }
                    case UT.MotorizedValve:
                        {
                            writeLine("Running Motorized Valve Unit Test\r\n");
                            TestManager.RunTest(typeof(Core.MotorizedValveUnitTests));
                            break;
                        }
                    case UT.BellowsPosition:
                        {
                            writeLine("Running Bellows ADC Test\r\n");
                            TestManager.RunTest(typeof(Core.StringPotUT));
                            break;
                        }
                    default:
                        {
                            writeLine("Unknown Unit Test \r\n");
                            break;
                        }
                }//switch

            }//for each loop

        }//ut

        UT DecodeUnitTest(string s)
        {
            // Names are compared after lowering case; "valve" maps to MotorizedValve and "bellows"
            // to BellowsPosition, the rest to their like-named values, and anything else gives
            // Unknown.
            s = s.ToLower();
            if (string.Equals(s, "iridium"))
                return UT.Iridium;
            else if (string.Equals(s, "rudics"))
                return UT.Rudics;
            else if (string.Equals(s, "ctd"))
                return UT.Ctd;
            else if (string.Equals(s, "optode"))
                return UT.Optode;
            else if (string.Equals(s, "pump"))
                return UT.Pump;
            else if (string.Equals(s, "elmo"))
                return UT.Elmo;
            else if (string.Equals(s, "decbuoy"))
                return UT.DecBuoy;
            else if (string.Equals(s, "incbuoy"))
                return UT.IncBuoy;

            else if (string.Equals(s, "pth"))
                return UT.Pth;
            else if (string.Equals(s, "gps"))
                return UT.Gps;

            else if (string.Equals(s, "emonbatt"))
                return UT.EMonBatt;

            else if (string.Equals(s, "emonpump"))
                return UT.EMonPump;

            else if (string.Equals(s, "watchdog"))
                return UT.Watchdog;

            else if (string.Equals(s, "msc"))
                return UT.Msc;
            else if (string.Equals(s, "flbb"))
                return UT.Flbb;
            else if (string.Equals(s, "ocr"))
                return UT.Ocr;
            else if (string.Equals(s, "surfaceops"))
                return UT.SurfaceOps;
            else if (string.Equals(s, "duallead"))
                return UT.DualLead;
            else if (string.Equals(s, "valve"))
                return UT.MotorizedValve;
            else if (string.Equals(s, "bellows"))
                return UT.BellowsPosition;
            else
                return UT.Unknown;

        }

        //Copy
        /// <summary>
        /// Copy and move are merged into the same function because 
        /// the command arguments and paths match exactly.
        /// </summary>
        /// <param name="type"></param>
        private void cpormv(CMD type)
        {
            int fd = 0;
            bool overwrite = false;

            if (cmdtok.Length < 3)
            {
                writeLine("usage: cp <src> <dest>\r\n");
                return;
            }

            // A leading '-' on the first argument is the overwrite flag and shifts source and
            // destination one token right: "cp -f a.txt b.txt" reads a.txt from token 2 and b.txt
            // from token 3.
            fd = (cmdtok[1][0] == '-') ? 1 : 0;
            overwrite = (fd == 1) ? true : false;

            // The source must be an existing file; directories are neither copied nor moved.
            changeWorkingDir(ref srcdir, 1 + fd);

            //Make sure the file exists
            //and that the destination directory is valid
            try
            {
                if (!File.Exists(srcdir.ToString()))
                {
                    writeLine("ERROR: No such source file.\r\n");
                    return;
                }
            }
            catch
            {
                writeLine("ERROR: No such source file.\r\n");
                return;
            }

            changeWorkingDir(ref desdir, 2 + fd);

            // A destination with no directory part is refused before any file operation.
            if (System.IO.Path.GetDirectoryName(desdir.ToString()) == string.Empty || System.IO.Path.GetDirectoryName(desdir.ToString()) == null)
            {
                writeLine("ERROR: No such destination directory.\r\n");
                return;
            }
            try
            {
                // An existing destination file is overwritten only with the flag; without it the
                // command stops with a hint.
                if (File.Exists(desdir.ToString()))
                {
                    if (!overwrite)
                    {
                        writeLine(System.IO.Path.GetFileName(desdir.ToString()) + ":exists, use -f flag to overwrite\r\n");
                        return;
                    }
                }
            }
            catch
            {
                writeLine("ERROR: No such destination directory.\r\n");
                return;
            }

            try
            {
                // Copy passes the overwrite flag to File.Copy, while Move takes no such flag; any
                // failure prints a single message for the command type.
                if (type == CMD.CP)
                    System.IO.File.Copy(srcdir.ToString(), desdir.ToString(), overwrite);
                else if (type == CMD.MV)
                    System.IO.File.Move(srcdir.ToString(), desdir.ToString());
            }
            catch
            {
                if (type == CMD.CP)
                    writeLine("ERROR: Copy Failed\r\n");
                else if (type == CMD.MV)
                    writeLine("ERROR: Move Failed\r\n");
                return;
            }
            if (type == CMD.CP)
                writeLine("1 File(s) copied.\r\n");
            else if (type == CMD.MV)
                writeLine("1 File(s) moved.\r\n");


            return;


        }

        //Break and reopen all log files
        private void breakLogs()
        {
            // Science logs are closed before the engineering log and reopened after it, so both
            // sets of files restart together.
            writeLine("Breaking all log files\r\n");
            SciLogger.closeFiles();
            EngrLogger.closeEngrLogFile();

            EngrLogger.openNewEngFile();
            SciLogger.openNewFiles();


        }

        //Change Directory 
        private void cd()
        {
            // With no argument the target is pwDir itself; the directory must exist before pwDir
            // is replaced, so a bad path leaves the working directory unchanged.
            changeWorkingDir(ref srcdir, 1);

            try
            {
                if (!Directory.Exists(srcdir.ToString()))
                {
                    writeLine("ERROR: No such directory.\r\n");
                    return;
                }
            }
            catch
            {
                writeLine("ERROR: No such directory.\r\n");
                return;
            }

            pwDir.Clear();
            pwDir.Append(srcdir);

            writeLine("Changed working directory to " + pwDir.ToString() + "\r\n");
        }

        //List Directory Contents
        private void dir()
        {
            //Change into the source directory
            changeWorkingDir(ref srcdir, 1);

            // Same path resolution and existence check as cd, but pwDir is not changed.
            try
            {
                if (!Directory.Exists(srcdir.ToString()))
                {
                    writeLine("ERROR: No such directory.\r\n");
                    return;
                }
            }
            catch
            {
                writeLine("ERROR: Invalid Input\r\n");
                return;
            }

            string[] fileNames = Directory.GetFiles(srcdir.ToString());
            writeLine("\r\nFiles in " + srcdir.ToString() + "\r\n");
            FileInfo fileInfo;
            for (int i = 0; i < fileNames.Length; i++)
            {
                fileInfo = new FileInfo(fileNames[i]);
                if (fileInfo.Exists)
                {
                    // Sizes above 999 bytes are shown in whole kilobytes of 1000 bytes, truncated:
                    // 1500 bytes prints 1 KB, while 999 prints 999 B.
                    if (fileInfo.Length > 999)
                        writeLine("\t" + System.IO.Path.GetFileName(fileNames[i]) + "\t" + fileInfo.Length / 1000 + " KB\r\n");
                    else
                        writeLine("\t" + System.IO.Path.GetFileName(fileNames[i]) + "\t" + fileInfo.Length + " B\r\n");
                }

            }
            // Directories are printed with the full paths GetDirectories returns, whereas files
            // show only their names.
            fileNames = Directory.GetDirectories(srcdir.ToString());
            writeLine("\r\nDirectories in " + srcdir.ToString() + "\r\n");
            for (int i = 0; i < fileNames.Length; i++)
            {
                writeLine("\t" + fileNames[i] + "\r\n");
                Debug.Print(fileNames.Length.ToString());
            }
        }


        //Scan for files
        private void scanFiles()
        {
            //Change into the source directory
            changeWorkingDir(ref srcdir, 1);

            // The existence check uses the argument, but the file read below has a fixed relative
            // name; up to 1000 lines go to the debug output, and a failure to open or read only
            // prints a debug message.
            try
            {
                if (!Directory.Exists(srcdir.ToString()))
                {
                    writeLine("ERROR: No such directory.\r\n");
                    return;
                }
            }
            catch
            {
                writeLine("ERROR: Invalid Input\r\n");
                return;
            }

            string fname = "2011-6-1T0-0-34.eng";
            try
            {
                StreamReader sr = new StreamReader(fname);
                string line;
                for (int i = 0; i < 1000; i++)
                {
                    line = sr.ReadLine();
                    Debug.Print(line);
                }
                sr.Close();
            }

            catch
            {
                Debug.Print("Couldn't open " + fname);
            }
        }

        /// <summary>
        /// Builds a path into sb: with no argument it is pwDir, an argument starting with a
        /// backslash is used as typed, and anything else is joined to pwDir with one backslash. For
        /// example with pwDir \SD, "cd logs" gives \SD\logs and "cd \SD\data" gives \SD\data.
        /// </summary>
        void changeWorkingDir(ref StringBuilder sb, int offset)
        {
            sb.Clear();
            if (cmdtok.Length == 1)
            {
                sb.Append(pwDir);
            }
            else
            {
                if (cmdtok[offset][0] == '\\')
                    sb.Append(cmdtok[offset]);
                else
                {
                    sb.Append(pwDir);
                    sb.Append("\\");
                    sb.Append(cmdtok[offset]);
                }
            }
        }

        
        private void presentWorkingDirectory()
        {

            writeLine(pwDir.ToString() + "\r\n");

        }

        private void printHelp()
        {
            writeLine("AVAILABLE COMMANDS:\r\n");
            writeLine("HELP  - This printout\r\n");
            writeLine("PWD   - Present Working Dir\r\n");
            writeLine("DIR   - List files in PWD\r\n");
            writeLine("CD    - Change Directory\r\n");
            writeLine("MKDIR - Make Directory\r\n");
            writeLine("CP    - Copy\r\n");
            writeLine("RM    - Delete/Remove\r\n");
            writeLine("TOUCH - Create a file\r\n");
            writeLine("BREAKLOGS - Close/Reopen Log Files\r\n");
            writeLine("MV    - Move\r\n");
            writeLine("SZ    - Send via ZMODEM\r\n");
            writeLine("RZ    - Receive via ZMODEM\r\n");
            writeLine("UT    - Conduct Unit Test\r\n");
            writeLine("REBOOT- Hard Reboot Processor\r\n");
            writeLine("COM   - Open an native or i2c serial port\r\n");
            writeLine("        (enable power first)\r\n");
            writeLine("POW   - Switch power on available channels.\r\n");
            writeLine("CHARGEMON - Print status of the batteries.\r\n");
            writeLine("PUMPMON   - read out the energymonitor for the pump\r\n");
            writeLine("SLEEP - sleep the system for a fixed time.\r\n");
            writeLine("READSTRINGPOT - Read the ADC and resolved position of the bellows.\r\n");

        }

        private CMD decodeCommand(string s)
        {
            // Lowers the first token and compares it with each command word in turn; an unmatched
            // word, including the empty token from a line of only spaces, gives UNKNOWN.
            s = s.ToLower();
            if (string.Equals(s, "help"))
                return CMD.HELP;
            else if (string.Equals(s, "pwd"))
                return CMD.PWD;
            else if (string.Equals(s, "dir"))
                return CMD.DIR;
            else if (string.Equals(s, "scan"))
                return CMD.SCAN;
            else if (string.Equals(s, "cd"))
                return CMD.CD;
            else if (string.Equals(s, "mkdir"))
                return CMD.MKDIR;
            else if (string.Equals(s, "cp"))
                return CMD.CP;
            else if (string.Equals(s, "rm"))
                return CMD.RM;
            else if (string.Equals(s, "mv"))
                return CMD.MV;
            else if (string.Equals(s, "sz"))
                return CMD.SZ;
            else if (string.Equals(s, "rz"))
                return CMD.RZ;
            else if (string.Equals(s, "ut"))
                return CMD.UT;
            else if (string.Equals(s, "com"))
                return CMD.COM;
            else if (string.Equals(s,"pow"))
                return CMD.POW;
            else if (string.Equals(s, "reboot"))
                return CMD.REBOOT;
            else if (string.Equals(s, "date"))
                return CMD.DATE;
            else if (string.Equals(s,"set"))
                return CMD.SET;
            else if (string.Equals(s, "cpf"))
                return CMD.CPF;
            else if (string.Equals(s, "sleep"))
                return CMD.SLEEP;
            else if (string.Equals(s, "chargemon"))
                return CMD.CHARGEMON;
            else if (string.Equals(s, "pumpmon"))
                return CMD.PUMPMON;
            else if (string.Equals(s, "readstringpot"))
                return CMD.READSTRINGPOT;
            else if (string.Equals(s, "touch"))
                return CMD.TOUCH;
            else if (string.Equals(s, "breaklogs"))
                return CMD.BREAKLOGS;
            else if (string.Equals(s, "valve"))
                return CMD.VALVE;
            else if (string.Equals(s, "pump"))
                return CMD.PUMP;
            else
                return CMD.UNKNOWN;
        }
        #endregion CommandHandlerFunctions


        #region IDataConsumerFunctions
        public void SendLine(StringBuilder builder)
        {
            // Same output path as writeLine, for callers that pass a StringBuilder.
            writeLine(builder.ToString());
        }
        #endregion IDataConsumerFunctions
    }
}
