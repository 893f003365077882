using System.Diagnostics;
using System.IO;

namespace BingDailyImage.Tests {
    /// <summary>
    /// Starts the built program under Mono, as a user does, and returns what it printed.
    /// </summary>
    static class Run {
        public static string Exe => typeof(BingDailyImage).Assembly.Location;

        public static string Program(string arguments, string workingDirectory = null) {
            var start = new ProcessStartInfo("mono", $"\"{Exe}\" {arguments}") {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(Exe),
            };
            using (var process = Process.Start(start)) {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
