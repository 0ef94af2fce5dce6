extern alias sysdll;
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Stubs;
using Xunit;
using Process = sysdll::System.Diagnostics.Process;
using ProcessStartInfo = sysdll::System.Diagnostics.ProcessStartInfo;

namespace CPFUnitTests.Tests
{
    /// <summary>
    /// The console line with lrzsz on the far end: a command is typed, then the line is bridged
    /// to an rz or sz process, optionally flipping one byte to corrupt a frame.
    /// </summary>
    class LrzszLine : SerialDevice
    {
        readonly StringBuilder _text = new StringBuilder();
        Process _peer;
        long _out, _in;
        /// <summary>Offsets (from the bridge's start) of the byte to flip going to / coming from the peer; -1 for none.</summary>
        public long CorruptOut = -1, CorruptIn = -1;

        /// <summary>All the float wrote, as Latin-1 text.</summary>
        public string Text { get { lock (_text) return _text.ToString(); } }

        public void Type(string s) { Send(Encoding.ASCII.GetBytes(s)); }

        protected override void Received(byte[] data, int offset, int count)
        {
            lock (_text) _text.Append(Encoding.GetEncoding(28591).GetString(data, offset, count));
            Process peer = _peer;
            if (peer == null) return;
            byte[] copy = new byte[count];
            Array.Copy(data, offset, copy, 0, count);
            Flip(copy, ref _out, CorruptOut);
            try { peer.StandardInput.BaseStream.Write(copy, 0, count); peer.StandardInput.BaseStream.Flush(); }
            catch (IOException) { }
        }

        /// <summary>True once a byte was flipped.</summary>
        public bool Flipped;

        void Flip(byte[] data, ref long counted, long at)
        {
            if (at >= counted && at < counted + data.Length) { data[at - counted] ^= 0x01; Flipped = true; }
            counted += data.Length;
        }

        /// <summary>Starts lrzsz's program in dir and carries the line's bytes both ways.</summary>
        public void Bridge(string program, string args, string dir)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, args)
            {
                WorkingDirectory = dir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            Process p = Process.Start(info);
            _peer = p;
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            Thread pump = new Thread(() =>
            {
                byte[] buf = new byte[4096];
                int n;
                while ((n = p.StandardOutput.BaseStream.Read(buf, 0, buf.Length)) > 0)
                {
                    byte[] chunk = new byte[n];
                    Array.Copy(buf, chunk, n);
                    Flip(chunk, ref _in, CorruptIn);
                    line.ToFloat(chunk, 0, n);
                }
            });
            pump.IsBackground = true;
            pump.Start();
        }

        /// <summary>Waits for the peer to end and unhooks it.</summary>
        public void EndBridge()
        {
            Assert.True(_peer.WaitForExit(30000), "lrzsz did not end");
            _peer = null;
        }

        public void Reset()
        {
            lock (_text) _text.Clear();
            _out = _in = 0;
            CorruptOut = CorruptIn = -1;
            Flipped = false;
        }
    }

    public class ZmodemTests
    {
        static readonly string peerDir = Path.Combine(Path.GetTempPath(), "zmtests");
        static readonly LrzszLine line = new LrzszLine();
        static readonly CpfConsole console = Start();

        static CpfConsole Start()
        {
            Board.Attach("COM4", line);
            Directory.CreateDirectory(peerDir);
            return new CpfConsole(new SerialPort("COM4", 115200, Parity.None, 8, StopBits.One));
        }

        static byte[] MakeFile(string path, int size, bool binary)
        {
            byte[] data = new byte[size];
            Random r = new Random(size);
            for (int i = 0; i < size; i++) data[i] = binary ? (byte)r.Next(256) : (byte)("float log line\r\n"[i % 16]);
            File.WriteAllBytes(path, data);
            return data;
        }

        /// <summary>Types the command, bridges the line to lrzsz and serves the console until the command returns.</summary>
        static string Transfer(string command, string program, string args)
        {
            line.Type(command + "\r");
            Thread serve = new Thread(() => console.readUntilLN());
            serve.Start();
            // lrzsz starts once the console has taken the command line, as an operator starts it.
            for (int i = 0; i < 1000 && !line.Text.Contains(command + "\r"); i++) Thread.Sleep(5);
            line.Bridge(program, args, peerDir);
            Assert.True(serve.Join(120000), "the console did not return: " + line.Text);
            line.EndBridge();
            return line.Text;
        }

        [Fact]
        public void SzSendsFilesToLrzszRz()
        {
            line.Reset();
            byte[] bin = MakeFile("/SD/zmtest_out.bin", 20000, true);
            File.Delete(Path.Combine(peerDir, "zmtest_out.bin"));
            Assert.Contains("Zmodem Finished... Result code: 1", Transfer("sz zmtest_out.bin", "rz", "-y"));
            Assert.Equal(bin, File.ReadAllBytes(Path.Combine(peerDir, "zmtest_out.bin")));
        }

        [Fact]
        public void RzReceivesFilesFromLrzszSz()
        {
            line.Reset();
            byte[] text = MakeFile(Path.Combine(peerDir, "zmtest_in.txt"), 3000, false);
            byte[] bin = MakeFile(Path.Combine(peerDir, "zmtest_in.bin"), 12000, true);
            File.Delete("/SD/zmtest_in.txt");
            File.Delete("/SD/zmtest_in.bin");
            Transfer("rz", "sz", "zmtest_in.txt zmtest_in.bin");
            Assert.Equal(text, File.ReadAllBytes("/SD/zmtest_in.txt"));
            Assert.Equal(bin, File.ReadAllBytes("/SD/zmtest_in.bin"));
        }

        [Fact]
        public void SzUsageAndMissingSourceFile()
        {
            line.Reset();
            line.Type("sz\r");
            console.readUntilLN();
            Assert.Contains("usage sz <srcfile>", line.Text);
            line.Type("sz zmtest_nofile.bin\r");
            console.readUntilLN();
            Assert.Contains("ERROR: No such source file.", line.Text);
        }

        /// <summary>One flipped byte in each direction: rz asks the float's sender again (ZRPOS),
        /// and the float's receiver asks lrzsz's sz (CRC-16 frames here) again.</summary>
        [Fact]
        public void CorruptedFramesAreSentAgain()
        {
            line.Reset();
            byte[] bin = MakeFile("/SD/zmtest_bad.bin", 16000, true);
            File.Delete(Path.Combine(peerDir, "zmtest_bad.bin"));
            line.CorruptOut = 5000;
            Assert.Contains("Result code: 1", Transfer("sz zmtest_bad.bin", "rz", "-y"));
            Assert.True(line.Flipped);
            Assert.Equal(bin, File.ReadAllBytes(Path.Combine(peerDir, "zmtest_bad.bin")));

            line.Reset();
            File.Delete("/SD/zmtest_bad.bin");
            line.CorruptIn = 5000;
            Transfer("rz", "sz", "-o zmtest_bad.bin");
            Assert.True(line.Flipped);
            Assert.Equal(bin, File.ReadAllBytes("/SD/zmtest_bad.bin"));
        }
    }
}
