using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using AutoUpdateDLL;
using Xunit;

namespace Galsavio.Tests.AutoUpdate
{
    public class AutoUpdateTests
    {
        [Fact]
        public void UnzipExtractsFoldersAndOverwritesOnlyWhenAsked()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string zip = folder + ".zip";
            try
            {
                using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
                {
                    foreach (string name in new[] { "Updater.exe", "Plugins/Plugin.dll" })
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                            writer.Write("new " + name);
                }
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Updater.exe"), "old");

                Assert.Throws<IOException>(() => ZipLibrary.ZipLibrary.Unzip(zip, folder, false));
                Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "Updater.exe")));

                ZipLibrary.ZipLibrary.Unzip(zip, folder, true);
                Assert.Equal("new Updater.exe", File.ReadAllText(Path.Combine(folder, "Updater.exe")));
                Assert.Equal("new Plugins/Plugin.dll", File.ReadAllText(Path.Combine(folder, "Plugins", "Plugin.dll")));
            }
            finally
            {
                File.Delete(zip);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>Runs action with the update web service's setting pointing at this machine's port</summary>
        static void WithServiceAt(int port, Action action)
        {
            var settings = (ApplicationSettingsBase)typeof(AutoUpdateManager).Assembly
                .GetType("AutoUpdateDLL.Properties.Settings").GetProperty("Default").GetValue(null, null);
            const string urlSetting = "AutoUpdateDLL_com_galsavio_www_GalsavioLicenseServer";
            object url = settings[urlSetting];
            settings[urlSetting] = "http://127.0.0.1:" + port + "/licenseserver.asmx";
            try
            {
                action();
            }
            finally
            {
                settings[urlSetting] = url;
            }
        }

        [Fact]
        public void WhenNothingAnswersTheCheckCouldNotReachAndTheDownloadThrowsArgumentException()
        {
            WithServiceAt(Loopback.FreePort(), () =>
            {
                AutoUpdateResult result = AutoUpdateManager.CheckAutoUpdate(null, "KEY", "MACHINE", "1.0.0.0", true, null);

                Assert.True(result.CouldNotReachDestination);
                Assert.False(result.NewVersionExists);
                Assert.False(result.IsLicenseExpired);
                Assert.Throws<ArgumentException>(() => new AutoUpdateManager().HandleDownloadUpdate(null, "KEY", "MACHINE", "1.0.0.0", "Update.zip"));
            });
        }

        [Fact]
        public void CheckAutoUpdateAnswersIsLicenseExpiredForAPastExpiryDateAndKeepsTheVersionWhenNoneIsNewer()
        {
            int port = Loopback.FreePort();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                // Answers the next request with the given response element
                Action<string> answer = element => server.BeginGetContext(asyncResult =>
                {
                    HttpListenerResponse response = server.EndGetContext(asyncResult).Response;
                    byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                        element + "</soap:Body></soap:Envelope>");
                    response.ContentType = "text/xml; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }, null);

                WithServiceAt(port, () =>
                {
                    answer("<GetExpireDateResponse xmlns=\"GalsavioLicenseServer\"><GetExpireDateResult>01-01-2020</GetExpireDateResult></GetExpireDateResponse>");
                    AutoUpdateResult result = AutoUpdateManager.CheckAutoUpdate(null, "KEY", "MACHINE", "1.0.0.0", true, null);

                    Assert.True(result.IsLicenseExpired);
                    Assert.False(result.CouldNotReachDestination);
                    Assert.False(result.NewVersionExists);

                    // No manifest: no newer program version, and the result keeps the version checked.
                    answer("<GetManifestFileResponse xmlns=\"GalsavioLicenseServer\" />");
                    result = AutoUpdateManager.CheckAutoUpdate(null, "KEY", "MACHINE", "1.0.0.0", false, null);

                    Assert.False(result.NewVersionExists);
                    Assert.False(result.CouldNotReachDestination);
                    Assert.Equal("1.0.0.0", result.Version);
                });
            }
        }

        [Fact]
        public void ForceUpdateUtilityRaisesOnTheFileOnlyWhileListening()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ForceUpdate.dat");
            var received = new AutoResetEvent(false);
            using (var utility = new ForceUpdateUtility())
            {
                utility.ForceUpdateReceived += (sender, e) => received.Set();
                try
                {
                    utility.StartListener();
                    File.WriteAllText(file, "");
                    Assert.True(received.WaitOne(5000));
                    Assert.False(File.Exists(file));

                    utility.StopListener();
                    File.WriteAllText(file, "");
                    Assert.False(received.WaitOne(2500));
                }
                finally
                {
                    File.Delete(file);
                }
            }
        }
    }
}
