using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BingDailyImage.Tests {
    /// <summary>
    /// Starts the built program under Mono, as a user does, from a folder of its own whose config
    /// is the tests' App.config, so that it fetches from the Bing stand-in.
    /// </summary>
    static class Run {
        static readonly Lazy<string> programFolder = new Lazy<string>(() => {
            var folder = NewFolder();
            var built = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(built, "BingDailyImage.exe"), Path.Combine(folder, "BingDailyImage.exe"));
            File.Copy(Path.Combine(built, "Newtonsoft.Json.dll"), Path.Combine(folder, "Newtonsoft.Json.dll"));
            File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, Path.Combine(folder, "BingDailyImage.exe.config"));
            return folder;
        });

        public static string ProgramFolder => programFolder.Value;

        /// <summary>
        /// Mono's store for HKEY_LOCAL_MACHINE, here and in the programs that the tests start, so
        /// that the tests leave the machine's own store alone.
        /// </summary>
        static readonly Lazy<string> machineRegistry = new Lazy<string>(() => {
            var folder = NewFolder();
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
            return folder;
        });

        public static string MachineRegistry => machineRegistry.Value;

        public static string Today => DateTime.Now.ToString("yyyy-MM-dd");

        public static string NewFolder() {
            var folder = Path.Combine(Path.GetTempPath(), "bdi-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string RepoFile(string path) {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return Path.Combine(folder, path);
        }

        /// <summary>
        /// Runs the program in home, which is also its HOME, and returns what it printed.
        /// </summary>
        public static string Program(string arguments, string home, IDictionary<string, string> environment = null) {
            return Command("mono", $"\"{Path.Combine(ProgramFolder, "BingDailyImage.exe")}\" {arguments}", home, environment);
        }

        public static string Command(string file, string arguments, string home, IDictionary<string, string> environment = null) {
            var start = new ProcessStartInfo(file, arguments) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = home,
            };
            start.EnvironmentVariables["HOME"] = home;
            foreach (var variable in environment ?? new Dictionary<string, string>()) {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (var process = Process.Start(start)) {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
