using System;
using System.IO;
using System.Net;
using Galsavio.Communication.Center.Core.Plugin;
using Galsavio.Communication.Center.License;
using Xunit;

namespace Galsavio.Tests.License
{
    // Every test starts behind the licence checks: entitlements are handed to the handler in memory,
    // no record granting a licence is written and no key is made.
    public class LicenseTests : IDisposable
    {
        class Plugin : IPlugin
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string Version { get; set; }
            public string UniquePluginGuid { get; set; }
            public string EncryptedModuleId { get; set; }
        }

        static readonly string PluginFile = Path.Combine(
            Path.GetDirectoryName(typeof(PluginLicenseHandler).Assembly.Location), "PluginLicense.dbf");
        readonly PluginLicenseHandler _handler = new PluginLicenseHandler("M1", "K1", false);

        public void Dispose()
        {
            _handler.AvailablePluginInformations.Clear();
            _handler.InstalledPlugins.Clear();
            File.Delete(PluginFile);
        }

        static AvailablePluginInformation Available(bool licensed) => new AvailablePluginInformation
        {
            MachineId = "M1", LicenseKey = "K1", DecryptedModuleId = "MOD1", PluginName = "Scanner",
            PluginDescription = "Scans", PluginVersion = "2.1.0.0", HasLicenseToPlugin = licensed
        };

        static InstalledPluginInformation Installed() => new InstalledPluginInformation
        {
            MachineId = "M1", LicenseKey = "K1", UniquePluginGuid = "G1", DecryptedModuleId = "MOD1",
            InstallationPath = typeof(PluginLicenseHandler).Assembly.Location, PluginName = "Scanner",
            ServiceUniquePluginGuid = "", ServiceControllerName = "", PluginDescription = "Scans",
            IsPluginEnabled = true, HasError = true, ErrorDescription = "No License to plugin"
        };

        [Fact]
        public void PluginRecordsSurviveTheirLineFormats()
        {
            var a = AvailablePluginInformation.ParseEncryptedLineToObject(Available(false).CreateEncryptedLineToPluginFile());
            Assert.Equal(new object[] { "M1", "K1", "MOD1", "Scanner", "Scans", "2.1.0.0", false, false, false },
                new object[] { a.MachineId, a.LicenseKey, a.DecryptedModuleId, a.PluginName, a.PluginDescription,
                    a.PluginVersion, a.HasLicenseToPlugin, a.IsPluginInstalled, a.IsGalsavioStandardPlugin });

            var i = InstalledPluginInformation.ParseEncryptedLineToObject(Installed().CreateEncryptedLineToPluginFile());
            Assert.Equal(new object[] { "M1", "K1", "G1", "MOD1", typeof(PluginLicenseHandler).Assembly.Location, true, true, "No License to plugin" },
                new object[] { i.MachineId, i.LicenseKey, i.UniquePluginGuid, i.DecryptedModuleId, i.InstallationPath,
                    i.IsPluginEnabled, i.HasError, i.ErrorDescription });
            // The version is read from the installed assembly, not from the line.
            Assert.Equal(typeof(PluginLicenseHandler).Assembly.GetName().Version.ToString(), i.PluginVersion);
        }

        [Fact]
        public void OptionalFieldsOfOlderLinesTakeTheirDefaults()
        {
            var a = AvailablePluginInformation.ParseEncryptedLineToObject(PluginEncryptDecrypt.Encrypt(
                "PluginInformation|MachineId=M1|LicenseKey=K1|PluginName=P|PluginId=MOD1|PluginDescription=D|" +
                "IsGalsavioStandardPlugin=True|HasLicensetoPlugin=False|IsAvailableForDownload=True"));
            Assert.Equal("1.0.0.0", a.PluginVersion);
            Assert.False(a.IsPluginInstalled);
            Assert.True(a.IsGalsavioStandardPlugin);

            var i = InstalledPluginInformation.ParseEncryptedLineToObject(PluginEncryptDecrypt.Encrypt(
                "InstalledPlugin|MachineId=M1|LicenseKey=K1|UniquePluginGuid=G1|Path=" + typeof(PluginLicenseHandler).Assembly.Location +
                "|PluginName=P|DecryptedModuleId=MOD1|IsWindowsService=False|AssociatedServiceUniquePluginGuid=|" +
                "AssociatedServiceControllerName=|IsPluginEnabled=True|PluginDescription=D|IsAssociatedWithWindowsService=False"));
            Assert.False(i.HasError);
            Assert.Equal("", i.ErrorDescription);
        }

        [Fact]
        public void InstallPluginIsRefusedWithoutLicenceAndForAPluginAlreadyInstalled()
        {
            var plugin = new Plugin { Name = "Scanner", UniquePluginGuid = "G1", EncryptedModuleId = EncryptDecrypt.Encrypt("MOD1") };
            _handler.AvailablePluginInformations.Add(Available(false));
            var e = Assert.Throws<InvalidOperationException>(() => _handler.InstallPlugin("M1", "K1", "x.dll", plugin));
            Assert.Contains("does not support this plugin", e.Message);

            _handler.AvailablePluginInformations[0].HasLicenseToPlugin = true;
            _handler.InstalledPlugins.Add(Installed());
            e = Assert.Throws<InvalidOperationException>(() => _handler.InstallPlugin("M1", "K1", "x.dll", plugin));
            Assert.Contains("same plugin twice", e.Message);

            Assert.Single(_handler.InstalledPlugins);
            Assert.False(File.Exists(PluginFile));
        }

        [Fact]
        public void PluginLicenceStateIsClearedWhenThePluginFileCannotBeRead()
        {
            _handler.AvailablePluginInformations.Add(Available(false));
            _handler.InstalledPlugins.Add(Installed());
            Assert.True(PluginLicenseHandler.HasPluginInstalled);
            File.WriteAllText(PluginFile, "#corrupt record#\r\n");

            Assert.Throws<InvalidCastException>(() => _handler.InitializePluginLicenses());
            Assert.Empty(_handler.AvailablePluginInformations);
            Assert.Empty(_handler.InstalledPlugins);
            Assert.False(PluginLicenseHandler.HasPluginInstalled);
        }

        [Fact]
        public void LocalPluginListStaysAsItIsWhenTheLicenceServerRefuses()
        {
            var local = Available(false);
            _handler.AvailablePluginInformations.Add(local);
            Loopback.WithNoLicenseServer(() =>
                Assert.Throws<WebException>(() => _handler.GetPluginInformationFromServer(null, "M1", "K1")));
            Assert.Same(local, Assert.Single(_handler.AvailablePluginInformations));
            Assert.Equal("Scanner", local.PluginName);
            Assert.False(File.Exists(PluginFile));
        }
    }
}
