/*
 * Runs two launcher checks: the OS display name equals Environment.OSVersion.VersionString here,
 * and after Program.ConfigureLogger an NLog message reaches PDXpert.log under local application
 * data.
 */
using System;
using System.IO;
using NLog;
using PDXpert.Client;
using Xunit;

namespace PDXpert.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void DisplayNameFallsBackToOSVersionWithoutWmi()
        {
            Assert.Equal(Environment.OSVersion.VersionString, PDXpert.Framework.OperatingSystem.DisplayName);
        }

        [Fact]
        public void ConfiguredLoggerWritesToTheLogFile()
        {
            var marker = Guid.NewGuid().ToString();
            Program.ConfigureLogger();
            LogManager.GetLogger("test").Info(marker);
            // Flushing first ensures a buffered target has written the message before the file is
            // read.
            LogManager.Flush();

            var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDXpert", "Logs", "PDXpert.log");
            Assert.Contains(marker, File.ReadAllText(logFile));
        }
    }
}
