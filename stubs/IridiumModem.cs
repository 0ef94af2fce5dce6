// Stand-in for the NAL A3LA-R Iridium modem on COM3 (power channel 4): answers the AT commands
// and the SBD exchange from its own state (signal, registration, MO buffer, message numbers),
// and a dial connects the line to the RUDICS server stand-in until "+++" or the server hangs up.
using System;
using System.Text;

namespace Stubs
{
    public class IridiumModem : SerialDevice
    {
        const int PowerChannel = 4;
        /// <summary>Seconds after power-up before the modem has found the network.</summary>
        const int RegisterSeconds = 1;

        readonly StringBuilder command = new StringBuilder();
        readonly object sync = new object();
        bool powered, echo, readingText;
        volatile bool dataMode;
        DateTime poweredAt, lastData;
        int plusCount, momsn, mtmsn;
        string moBuffer = "";
        RudicsServer server;

        /// <summary>Signal bars (0-5): none until registered, then slowly varying with time.</summary>
        int Signal
        {
            get
            {
                double s = (DateTime.Now - poweredAt).TotalSeconds;
                return s < RegisterSeconds ? 0 : 2 + (int)(s / 30) % 4;
            }
        }

        protected override void Received(byte[] data, int offset, int count)
        {
            lock (sync)
            {
                if (!Board.Powered(PowerChannel))
                {
                    if (powered) EndCall();
                    powered = false;
                    return;
                }
                if (!powered)
                {
                    powered = true;
                    poweredAt = DateTime.Now;
                    echo = true;
                    command.Clear();
                }
                if (dataMode) { DataBytes(data, offset, count); return; }
                for (int i = offset; i < offset + count; i++)
                {
                    char c = (char)data[i];
                    if (c == '\n') continue;
                    if (c != '\r')
                    {
                        command.Append(c);
                        if (command.ToString() == "+++") { command.Clear(); Send("\r\nOK\r\n"); }
                        continue;
                    }
                    string line = command.ToString();
                    command.Clear();
                    if (readingText)
                    {
                        readingText = false;
                        moBuffer = line;
                        Send("\r\n0\r\n\r\nOK\r\n");
                    }
                    else
                    {
                        // The echo is sent only once the whole line has ended, with a carriage
                        // return, whereas a Hayes-style modem echoes each character as it arrives.
                        if (echo) Send(line + "\r");
                        Command(line.Trim().ToUpperInvariant());
                    }
                }
            }
        }

        void Command(string line)
        {
            if (line.Length == 0) return;
            int signal = Signal;
            string c = line.StartsWith("AT") ? line.Substring(2) : null;
            // Commands outside this list, ATO among them, get ERROR, so a call left by "+++" can
            // only be hung up here, not resumed as on a Hayes-style modem.
            if (c == null) Send("\r\nERROR\r\n");
            else if (c == "" || c.StartsWith("+CBST=")) Send("\r\nOK\r\n");
            else if (c == "E0" || c == "E1") { echo = c == "E1"; Send("\r\nOK\r\n"); }
            else if (c == "+CSQ") Send("\r\n+CSQ:" + signal + "\r\n\r\nOK\r\n");
            else if (c == "+CREG?") Send("\r\n+CREG: 0," + (signal > 0 ? 1 : 2) + "\r\n\r\nOK\r\n");
            else if (c == "+SBDD2") { moBuffer = ""; Send("\r\n0\r\n\r\nOK\r\n"); }
            else if (c == "+SBDWT") { readingText = true; Send("\r\nREADY\r\n"); }
            else if (c == "+SBDIX")
            {
                // A session needs the network; a message in the MO buffer then goes and gets a number.
                int status = signal == 0 ? 32 : 0;
                if (status == 0 && moBuffer.Length > 0) momsn++;
                Send("\r\n+SBDIX: " + status + ", " + momsn + ", 0, " + mtmsn + ", 0, 0\r\n\r\nOK\r\n");
            }
            else if (c.StartsWith("D"))
            {
                if (signal == 0) { Send("\r\nNO CARRIER\r\n"); return; }
                Send("\r\nCONNECT 19200\r\n");
                dataMode = true;
                lastData = DateTime.Now;
                server = new RudicsServer(ToCaller, ServerHungUp);
            }
            else if (c == "H" || c == "H0") { EndCall(); Send("\r\nNO CARRIER\r\n"); }
            else Send("\r\nERROR\r\n");
        }

        /// <summary>In a call: the float's bytes go to the server, except "+++" after a second of silence.</summary>
        void DataBytes(byte[] data, int offset, int count)
        {
            for (int i = offset; i < offset + count; i++)
            {
                DateTime now = DateTime.Now;
                // Only the first '+' needs about a second of quiet before it; unlike a Hayes-style
                // modem, no guard time after the third '+' is awaited, so "+++" takes effect as
                // soon as its last byte arrives.
                if (data[i] == '+' && (plusCount > 0 || (now - lastData).TotalMilliseconds >= 900)) plusCount++;
                else plusCount = 0;
                lastData = now;
                if (plusCount == 3)
                {
                    plusCount = 0;
                    dataMode = false;
                    Send("\r\nOK\r\n");
                    return;
                }
            }
            if (server != null) server.Received(data, offset, count);
        }

        void ToCaller(byte[] data) { if (dataMode) Send(data); }

        void ServerHungUp()
        {
            lock (sync)
            {
                bool wasData = dataMode;
                server = null;
                dataMode = false;
                if (wasData) Send("\r\nNO CARRIER\r\n");
            }
        }

        void EndCall()
        {
            RudicsServer s = server;
            server = null;
            dataMode = false;
            if (s != null) s.Close();
        }
    }
}
