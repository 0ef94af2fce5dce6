// Stand-in for the float's board: the serial lines behind each port name, the I2C bus with its
// slot multiplexer, and the power switches, so device stand-ins can tell whether they are on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.SPOT.Hardware;

namespace Stubs
{
    /// <summary>A serial line: bytes queued for the float, and where the float's bytes go.</summary>
    public class SerialLine
    {
        readonly System.Collections.Queue toFloat = new System.Collections.Queue();
        public readonly AutoResetEvent Arrived = new AutoResetEvent(false);
        /// <summary>Receives what the float writes on this line.</summary>
        public Action<byte[], int, int> FromFloat = delegate { };

        public void ToFloat(byte[] data, int offset, int count)
        {
            lock (toFloat)
            {
                for (int i = 0; i < count; i++) toFloat.Enqueue(data[offset + i]);
                Monitor.PulseAll(toFloat);
            }
            Arrived.Set();
        }

        public int Count { get { lock (toFloat) return toFloat.Count; } }
        public void Discard() { lock (toFloat) toFloat.Clear(); }

        /// <summary>Waits up to timeoutMs (-1: forever) for a byte, then takes what is there.</summary>
        public int Take(byte[] buffer, int offset, int count, int timeoutMs)
        {
            lock (toFloat)
            {
                DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
                while (toFloat.Count == 0)
                {
                    if (timeoutMs < 0) Monitor.Wait(toFloat);
                    else if (DateTime.Now >= end || !Monitor.Wait(toFloat, end - DateTime.Now)) break;
                }
                int n = 0;
                while (n < count && toFloat.Count > 0) buffer[offset + n++] = (byte)toFloat.Dequeue();
                return n;
            }
        }
    }

    /// <summary>What is attached to a serial line: gets the float's bytes and answers through Send.</summary>
    public abstract class SerialDevice
    {
        protected SerialLine line;
        public virtual void Attach(SerialLine l) { line = l; l.FromFloat = Received; }
        protected abstract void Received(byte[] data, int offset, int count);
        protected void Send(byte[] data) { line.ToFloat(data, 0, data.Length); }
        protected void Send(string text) { Send(System.Text.Encoding.ASCII.GetBytes(text)); }
    }

    /// <summary>A line whose other end is a pair of streams: this process's stdin/stdout, a test, or a program.</summary>
    public class StreamDevice : SerialDevice
    {
        readonly Stream input, output;
        public StreamDevice(Stream input, Stream output) { this.input = input; this.output = output; }

