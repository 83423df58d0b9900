/*
 * Drives LoginVM end to end against a LoginServer process started inside each test, checking what
 * the window ends up with. On success that is the startup data, the unpacked app and the saved
 * settings; on failure it is the message and an open window. Each test instance gets its own
 * temporary folder, used as both settings location and app base directory, and deletes it when
 * disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PDXpert.Client;
using PDXpert.Properties;
using PDXpert.Windows.ViewModels;
using Xunit;

namespace PDXpert.Tests
{
    /// <summary>
    /// xUnit runs a collection's tests one at a time; FirstRunTests shares this one and swaps the
    /// process-wide WebRequest.DefaultWebProxy, which WebClient uses by default.
    /// </summary>
    [Collection("Server")]
    public class SignInTests : IDisposable
    {
        /// <summary>
        /// Taken as the client version that sign-in compares the server's version against.
        /// </summary>
        private static readonly string OwnVersion = typeof(LoginVM).Assembly.GetName().Version.ToString();
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private string SettingsFile => Path.Combine(dir, "settings.xml");
        /// <summary>
        /// Creating the folder on each read ensures the server always has a folder to zip, even an
        /// empty one.
        /// </summary>
        private string App => Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
        /// <summary>
        /// Kept as a field so it can be checked after SignIn returns; xUnit builds a new instance
        /// per test, so it starts false.
        /// </summary>
        private bool closed;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Drives the view model as the login window does, and waits until it closes or takes input
        /// again.
        /// </summary>
        private LoginVM SignIn(int port, string user, string password, bool resetSettings = false)
        {
            // The leading space is kept on purpose: the success test expects the saved server name
            // without it. Encryption is off because the server listens on http only.
            var vm = new LoginVM(SettingsFile, dir)
            {
                Server = " 127.0.0.1:" + port, UserName = user, Password = password, Encryption = false,
                ResetSettings = resetSettings
            };
            var done = new ManualResetEventSlim();
            vm.Closed += (s, e) => { closed = true; done.Set(); };
            // A failed sign-in hands input back, which ends the wait as a close does; without
            // either, the 30-second wait fails the test.
            vm.PropertyChanged += (s, e) => { if (vm.AcceptsInput) done.Set(); };
            vm.Login();
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            return vm;
        }

        [Fact]
        public void UsersSignInAndGetTheAppTheServerHandsOut()
        {
            File.WriteAllText(Path.Combine(App, "Client.exe.config"), "<configuration />");
            // The own version gives IsNewVersion false, and "99.0" true, unpacking under
            // Apps\99.0.
            foreach (var (user, version, isNewVersion) in new[] { ("Admin", OwnVersion, false), ("bob", "99.0", true) })
            {
                using (var server = new Server("--user", "Admin:secret", "--user", "bob:secret", "--version", version,
                    "--app", App, "--entry-assembly", "Client.exe", "--entry-type", "Client.App",
                    "--entry-method", "Start", "--reentry-method", "Reenter"))
                {
                    var vm = SignIn(server.Port, user, "secret");

                    Assert.True(closed);
                    Assert.True(vm.DialogResult);
                    var data = vm.StartupInfoData;
                    Assert.Equal(isNewVersion, data.IsNewVersion);
                    Assert.Equal(new[] { "Client.exe", "Client.App", "Start", "Reenter" },
                        new[] { data.Token.EntryAssemblyName, data.Token.EntryTypeFullName, data.Token.EntryMethod, data.Token.ReentryMethod });
                    Assert.Equal(Path.Combine(dir, "Apps", version), Program.BinPath);
                    Assert.True(File.Exists(Path.Combine(Program.BinPath, "Client.exe.config")));
                    var settings = PDXpertClientSettings.Load(SettingsFile);
                    Assert.Equal((user, "127.0.0.1:" + server.Port, false), (settings.UserName, settings.ServerName, settings.Encrypt));
                    // Round-trips the data through its string form; Token has no equality, so the
                    // serialized forms are compared.
                    var copy = LoginService.StartupInfoData.Deserialize(data.Serialize());
                    Assert.Equal(data.Token.Serialize(), copy.Token.Serialize());
                    Assert.Equal(user, copy.Request.UserName);
                }
            }
        }

        [Fact]
        public void WrongPasswordShowsTheServersTextWithoutThePhrase()
        {
            using (var server = new Server("--user", "bob:secret"))
            {
                var vm = SignIn(server.Port, "bob", "wrong");

                // The server's text continues after the user name, but only its first sentence is
                // expected.
                Assert.Equal("Login failed for user 'bob'.", vm.Message);
                Assert.False(closed);
                Assert.True(vm.AcceptsInput);
                Assert.False(File.Exists(SettingsFile));
            }
        }

        [Fact]
        public void SignInWaitsForAStartingServer()
        {
            using (var server = new Server("--user", "bob:secret", "--app", App, "--starting", "2"))
            {
                var watch = Stopwatch.StartNew();
                var vm = SignIn(server.Port, "bob", "secret");

                Assert.True(closed);
                Assert.NotNull(vm.StartupInfoData);
                // The server counts its 2 seconds from its own start, part of which passes before
                // SignIn, so only 1 second is required.
                Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1));
            }
        }

        [Fact]
        public void NoAnswerSaysTheServerIsNotResponding()
        {
            var vm = SignIn(Server.FreePort(), "bob", "secret");

            Assert.Equal(Resources.LoginForm_ServerNotResponding, vm.Message);
            Assert.False(closed);
        }

        [Fact]
        public void AnOlderServerIsRefused()
        {
            using (var server = new Server("--user", "bob:secret", "--version", "0.9"))
            {
                var vm = SignIn(server.Port, "bob", "secret");

                // The message names the server's version first, then the client's.
                Assert.Equal(string.Format(Resources.VersionMismatch_OldServer, "0.9", OwnVersion), vm.Message);
                Assert.False(closed);
            }
        }

        [Fact]
        public async Task ResetSettingsRestoresTheDefaults()
        {
            var stored = PDXpertClientSettings.Load(SettingsFile);
            stored.ExportPath = dir;
            await stored.SaveAsync(SettingsFile);

            using (var server = new Server("--user", "bob:secret", "--app", App))
            {
                SignIn(server.Port, "bob", "secret", resetSettings: true);
            }

            Assert.True(closed);
            // After the reset, ExportPath is back to its default, the Personal folder, instead of
            // the folder saved above.
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), PDXpertClientSettings.Load(SettingsFile).ExportPath);
        }
    }
}
