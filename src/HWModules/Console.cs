/*
 * Holds the state of a command console on a serial port. The constructor opens the given port,
 * tries to read the SD card volume and starts the working directory at its root. If the volume
 * can't be read, it logs the error and leaves the directory empty. It also gets the motherboard
 * and message queue singletons. The mode starts as CMD.UNKNOWN. The enums list the command words,
 * serial ports and unit test choices. Buffers and path builders are sized from the constants, and
 * the command tokens are split on spaces and commas.
 */
using System;
using System.IO.Ports;
using System.Text;
using GHI.IO.Storage;
using Microsoft.SPOT;
using Microsoft.SPOT.IO;
using SWModules;

namespace HWModules
{
    class Console
    {
        private const bool GC_LOCALECHO = true;
        private const byte GC_MAXTOKENS = 10;
        private const byte GC_MAXFILEN = 255;
        private const int GC_MAXPATHL = 4095;
        /// <summary>
        /// 4095 bytes is the capacity of txbuff, rxbuff and both input builders. The path builders
        /// use GC_MAXPATHL, and cmdtok holds at most GC_MAXTOKENS (10) tokens.
        /// </summary>
        private const int GC_MAXMESSAGESIZE = 4095;

        private SerialPort sPort;
        private SerialPort comPort;
        private I2CSerialPort i2cComport;
        private bool isI2cPort;
        private MotherBoard _mb;
        private MessageQueue _messageQueue;
        private QRecord _msgQEntry;
        private SDCard sdCard;
        private VolumeInfo viSDCard;
        private byte[] txbuff;
        private byte[] rxbuff;
        private int rxbuffpos;
        private int bytesAvailable;
        private CMD mode;

        /// <summary>
        /// Only this class and its subclasses can change the mode. The constructor sets it to
        /// UNKNOWN.
        /// </summary>
        public CMD modeCMD
        {
            get { return mode; }
            protected set { mode = value; }
        }

        private char[] GC_DELIMITERS = new char[] { ' ', ',' };
        private StringBuilder sbTemp = new StringBuilder(GC_MAXMESSAGESIZE);
        private StringBuilder sbInput = new StringBuilder(GC_MAXMESSAGESIZE);
        private string[] cmdtok = new string[GC_MAXTOKENS];
        private StringBuilder srcdir = new StringBuilder(GC_MAXPATHL);
        private StringBuilder desdir = new StringBuilder(GC_MAXPATHL);
        private StringBuilder pwDir = new StringBuilder(GC_MAXPATHL);

        public Console(SerialPort port)
        {
            modeCMD = CMD.UNKNOWN;
            sPort = port;
            txbuff = new byte[GC_MAXMESSAGESIZE];
            rxbuff = new byte[GC_MAXMESSAGESIZE];
            _mb = MotherBoard.Instance;
            rxbuffpos = 0;
            // The port is opened here, so the caller must pass a port that is not already open.
            // SerialPort.Open throws if it is.
            sPort.Open();

            // A missing or unreadable card is logged, not thrown. viSDCard then stays null and
            // pwDir stays empty.
            try
            {
                viSDCard = new VolumeInfo("\\SD");
            }
            catch (Exception e)
            {
                Debug.Print("Can't Load SDCard:" + e.ToString());
            }

            pwDir.Clear();
            if (viSDCard != null)
                pwDir.Append(viSDCard.RootDirectory);
            _messageQueue = MessageQueue.Instance;
        }

        /// <summary>
        /// The named commands are numbered 0 to 16, and UNKNOWN (17) is the starting mode.
        /// </summary>
        public enum CMD
        {
            HELP = 0,
            PWD = 1,
            DIR = 2,
            CD = 3,
            MKDIR = 4,
            CP = 5,
            RM = 6,
            MV = 7,
            SZ = 8,
            RZ = 9,
            UT = 10,
            COM = 11,
            REBOOT = 12,
            POW = 13,
            DATE = 14,
            SET = 15,
            CPF = 16,
            UNKNOWN = 17,
        }

        /// <summary>
        /// Numbering starts at COM2 = 0, so each value is the COM number minus 2. For example, COM7
        /// is 5, and Unknown (11) follows COM12.
        /// </summary>
        private enum PORT
        {
            COM2 = 0,
            COM3 = 1,
            COM4 = 2,
            COM5 = 3,
            COM6 = 4,
            COM7 = 5,
            COM8 = 6,
            COM9 = 7,
            COM10 = 8,
            COM11 = 9,
            COM12 = 10,
            Unknown = 11,
        }

        /// <summary>
        /// Fifteen named tests numbered 0 to 14, with Unknown as 15.
        /// </summary>
        private enum UT
        {
            Console = 0,
            ZmodemConsole = 1,
            EngLogger = 2,
            Iridium = 3,
            Rudics = 4,
            Ctd = 5,
            Optode = 6,
            Pump = 7,
            Pth = 8,
            Elmo = 9,
            Gps = 10,
            Watchdog = 11,
            EMonBatt = 12,
            EMonPump = 13,
            Msc = 14,
            Unknown = 15,
        }
    }
}
