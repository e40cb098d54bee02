/*
 * Copies the built program and its libraries beside the test's config, starts it under
 * mono-service against a post office holding one appointment for tomorrow, and checks that it
 * syncs that appointment into "Testkalender" at start and then exits on SIGTERM. xUnit makes a new
 * instance for each test, so each run gets a fresh SyncFixture, which Dispose releases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace GW2Google.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly SyncFixture _f = new SyncFixture();

        public void Dispose()
        {
            _f.Dispose();
        }

        [Fact]
        public void MonoServiceSyncsAtStartAndEndsOnSigterm()
        {
            // The built program beside a config that points it at the stand-in, as in the README.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in new[] { "GW2Google.exe", "GData.dll", "GroupwareTypeLibrary.dll" })
                File.Copy(Path.Combine(bin, file), Path.Combine(_f.Dir, file));
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(_f.Dir, "GW2Google.exe.config"));
            _f.WritePostOffice(SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Teambesprechung", DateTime.Today.AddDays(1), false));
            SyncFixture.Account("geheim").saveToConfig();
            string lockFile = Path.Combine(_f.Dir, "lock");

            // --no-daemon keeps mono-service in the foreground so this Process tracks it; -l names
            // the lock file where mono-service writes the service's process id.
            ProcessStartInfo start = new ProcessStartInfo("mono-service",
                "--no-daemon -d:" + _f.Dir + " -l:" + lockFile + " " + Path.Combine(_f.Dir, "GW2Google.exe"))
                { UseShellExecute = false, RedirectStandardInput = true };
            using (Process service = Process.Start(start))
            {
                service.StandardInput.Close();
                Stopwatch waited = Stopwatch.StartNew();
                try
                {
                    // Polls every 100 ms for up to 15 seconds; Assert.Single then also fails if
                    // the appointment was synced twice.
                    while (_f.Events("Testkalender").Length == 0 && waited.Elapsed.TotalSeconds < 15)
                        Thread.Sleep(100);
                    Assert.Single(_f.Events("Testkalender"));

                    // kill without a signal option sends SIGTERM to the process id read from the
                    // lock file.
                    Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
                    Assert.True(service.WaitForExit(10000));
                }
                finally
                {
                    // Keeps a failed assertion from leaving the service running.
                    if (!service.HasExited)
                        service.Kill();
                }
            }
        }
    }
}
