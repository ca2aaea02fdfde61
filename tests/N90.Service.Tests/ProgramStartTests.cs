/*
 * Runs the built program as a separate dotnet process, in its default mode stopped by SIGINT and
 * with --service stopped by SIGTERM. The environment points it at the sample sensors and at a test
 * device file, so its reports can be read back. After the first full pass the date and CPU
 * temperature reports are checked, then the process must exit within 30 seconds with code 0 and
 * print "shutdown complete".
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace N90.Service.Tests
{
    public class ProgramStartTests
    {
        private const int SIGINT = 2;
        private const int SIGTERM = 15;

        /// <summary>
        /// Signals are sent through libc, so this test needs a Unix-like system.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int sig);

        [Theory]
        [InlineData("", SIGINT)]
        [InlineData("--service", SIGTERM)]
        public void StartsSendsAPassAndShutsDownOnSignal(string mode, int signal)
        {
            using var state = new SharedState();
            var start = new ProcessStartInfo("dotnet", $"N90.Service.dll {mode}")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.Environment["N90_SENSORS"] = SharedState.SampleSensors;
            start.Environment["N90_HID_DEVICE"] = state.DevicePath;
            var output = new StringBuilder();
            using var process = Process.Start(start)!;
            // The output and error events can fire on separate threads, which is why the shared
            // builder is locked.
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            bool stopped;
            try
            {
                var packets = state.WaitForPass();

                var today = DateTime.Now;
                var date = packets.First(p => p[2] == 0x01);
                // The date payload is four bytes: the year as a short, then month and day.
                Assert.Equal(4, date[3]);
                Assert.Equal(today.Year, BitConverter.ToInt16(date, 4));
                Assert.Equal(new byte[] { (byte)today.Month, (byte)today.Day }, date[6..8]);

                // The sample's "CPU Package" at 52.5 °C, as unit byte and value x100.
                var cpuTemperature = packets.First(p => p[2] == 0x10);
                // These are the length byte 3 and unit byte 0x00, the same unit byte the worker
                // sends when fahrenheit is off.
                Assert.Equal(new byte[] { 0x03, 0x00 }, cpuTemperature[3..5]);
                Assert.Equal(5250, BitConverter.ToInt16(cpuTemperature, 5));
            }
            finally
            {
                // This runs in finally, so the child is signalled even when an assertion above
                // fails.
                kill(process.Id, signal);
                stopped = process.WaitForExit(30000);
            }
            Assert.True(stopped, "the program did not stop");
            // The untimed wait also lets the asynchronous output handlers finish, so the check
            // below sees all the output.
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("shutdown complete", output.ToString());
        }
    }
}
