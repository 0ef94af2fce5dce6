using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using CPFUnitTests;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CPFUnitTests.Tests
{
    /// <summary>
    /// The operator's end of the console line: types into COM4 and collects what the float
    /// writes back. Serve() runs the program's read loop the way Program.Main does.
    /// </summary>
    public class Terminal : SerialDevice
    {
        readonly StringBuilder output = new StringBuilder();
        public CpfConsole Console;
        static Terminal current;
        static readonly StringBuilder debug = new StringBuilder();
        // A synchronized writer locks itself while it writes.
        static readonly System.IO.TextWriter debugWriter = System.IO.TextWriter.Synchronized(new System.IO.StringWriter(debug));

        /// <summary>Everything Debug.Print wrote since the first terminal started (the runner's pass/fail lines among it).</summary>
        public static string DebugOutput { get { lock (debugWriter) return debug.ToString(); } }

        /// <summary>Wires a new terminal to COM4 and starts a console on it; the engineering log's
        /// console lines go to it, as Program joins them.</summary>
        public static Terminal Start()
        {
            if (current == null) System.Console.SetError(debugWriter);
            else HWModules.EngrLogger.SendConsoleLine -= current.Console.SendLine;
            Terminal t = new Terminal();
            Board.Attach("COM4", t);
            t.Console = new CpfConsole(new SerialPort("COM4", 115200, Parity.None, 8, StopBits.One));
            HWModules.EngrLogger.SendConsoleLine += t.Console.SendLine;
            current = t;
            return t;
        }

        /// <summary>Types a command that runs long and serves the console on a background thread; the test waits for lines with WaitFor.</summary>
        public void RunInBackground(string command)
        {
            Clear();
            Type(command + "\r");
            Thread serve = new Thread(() => { while (true) { Console.readUntilLN(); Thread.Sleep(5); } });
            serve.IsBackground = true;
            serve.Start();
        }

        protected override void Received(byte[] data, int offset, int count)
        {
            lock (output) output.Append(Encoding.UTF8.GetString(data, offset, count));
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Clear() { lock (output) output.Clear(); }

        public void Type(string text) { Send(Encoding.UTF8.GetBytes(text)); }

        /// <summary>Types a command line and serves the console until the prompt returns; gives what the command printed.</summary>
        public string Run(string command, int timeoutSeconds = 60)
        {
            Clear();
            Type(command + "\r");
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < end)
            {
                Console.readUntilLN();
                string o = Output;
                int echoEnd = o.IndexOf('\r');
                if (echoEnd >= 0 && o.IndexOf("CPF> ", echoEnd) >= 0) return o;
                Thread.Sleep(5);
            }
            throw new TimeoutException("no prompt after '" + command + "': " + Output);
        }

        /// <summary>Waits until the output holds text.</summary>
        public string WaitFor(string text, int timeoutSeconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < end)
            {
                if (Output.Contains(text)) return Output;
                Thread.Sleep(20);
            }
            throw new TimeoutException("no '" + text + "' in: " + Output);
        }
    }
}
