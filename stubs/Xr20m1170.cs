// Stand-in for the XR20M1170 I2C UART bridge behind COM7..COM12: the 16550-style register map
// of one port (sub-address = register << 3; RHR/THR, DLL/DLM under LCR bit 7, FCR, LCR, LSR,
// TXLVL, RXLVL) over the SerialLine that Board wires to the port name, so any SerialDevice works
// behind it as behind a NETMF port. The FIFO registers do not advance the register pointer, so
// a burst read drains the RX FIFO and a burst write fills the TX FIFO.
namespace Stubs
{
    public class Xr20m1170 : I2CSlave
    {
        public const int Slot = 3, BaseAddress = 0x30, FifoSize = 64, Crystal = 14745600;
        const int RHR = 0, DLM = 1, FCR = 2, LCR = 3, LSR = 5, TXLVL = 8, RXLVL = 9;

        readonly string port;
        readonly byte[] regs = new byte[16];
        public int Dll, Dlm;
        int pointer;

        public Xr20m1170(string port) { this.port = port; }

        SerialLine Line { get { return Board.Line(port); } }
        public byte Lcr { get { return regs[LCR]; } }
        public bool FifoEnabled { get { return (regs[FCR] & 1) != 0; } }
        /// <summary>The baud rate the divisor latch gives; 0 before it is programmed.</summary>
        public int Baud { get { int d = Dlm << 8 | Dll; return d == 0 ? 0 : Crystal / (16 * d); } }
        bool Ready { get { return Baud > 0 && (Lcr & 0x80) == 0 && FifoEnabled; } }

        public override void Write(byte[] data)
        {
            if (data.Length == 0) return;
            pointer = data[0] >> 3 & 0x0F;
            if (data.Length == 1) return;
            bool latch = (Lcr & 0x80) != 0;
            if (pointer == RHR && !latch)
            {
                // THR: the bytes go out on the line once the port is set up; TX FIFO never fills.
                if (Ready) Line.FromFloat(data, 1, data.Length - 1);
                return;
            }
            for (int i = 1; i < data.Length; i++) WriteRegister(pointer + i - 1 & 0x0F, data[i], latch);
        }

        void WriteRegister(int r, byte v, bool latch)
        {
            if (latch && r == RHR) Dll = v;
            else if (latch && r == DLM) Dlm = v;
            else if (r == FCR)
            {
                regs[FCR] = v;
                if ((v & 2) != 0) Line.Discard();
            }
            else regs[r] = v;
        }

        public override void Read(byte[] buffer)
        {
            if (pointer == RHR && (Lcr & 0x80) == 0)
            {
                int n = Ready ? System.Math.Min(buffer.Length, Level) : 0;
                Line.Take(buffer, 0, n, 0);
                return;
            }
            for (int i = 0; i < buffer.Length; i++) buffer[i] = ReadRegister(pointer + i & 0x0F);
        }

        int Level { get { return System.Math.Min(Line.Count, FifoSize); } }

        byte ReadRegister(int r)
        {
            bool latch = (Lcr & 0x80) != 0;
            switch (r)
            {
                case RHR: return (byte)(latch ? Dll : 0);
                case DLM: return (byte)(latch ? Dlm : regs[DLM]);
                case LSR: return (byte)((Ready && Level > 0 ? 0x01 : 0) | 0x60);
                case TXLVL: return FifoSize;
                case RXLVL: return (byte)(Ready ? Level : 0);
                default: return regs[r];
            }
        }
    }
}