        public override void Attach(SerialLine l)
        {
            base.Attach(l);
            Thread pump = new Thread(() =>
            {
                byte[] buf = new byte[4096];
                int n;
                try { while ((n = input.Read(buf, 0, buf.Length)) > 0) line.ToFloat(buf, 0, n); }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
            pump.IsBackground = true;
            pump.Start();
        }

        protected override void Received(byte[] data, int offset, int count)
        {
            try { output.Write(data, offset, count); output.Flush(); }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>A device on the I2C bus: the bytes of a write, then the buffer of a read.</summary>
    public abstract class I2CSlave
    {
        public abstract void Write(byte[] data);
        public abstract void Read(byte[] buffer);
    }

    /// <summary>An I2C device with a register pointer: the first byte written selects a register,
    /// the rest are written from there on, and reads go on from the pointer.</summary>
    public class RegisterSlave : I2CSlave
    {
        public readonly byte[] Registers = new byte[256];
        protected int pointer;
        public override void Write(byte[] data)
        {
            if (data.Length == 0) return;
            pointer = data[0];
            for (int i = 1; i < data.Length; i++) WriteRegister((pointer + i - 1) & 0xFF, data[i]);
        }
        public override void Read(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++) buffer[i] = ReadRegister((pointer + i) & 0xFF);
        }
        protected virtual void WriteRegister(int register, byte value) { Registers[register] = value; }
        protected virtual byte ReadRegister(int register) { return Registers[register]; }
    }

    public static class Board
    {
        /// <summary>Pin of power channel n is PowerPinBase + n; 5 V and 12 V rails are on the pins below.</summary>
        public const int PowerPinBase = 100, Rail5VPin = 90, Rail12VPin = 91, I2CMuxAddress = 0x70;

        static readonly Dictionary<string, SerialLine> lines = new Dictionary<string, SerialLine>();
        static readonly Dictionary<int, I2CSlave> i2c = new Dictionary<int, I2CSlave>();
        static int slot;

        static Board()
        {
            Attach("COM4", new StreamDevice(System.Console.OpenStandardInput(), System.Console.OpenStandardOutput()));
            AddI2C(6, Bme280.Address, new Bme280());
            AddI2C(6, 0x20, new Pca9555 { ExternalInputs = 0x0001 }); // bit 0: pump supply fault line, pulled high
            AddI2C(6, 0x21, new Pca9555());
            AddI2C(6, LheMcu.Address, new LheMcu());
            AddI2C(6, 110, new Ltc2946(() => PumpPowerOn, 0.05, 1.9));                          // pump supply: Pump_15V
            AddI2C(6, 111, new Ltc2946(() => Powered(4), 0.15, 0.6));                            // battery bus: channel 4 (BAT)
            for (int s = 0; s < 4; s++) AddI2C(s, SbsBattery.Address, new SbsBattery(0.55 + 0.1 * s, 1001 + s));
            Attach("COM6", new MultiSensorController());
            for (int i = 0; i < 6; i++) AddI2C(Xr20m1170.Slot, Xr20m1170.BaseAddress + i, new Xr20m1170("COM" + (7 + i)));
            Attach("COM7", new Optode4330());
            Attach("COM8", new Ocr504());
            Attach("COM9", new EcoFlbb());
            Attach("COM1", new Sbe41());
            Attach("COM5", new UbloxGps());
            Attach("COM3", new IridiumModem());
            Attach("COM2", new ElmoDrive());
            AddI2C(6, StringPotAdc.Address, new StringPotAdc());
            MotorizedValve.Install();
        }

        public static bool Powered(int channel) { return Pins.Get(PowerPinBase + channel); }

        /// <summary>The LHE expander's (slot 6, 0x21) pump power output, bit 7 (Pump_15V).</summary>
        public static bool PumpPowerOn { get { return ((Pca9555)FindI2C(6, 0x21)).Output(7); } }

        /// <summary>Wires a port name to a device on a new line; a port opened later gets it.</summary>
        public static void Attach(string port, SerialDevice device)
        {
            SerialLine l = new SerialLine();
            device.Attach(l);
            lock (lines) lines[port] = l;
        }

        public static SerialLine Line(string port)
        {
            lock (lines)
            {
                SerialLine l;
                if (!lines.TryGetValue(port, out l)) { l = new SerialLine(); lines[port] = l; }
                return l;
            }
        }

        public static void AddI2C(int onSlot, int address, I2CSlave device) { lock (i2c) i2c[onSlot << 8 | address] = device; }

        public static I2CSlave FindI2C(int onSlot, int address) { lock (i2c) { I2CSlave d; return i2c.TryGetValue(onSlot << 8 | address, out d) ? d : null; } }

        public static I2CSlave FindI2C(int address)
        {
            lock (i2c) { I2CSlave d; return i2c.TryGetValue(slot << 8 | address, out d) ? d : null; }
        }

        /// <summary>Runs the transactions of one I2C transfer; returns the bytes moved, 0 when nothing answers.</summary>
        public static int ExecuteI2C(int address, I2CDevice.I2CTransaction[] transactions)
        {
            if (address == I2CMuxAddress)
            {
                int n = 0;
                foreach (I2CDevice.I2CTransaction t in transactions)
                    if (t is I2CDevice.I2CWriteTransaction && t.Buffer.Length > 0)
                    {
                        for (slot = 0; slot < 8 && (t.Buffer[0] >> slot & 1) == 0; slot++) { }
                        n += t.Buffer.Length;
                    }
                return n;
            }
            I2CSlave device = FindI2C(address);
            if (device == null) return 0;
            int moved = 0;
            lock (device)
                foreach (I2CDevice.I2CTransaction t in transactions)
                {
                    if (t is I2CDevice.I2CWriteTransaction) device.Write(t.Buffer); else device.Read(t.Buffer);
                    moved += t.Buffer.Length;
                }
            return moved;
        }
    }
}
