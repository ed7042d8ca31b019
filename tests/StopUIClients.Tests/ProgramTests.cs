/*
 * Tests an executable that sets a named global event and kills processes by name. One test runs it
 * in the test's own AppDomain; the others start it under mono as a child process. The kill tests
 * copy /bin/sleep under chosen names into a fresh temp directory, run the stopper, then check
 * which sleepers exited. Their finally blocks kill any leftover sleepers and delete the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;


namespace StopUIClients.Tests {
    public class ProgramTests {

        /// <summary>
        /// Resolved against the test's base directory, so the executable must be copied beside the
        /// test assembly.
        /// </summary>
        static readonly String exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StopUIClients.exe");

        static Process StartSleeper(string dir, string name) {
            String path = Path.Combine(dir, name);
            // A copy, not a link, makes the running process carry the given file name; the
            // argument 60 keeps it alive for sixty seconds.
            File.Copy("/bin/sleep", path);
            return Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        }

        static Process StartAsNobody(String file, String arguments) {
            // setpriv runs the file as nobody with no supplementary groups; the file path is
            // quoted but the arguments are passed as they are.
            var info = new ProcessStartInfo("setpriv", "--reuid=nobody --regid=nogroup --clear-groups \"" + file + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        [Fact]
        public void SetsTheGlobalStopEvent() {
            // Created unsignalled and manual-reset before the run, so the signal stays set and
            // WaitOne(0) checks it without blocking.
            using (var ev = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\safeQClientWindowsStopEvent")) {
                AppDomain.CurrentDomain.ExecuteAssembly(exePath);

                Assert.True(ev.WaitOne(0));
            }
        }

        [Fact]
        public void KillsOnlyProcessesNamedSafeQAndClient() {
            String dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Process client = StartSleeper(dir, "SafeQ-Client");
            Process server = StartSleeper(dir, "SafeQ-Server");
            try {
                var info = new ProcessStartInfo("mono", "\"" + exePath + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
                using (Process stopper = Process.Start(info)) {
                    // Output is drained before WaitForExit so the child cannot stall on a full
                    // pipe.
                    String output = stopper.StandardOutput.ReadToEnd();
                    stopper.WaitForExit();

                    Assert.StartsWith("Please wait...........", output);
                    Assert.Equal(0, stopper.ExitCode);
                }

                Assert.True(client.WaitForExit(5000));
                Assert.False(server.HasExited);
            } finally {
                if (!client.HasExited) client.Kill();
                if (!server.HasExited) server.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GoesOnKillingWhenAClientCannotBeKilled() {
            String dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.Copy(exePath, Path.Combine(dir, "StopUIClients.exe"));
            // The test user owns locked, while nobody owns client and the stopper, so the stopper
            // must skip locked and still kill client.
            Process locked = StartSleeper(dir, "SafeQ-Client");
            Process client = StartAsNobody(Path.Combine(dir, "SafeQ-Client"), "60");
            try {
                using (Process stopper = StartAsNobody("mono", "\"" + Path.Combine(dir, "StopUIClients.exe") + "\"")) {
                    stopper.StandardOutput.ReadToEnd();
                    stopper.WaitForExit();

                    Assert.Equal(0, stopper.ExitCode);
                }

                Assert.True(client.WaitForExit(5000));
                Assert.False(locked.HasExited);
            } finally {
                if (!client.HasExited) client.Kill();
                if (!locked.HasExited) locked.Kill();
                Directory.Delete(dir, true);
            }
        }
    }
}
