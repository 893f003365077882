using System;
using System.Configuration;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BingDailyImage.Tests {
    /// <summary>
    /// Runs the Bing stand-in, stubs/bing/server.py, at the BingUrl of the tests' App.config while
    /// the tests of the "Bing" collection run.
    /// </summary>
    public class BingStub : IDisposable {
        readonly Process server;

        public static readonly Uri Url = new Uri(ConfigurationManager.AppSettings["BingUrl"]);

        public BingStub() {
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Run.RepoFile("stubs/bing/server.py")}\" {Url.Port}") { UseShellExecute = false });
            for (var tries = 0; ; tries++) {
                try {
                    using (new TcpClient(Url.Host, Url.Port)) {
                        return;
                    }
                } catch (SocketException) when (tries < 50) {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The server is gone already when another one held the port, and that one served.
        /// </summary>
        public void Dispose() {
            if (!server.HasExited) {
                server.Kill();
            }
            server.WaitForExit();
        }
    }

    [CollectionDefinition("Bing")]
    public class BingCollection : ICollectionFixture<BingStub> {
    }
}
