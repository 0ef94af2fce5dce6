// Stand-in for the NETMF base library (Microsoft.SPOT, Microsoft.SPOT.Hardware, Microsoft.SPOT.IO):
// the calls the firmware makes, run on the host. Debug output goes to stderr.
using System;
using System.IO;
using System.Threading;

namespace Microsoft.SPOT
{
    public class EventArgs : System.EventArgs { }

    public static class Debug
    {
        public static void Print(string text) { System.Console.Error.WriteLine(text); }
    }
}

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        static readonly DateTime started = DateTime.Now;
        /// <summary>Offset of the firmware's local time to this machine's clock; the host clock is never changed.</summary>
        public static TimeSpan ClockOffset;
        public static TimeSpan GetMachineTime() { return DateTime.Now - started; }
        public static void SetLocalTime(DateTime t) { ClockOffset = t - DateTime.Now; }
    }

    public static class PowerState
    {
        /// <summary>Set by a test to see a reboot instead of ending the process.</summary>
        public static Action OnReboot;
        public static void RebootDevice(bool soft)
        {
            Debug.Print("Rebooting device");
            if (OnReboot != null) OnReboot(); else Environment.Exit(0);
        }
    }

    public static class Cpu
    {
        public enum Pin { GPIO_NONE = -1 }
    }

    /// <summary>Digital lines of the simulated board, by pin number.</summary>
    public static class Pins
    {
        static readonly bool[] levels = new bool[512];
        public static bool Get(int pin) { lock (levels) return levels[pin]; }
        public static void Set(int pin, bool level) { lock (levels) levels[pin] = level; }
        /// <summary>Lets a device stand-in drive an input line from an output line's level.</summary>
        public static Func<int, bool?> InputOverride;
    }

    public class OutputPort : IDisposable
    {
        readonly int pin;
        public OutputPort(Cpu.Pin pin, bool initialState) { this.pin = (int)pin; Pins.Set(this.pin, initialState); }
        public void Write(bool state) { Pins.Set(pin, state); }
        public bool Read() { return Pins.Get(pin); }
        public void Dispose() { }
    }

    public class InputPort : IDisposable
    {
        public enum ResistorMode { Disabled, PullDown, PullUp }
        readonly int pin;
        public InputPort(Cpu.Pin pin, bool glitchFilter, ResistorMode resistor) { this.pin = (int)pin; }
        public bool Read()
        {
            bool? forced = Pins.InputOverride == null ? null : Pins.InputOverride(pin);
            return forced ?? Pins.Get(pin);
        }
        public void Dispose() { }
    }
}

namespace Microsoft.SPOT.IO
{
    public class VolumeInfo
    {
        public VolumeInfo(string name)
        {
            RootDirectory = name;
            Directory.CreateDirectory(name);
        }
        public string RootDirectory { get; private set; }
    }
}
