extern alias sysdll;
using System;
using System.IO;
using System.Text;
using System.Threading;
using sysdll::System.Diagnostics;
using Xunit;

namespace CPFUnitTests.Tests
{
    public class BootTests
    {
        /// <summary>
        /// Starts the program as the README does, waits for the prompt after the boot checks, then
        /// types reboot, which ends the process as a power cycle ends the session.
        /// </summary>
        [Fact]
        public void BootShowsChecksAndPromptAndRebootEndsTheProgram()
        {
            // CodeBase, not Location: the test runner runs shadow copies.
            string exe = new sysdll::System.Uri(typeof(CpfConsole).Assembly.CodeBase).LocalPath;
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            StringBuilder stdout = new StringBuilder(), stderr = new StringBuilder();
            using (Process p = Process.Start(info))
            {
                p.OutputDataReceived += (s, e) => { lock (stdout) stdout.Append(e.Data).Append('\n'); };
                p.ErrorDataReceived += (s, e) => { lock (stderr) stderr.Append(e.Data).Append('\n'); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The prompt has no line end, so the line it is on arrives with the echo of the next input.
                DateTime end = DateTime.Now.AddSeconds(90);
                while (DateTime.Now < end && !text(stderr).Contains("PASSED: UnitTest_BoschPTH.TestRun10Samples")) Thread.Sleep(200);
                Thread.Sleep(4000);
                Assert.False(p.HasExited, "ended early: " + text(stdout) + text(stderr));
                p.StandardInput.Write("reboot\r");
                p.StandardInput.Flush();
                Assert.True(p.WaitForExit(30000), "still running after reboot: " + text(stdout));
                string output = text(stdout), debug = text(stderr);
                Assert.Contains("File Check Passed.", debug);
                Assert.Equal(10, count(debug, "PRESSURE (mBar): 10"));
                Assert.Contains("Coastal Profiling Float Console", output);
                Assert.Contains("Assembly: CPFUnitTests", output);
                Assert.Contains("CPF> reboot", output);
            }
        }

        static string text(StringBuilder sb) { lock (sb) return sb.ToString(); }

        static int count(string s, string part)
        {
            int n = 0;
            for (int i = s.IndexOf(part); i >= 0; i = s.IndexOf(part, i + 1)) n++;
            return n;
        }
    }
}
