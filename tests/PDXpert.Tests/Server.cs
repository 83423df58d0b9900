/*
 * Blocks until the child process's first output line says it listens, so callers can sign in right
 * away. FreePort is also used on its own to get a port that nothing listens on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace PDXpert.Tests
{
    /// <summary>
    /// Runs the stand-in server of stubs/LoginServer on a free port until disposed.
    /// </summary>
    sealed class Server : IDisposable
    {
        private readonly Process process;

        public Server(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LoginServer.exe");
            // Each argument is quoted so that values with spaces, such as temporary paths, stay
            // whole.
            var arguments = new[] { "--port", Port.ToString() }.Concat(args).Select(a => "\"" + a + "\"");
            process = Process.Start(new ProcessStartInfo(exe, string.Join(" ", arguments))
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            var line = process.StandardOutput.ReadLineAsync();
            Assert.True(line.Wait(TimeSpan.FromSeconds(30)), "the server printed nothing");
            Assert.StartsWith("Listening", line.Result);
        }

        /// <summary>
        /// The initializer runs before the constructor body, so the port is already set when the
        /// arguments are built.
        /// </summary>
        public int Port { get; } = FreePort();

        public static int FreePort()
        {
            // Port 0 lets the OS choose a port; the listener is stopped again so the caller can
            // use that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
