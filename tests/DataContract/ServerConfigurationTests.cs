using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using DataContractLibrary;
using Xunit;

namespace Galsavio.Tests.DataContract
{
    public class ServerConfigurationTests : IDisposable
    {
        static readonly string Bin = Path.GetDirectoryName(typeof(ServerConfiguration).Assembly.Location);
        static readonly string ConfigFile = Path.Combine(Bin, "DCS_Config.xml");
        readonly string _dir = Path.Combine(Path.GetTempPath(), "dcs-" + Guid.NewGuid().ToString("N"));

        public ServerConfigurationTests()
        {
            File.Delete(ConfigFile);
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            File.Delete(ConfigFile);
            Directory.Delete(_dir, true);
        }

        // Defaults, with the working folders in a temporary folder.
        ServerConfiguration NewConfig()
        {
            var config = ServerConfigurationManager.CreateServerConfiguration();
            config.ImportPath = Path.Combine(_dir, "Import");
            config.ExportPath = Path.Combine(_dir, "Export");
            config.ClientAutoUpdatePath = Path.Combine(_dir, "AutoUpdate");
            config.FirmwarePath = Path.Combine(_dir, "Firmware");
            config.ClientLogFilesPath = Path.Combine(_dir, "Logs");
            config.LogFilePath = Path.Combine(_dir, "log.txt");
            return config;
        }

        static T AcrossWcf<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public void MissingFileGivesDefaultsThatAreSavedAndReadBack()
        {
            var config = ServerConfigurationManager.CreateServerConfiguration();
            Assert.Equal("USB", config.CommunicationType);
            Assert.Equal(8221, config.ServerPort);
            Assert.Equal("Error", config.LogLevel);
            Assert.Equal("MB_2", config.LogFileSize);
            Assert.False(config.IsDirty);

            config = NewConfig();
            config.ServerPort = 9000;
            config.RegisteredRunProcessBeforeListeners.Add(new RegisteredListener { ListenerName = "Plugin", Action = "Run" });
            Assert.True(config.IsDirty);
            config.Save();
            Assert.False(config.IsDirty);

            var read = ServerConfigurationManager.CreateServerConfiguration();
            Assert.False(read.IsDirty);
            Assert.Equal(9000, read.ServerPort);
            Assert.Equal(config.ImportPath, read.ImportPath);
            Assert.Equal("Run", read.RegisteredRunProcessBeforeListeners.Single().Action);
            Assert.Empty(read.ValidationErrors);
            Assert.True(Directory.Exists(read.ImportPath));
        }

        [Fact]
        public void InvalidFieldsAreCorrectedListedAndCrossWcf()
        {
            var config = NewConfig();
            config.ServerPort = -1;
            config.LogLevel = "Loud";
            config.Save();

            var read = ServerConfigurationManager.CreateServerConfiguration();
            Assert.Equal(8221, read.ServerPort);
            Assert.Equal("Error", read.LogLevel);
            Assert.Equal(new[] { "TCP / IP Settings", "Log Settings" }, read.ValidationErrors.Select(x => (string)x.Key));

            var sent = AcrossWcf(read);
            Assert.Equal(2, sent.ValidationErrors.Count);
            Assert.Equal(read.ImportPath, sent.ImportPath);

            // A file chosen for import is refused rather than corrected.
            Assert.Throws<ArgumentException>(() => ServerConfigurationManager.LoadConfiguration(ConfigFile));
        }

        [Fact]
        public void ExportedSettingsAreImported()
        {
            var source = NewConfig();
            source.CommunicationType = "WIFI";
            source.OverwriteImportedFiles = true;
            source.UseParameterForExportFiles = true;
            string file = Path.Combine(_dir, "export.xml");
            ServerConfigurationManager.ExportSettings(source, file);

            var loaded = ServerConfigurationManager.LoadConfiguration(file);
            var target = NewConfig();
            bool notified = false;
            target.PropertyChanged += (s, e) => notified |= e.PropertyName == "UseParameterForExportFiles";
            target.Import(loaded, updateCommunication: false);
            Assert.True(target.OverwriteFiles);
            Assert.False(target.AppendImportedFiles);
            Assert.True(target.UseParameterForExportFiles);
            Assert.True(notified);
            Assert.Equal("USB", target.CommunicationType);

            target.Import(loaded);
            Assert.Equal("WIFI", target.CommunicationType);
            target.AppendImportedFiles = true;
            Assert.False(target.OverwriteFiles);
        }

        [Fact]
        public void RestoreDropsUnsavedEdits()
        {
            var config = NewConfig();
            config.Save();
            config.ServerPort = 1234;
            config.DeleteAfterTransfer = true;

            config.Restore();
            Assert.Equal(8221, config.ServerPort);
            Assert.False(config.DeleteAfterTransfer);
            Assert.False(config.IsDirty);
        }

        [Fact]
        public void CurrentStatusIsWrittenAndReadBack()
        {
            string file = Path.Combine(Bin, "CurrentStatus.xml");
            FieldInfo instance = typeof(CurrentStatus).GetField("_currentStatus", BindingFlags.Static | BindingFlags.NonPublic);
            try
            {
                instance.SetValue(null, null);
                File.Delete(file);
                CurrentStatus.Instance.Width = 640;
                CurrentStatus.Instance.LastUpdateCheck = "Checked";

                instance.SetValue(null, null);
                Assert.Equal(640, CurrentStatus.Instance.Width);
                Assert.Equal("Checked", CurrentStatus.Instance.LastUpdateCheck);
                Assert.Equal(-1, CurrentStatus.Instance.Height);
            }
            finally
            {
                instance.SetValue(null, null);
                File.Delete(file);
            }
        }
    }
}
