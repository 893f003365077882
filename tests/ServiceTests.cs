/*
 * Drives the program as a service under mono-service. Its settings are written beforehand through
 * the program's own registry methods into a Mono registry folder shared by the whole run, and the
 * test follows it through the event log files it writes under home. Pause, continue and stop go as
 * signals to the process id taken from the lock file, and each step waits for its log line before
 * the next. The other tests call the service and registry methods in-process to check repeated
 * passes and the stored settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BingDailyImage.Tests {
    /// <summary>
    /// The service as mono-service runs it, with its settings in the registry and its event log
    /// kept as files in the test's folder.
    /// </summary>
    [Collection("Bing")]
    public class ServiceTests {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own home, lock file and
        /// event log.
        /// </summary>
        readonly string home = Run.NewFolder();
        /// <summary>
        /// Reading MachineRegistry first sets MONO_REGISTRY_PATH in this process, so the in-process
        /// registry calls below use the same folder as the service started later.
        /// </summary>
        readonly string registry = Run.MachineRegistry;

        /// <summary>
        /// Joins every .log file of the Application log; it throws when that folder is absent,
        /// which is why WaitForLog checks for the folder first.
        /// </summary>
        string EventLog => string.Join("\n", Directory.GetFiles(Path.Combine(home, "eventlog", "Application"), "*.log").Select(File.ReadAllText));

        string StartService() {
            var lockFile = Path.Combine(home, "service.lock");
            // The lock file ends up holding the service's process id, and -d sets the folder the
            // exe is run from.
            Run.Command("mono-service", $"-l:{lockFile} -d:{Run.ProgramFolder} BingDailyImage.exe", home, new Dictionary<string, string> {
                ["MONO_REGISTRY_PATH"] = registry,
                ["MONO_EVENTLOG_TYPE"] = $"local:{Path.Combine(home, "eventlog")}",
            });
            // The lock file can exist before the id is written to it, so the wait also needs the
            // file to be non-empty.
            WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Length > 0);
            return File.ReadAllText(lockFile).Trim();
        }

        void WaitFor(Func<bool> condition) {
            for (var tries = 0; !condition(); tries++) {
                // 600 tries 100 ms apart give each wait about a minute before the test fails.
                Assert.True(tries < 600, "timed out");
                Thread.Sleep(100);
            }
        }

        void WaitForLog(string text) {
            WaitFor(() => Directory.Exists(Path.Combine(home, "eventlog", "Application")) && EventLog.Contains(text));
        }

        [Fact]
        public void ServiceFetchesOnItsFirstTickPausesContinuesAndStops() {
            var folder = Path.Combine(home, "pics");
            Directory.CreateDirectory(folder);
            // An interval of 3600000 ms, one hour, so within the test only the first fetch is
            // expected.
            BingDailyImage.RegistryWriteValues(folder, 3600000, false, BingDailyImage.TextPosition.Bottom);

            var pid = StartService();
            WaitForLog("Work done.");

            // Today and the 14 days before it make the 15 days expected to be checked and saved.
            Assert.Equal(15, Regex.Matches(EventLog, @"Checked for \d{4}-\d\d-\d\d\. Downloading background\.").Count);
            Assert.Equal(15, Directory.GetFiles(folder, "*.png").Length);
            Assert.True(File.Exists(Path.Combine(folder, $"{Run.Today}.png")));
            // Each wait for a log line makes sure one signal took effect before the next signal is
            // sent.
            Run.Command("kill", $"-USR1 {pid}", home);
            WaitForLog("Service event: OnPause(), processing timer stopped.");
            Run.Command("kill", $"-USR2 {pid}", home);
            WaitForLog("Service event: OnContinue(), processing timer started.");
            Run.Command("kill", $"-TERM {pid}", home);
            WaitForLog("Service event: OnStop(). Stopping service.");

            // Running the service work in-process on the now full folder must find every one of
            // the 15 days already present.
            var secondPass = BingDailyImage.RunFromService(folder, false, BingDailyImage.TextPosition.Bottom);
            Assert.Equal(15, Regex.Matches(secondPass, @"Checked for \d{4}-\d\d-\d\d\. Background already exists\.").Count);

            // A day that fails, here the oldest on saving, leaves the days after it to be fetched.
            var oldest = Path.Combine(folder, $"{DateTime.Now.AddDays(-14):yyyy-MM-dd}.png");
            File.Delete(oldest);
            // A folder under the oldest day's file name makes saving that day fail.
            Directory.CreateDirectory(oldest);
            File.Delete(Path.Combine(folder, $"{Run.Today}.png"));
            var thirdPass = BingDailyImage.RunFromService(folder, false, BingDailyImage.TextPosition.Bottom);
            // Of the 15 days, the blocked oldest one and the deleted today are not counted as
            // existing, which leaves 13.
            Assert.Equal(13, Regex.Matches(thirdPass, @"Background already exists\.").Count);
            Assert.True(File.Exists(Path.Combine(folder, $"{Run.Today}.png")));
        }

        [Fact]
        public void ServiceWithoutItsFolderLogsWhyAndFetchesNothing() {
            // The folder is never created, so the service is expected to log why and stop before
            // it checks any day.
            BingDailyImage.RegistryWriteValues(Path.Combine(home, "missing"), 3600000, false, BingDailyImage.TextPosition.Bottom);

            var pid = StartService();
            WaitForLog("Target directory does not exist. Exiting work.");
            Run.Command("kill", $"-TERM {pid}", home);

            Assert.DoesNotContain("Checked for", EventLog);
            Assert.DoesNotContain("Work done.", EventLog);
        }

        [Fact]
        public void RegistrySettingsAreReadBackAndDeleted() {
            // A 1000 ms timeout reads back as 60000, so an interval shorter than a minute is
            // expected to be raised to one minute.
            BingDailyImage.RegistryWriteValues("pics", 1000, true, BingDailyImage.TextPosition.Top);
            Assert.Equal("pics", BingDailyImage.RegistryReadFolder());
            Assert.Equal(60000, BingDailyImage.RegistryReadTimeout());
            Assert.True(BingDailyImage.RegistryReadAddText());
            Assert.Equal(BingDailyImage.TextPosition.Top, BingDailyImage.RegistryReadTextPosition());

            BingDailyImage.RegistryWriteValues("pics", 120000, false, BingDailyImage.TextPosition.Bottom);
            Assert.Equal(120000, BingDailyImage.RegistryReadTimeout());
            Assert.Equal(BingDailyImage.TextPosition.Bottom, BingDailyImage.RegistryReadTextPosition());

            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\request-response.com\bdiwallsvc", true)) {
                // A TextPosition string that names no position is expected to read back as Bottom.
                key.SetValue("TextPosition", "middle");
            }
            Assert.Equal(BingDailyImage.TextPosition.Bottom, BingDailyImage.RegistryReadTextPosition());

            BingDailyImage.RegistryDelete();
            // RegistryDelete is expected to remove the whole parent key, not only the service's
            // own subkey.
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\request-response.com"));
        }
    }
}
