/*
 * Checks that FirstRun.RunAsync deletes the FirstRun marker next to its assembly, whether its
 * report reaches a listener posing as proxy or the proxy port is closed. The proxy is swapped
 * process-wide, and Dispose puts the original back.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PDXpert.Tests
{
    [Collection("Server")]
    public class FirstRunTests : IDisposable
    {
        private static readonly string Marker = Path.Combine(Path.GetDirectoryName(typeof(FirstRun).Assembly.Location), "FirstRun");
        private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;

        public void Dispose() => WebRequest.DefaultWebProxy = proxy;

        private static void Run(int proxyPort)
        {
            File.WriteAllText(Marker, "");
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxyPort);
            // The call is not awaited; the marker check polls for the outcome instead.
            FirstRun.RunAsync();
        }

        private static void AssertMarkerGone()
        {
            // Polls for up to 300 × 100 ms, that is 30 seconds, before asserting.
            for (int i = 0; i < 300 && File.Exists(Marker); i++) Thread.Sleep(100);
            Assert.False(File.Exists(Marker));
        }

        /// <summary>
        /// The report goes over HTTPS, so all a proxy sees of it is the tunnel to the report server.
        /// </summary>
        [Fact]
        public void FirstRunIsReportedThroughATlsTunnelAndTheMarkerDeleted()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Run(((IPEndPoint)listener.LocalEndpoint).Port);
            // The listener never answers, so only the tunnel's request line is read.
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(TimeSpan.FromSeconds(30)), "nothing was reported");
            using (var reader = new StreamReader(accept.Result.GetStream()))
                Assert.Equal("CONNECT installs.example:443 HTTP/1.1", reader.ReadLine());
            listener.Stop();
            AssertMarkerGone();
        }

        [Fact]
        public void FailedReportStillDeletesTheMarker()
        {
            Run(Server.FreePort());
            AssertMarkerGone();
        }
    }
}
