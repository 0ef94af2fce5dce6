// Stand-in helper for text-command serial instruments (the optode, radiometer, FLBB and GPS
// stand-ins): gathers the float's bytes into command lines, and hears nothing while the
// instrument's power channel is off.
using System.Text;

namespace Stubs
{
    public abstract class LineCommandDevice : SerialDevice
    {
        readonly StringBuilder text = new StringBuilder();
        readonly int channel;
        protected LineCommandDevice(int powerChannel) { channel = powerChannel; }

        protected bool Powered { get { return Board.Powered(channel); } }

        protected override void Received(byte[] data, int offset, int count)
        {
            if (!Powered) { text.Clear(); return; }
            for (int i = offset; i < offset + count; i++)
            {
                char c = (char)data[i];
                if (c == '\r' || c == '\n')
                {
                    string line = text.ToString().Trim();
                    text.Clear();
                    if (line.Length > 0) Command(line);
                }
                else if (!Control(c)) text.Append(c);
            }
        }

        /// <summary>A control character that acts at once (e.g. Ctrl-C); true when taken.</summary>
        protected virtual bool Control(char c) { return false; }

        protected abstract void Command(string line);
    }
}
