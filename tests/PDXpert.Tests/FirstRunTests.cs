using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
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

        private static void RunAndWaitForMarkerGone(int proxyPort)
        {
            File.WriteAllText(Marker, "");
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + proxyPort);
            FirstRun.RunAsync();
            for (int i = 0; i < 300 && File.Exists(Marker); i++) Thread.Sleep(100);
            Assert.False(File.Exists(Marker));
        }

        [Fact]
        public void FirstRunIsReportedAndTheMarkerDeleted()
        {
            using (var server = new Server())
            {
                RunAndWaitForMarkerGone(server.Port);

                var fields = new List<string>();
                while (!fields.Contains("FileName=Client")) fields.Add(server.ReadLine());
                Assert.Contains("ProductVersion=" + typeof(FirstRun).Assembly.GetName().Version, fields);
                Assert.Contains("MachineName=" + Environment.MachineName, fields);
                Assert.Contains("UserName=" + Environment.UserName, fields);
            }
        }

        [Fact]
        public void FailedReportStillDeletesTheMarker()
        {
            RunAndWaitForMarkerGone(Server.FreePort());
        }
    }
}
