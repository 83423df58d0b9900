/*
 * Loads and saves PDXpertClientSettings through a temporary file unique to each test instance and
 * deleted on dispose. The tests pin the defaults, values kept through a save, unknown elements
 * preserved by the save, and reading from the old namespace.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PDXpert.Tests
{
    public class SettingsTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        /// <summary>
        /// File.Delete doesn't throw when a test never wrote the file.
        /// </summary>
        public void Dispose() => File.Delete(file);

        [Fact]
        public void MissingFileLoadsTheDefaults()
        {
            var settings = PDXpertClientSettings.Load(file);

            Assert.Equal(("Admin", "localhost", "en-US", true, true),
                (settings.UserName, settings.ServerName, settings.Culture, settings.Encrypt, settings.AutomaticallySendErrorNotice));
        }

        [Fact]
        public async Task SaveKeepsValuesAndUnknownElements()
        {
            // Theme stands for an element the class doesn't read; it must survive the save.
            File.WriteAllText(file, "<PDXpertClientSettings xmlns=\"http://tempuri.org/PDXpert\"><ServerName>srv:8080</ServerName>" +
                "<UserName>bob</UserName><Theme>Dark</Theme></PDXpertClientSettings>");
            var settings = PDXpertClientSettings.Load(file);
            settings.ExportPath = "exports";
            await settings.SaveAsync(file);

            var loaded = PDXpertClientSettings.Load(file);
            // Encrypt is absent from the file and comes back false, unlike the true that a missing
            // file gives.
            Assert.Equal(("bob", "srv:8080", "exports", false), (loaded.UserName, loaded.ServerName, loaded.ExportPath, loaded.Encrypt));
            Assert.Contains("<Theme>Dark</Theme>", File.ReadAllText(file));
        }

        [Fact]
        public void OldNamespaceLoads()
        {
            // This is the data contract namespace of PDXpert.DataModel.
            File.WriteAllText(file, "<PDXpertClientSettings xmlns=\"http://schemas.datacontract.org/2004/07/PDXpert.DataModel\">" +
                "<ServerName>old</ServerName></PDXpertClientSettings>");

            Assert.Equal("old", PDXpertClientSettings.Load(file).ServerName);
        }
    }
}
