// Stand-in for the RUDICS server a modem call reaches: asks login:/Password:, gives a "$ " shell
// prompt, runs lrzsz's rz in a folder of its own so files really arrive, answers other lines
// plainly, and hangs up on logout. The password it accepts is a setting: the environment
// variable RUDICS_PASSWORD; its folder is RUDICS_SERVER_DIR (default: rudics-server under the
// temp folder).
extern alias sysdll;
using System;
using System.IO;
using System.Text;
using System.Threading;
using Process = sysdll::System.Diagnostics.Process;
using ProcessStartInfo = sysdll::System.Diagnostics.ProcessStartInfo;

namespace Stubs
{
    public class RudicsServer
    {
        /// <summary>Tests set this to have the server drop the call instead of asking for the login.</summary>
        public static bool HangUpBeforeLogin;

        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("RUDICS_SERVER_DIR") ?? Path.Combine(Path.GetTempPath(), "rudics-server"); }
        }

        enum Stage { Login, Password, Shell, Closed }

        readonly Action<byte[]> send;
        readonly Action hangUp;
        readonly StringBuilder line = new StringBuilder();
        Stage stage = Stage.Login;
        Process rz;

        public RudicsServer(Action<byte[]> send, Action hangUp)
        {
            this.send = send;
            this.hangUp = hangUp;
            new Thread(() =>
            {
                Thread.Sleep(500);
                if (HangUpBeforeLogin) { stage = Stage.Closed; hangUp(); }
                else Send("\r\nlogin: ");
            }) { IsBackground = true }.Start();
        }

        void Send(string text) { send(Encoding.ASCII.GetBytes(text)); }

        public void Received(byte[] data, int offset, int count)
        {
            Process p = rz;
            if (p != null)
            {
                try { p.StandardInput.BaseStream.Write(data, offset, count); p.StandardInput.BaseStream.Flush(); }
                catch (IOException) { }
                catch (InvalidOperationException) { }
                return;
            }
            for (int i = offset; i < offset + count; i++)
            {
                char c = (char)data[i];
                if (c == '\n') continue;
                if (c != '\r') { line.Append(c); continue; }
                string text = line.ToString().Trim();
                line.Clear();
                Line(text);
                if (rz != null)
                {
                    Received(data, i + 1, offset + count - i - 1);
                    return;
                }
            }
        }

        void Line(string text)
        {
            switch (stage)
            {
                // Any login name is taken without a check; only the password decides.
                case Stage.Login:
                    stage = Stage.Password;
                    Send("\r\nPassword: ");
                    break;
                case Stage.Password:
                    string password = Environment.GetEnvironmentVariable("RUDICS_PASSWORD");
                    if (password != null && text == password) { stage = Stage.Shell; Send("\r\n$ "); }
                    else { stage = Stage.Login; Send("\r\nLogin incorrect\r\nlogin: "); }
                    break;
                case Stage.Shell:
                    // Only rz actually runs; any other line is echoed back instead of being run as
                    // a real shell would run it.
                    if (text == "rz") StartRz();
                    else if (text == "logout" || text == "exit") { stage = Stage.Closed; Send("\r\nlogout\r\n"); hangUp(); }
                    else Send(text.Length == 0 ? "\r\n$ " : "\r\n" + text + "\r\n$ ");
                    break;
            }
        }

        void StartRz()
        {
            Directory.CreateDirectory(Folder);
            ProcessStartInfo info = new ProcessStartInfo("rz", "-y")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process p = Process.Start(info);
            p.ErrorDataReceived += delegate { };
            p.BeginErrorReadLine();
            rz = p;
            new Thread(() =>
            {
                byte[] buf = new byte[4096];
                int n;
                Stream output = p.StandardOutput.BaseStream;
                try { while ((n = output.Read(buf, 0, buf.Length)) > 0) send(Copy(buf, n)); }
                catch (IOException) { }
                p.WaitForExit();
                rz = null;
                if (stage == Stage.Shell) Send("\r\n$ ");
            }) { IsBackground = true }.Start();
        }

        static byte[] Copy(byte[] buf, int n) { byte[] b = new byte[n]; Array.Copy(buf, b, n); return b; }

        /// <summary>The call ended from the modem's side: stop whatever runs.</summary>
        public void Close()
        {
            stage = Stage.Closed;
            Process p = rz;
            if (p != null) try { p.Kill(); } catch (InvalidOperationException) { } catch (sysdll::System.ComponentModel.Win32Exception) { }
        }
    }
}
