using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using DataContractLibrary;
using Galsavio.Communication.Center.Core.GalsavioLicenseServer;
using Galsavio.Communication.Center.Core.Helper;
using Galsavio.Communication.Center.Core.Messaging.Mediator;
using Galsavio.Communication.Center.Core.Process;
using Xunit;

namespace Galsavio.Tests.Core
{
    public class CoreTests
    {
        class Sink
        {
            public readonly List<string> Received = new List<string>();

            [MediatorMessageSink("LicenseInformationChanged", ParameterType = typeof(string))]
            private void LicenseInformationChangedMessageSink(string info) { Received.Add("license:" + info); }

            [MediatorMessageSink("UIPluginInstalled", ParameterType = typeof(string))]
            private void UIPluginInstalledMessageSink(string plugin) { Received.Add("plugin:" + plugin); }
        }

        [Fact]
        public void MediatorDeliversAMessageToEverySinkRegisteredForItAndNoOther()
        {
            var mediator = new Mediator();
            Sink first = new Sink(), second = new Sink();
            mediator.Register(first);
            mediator.Register(second);

            mediator.NotifyColleagues("LicenseInformationChanged", "Pro_50");
            mediator.NotifyColleagues("StopAllPluginServices", true);

            Assert.Equal(new[] { "license:Pro_50" }, first.Received);
            Assert.Equal(new[] { "license:Pro_50" }, second.Received);
        }

        static string Script(string dir, string body)
        {
            var path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void RunFileProcessRunsTheConfiguredProgramOfEachStageWithItsArguments()
        {
            var dir = TempDir();
            var script = Script(dir, "echo \"$2\" > \"$1.txt\"");
            var process = new RunFileProcess
            {
                Settings = new ServerConfiguration
                {
                    RunFileProcessBeforePath = script, RunFileProcessBeforeTimeout = 10000,
                    RunFileProcessBetweenPath = script, RunFileProcessBetweenTimeout = 10000,
                    RunFileProcessAfterPath = script, RunFileProcessAfterTimeout = 10000
                }
            };
            try
            {
                process.OnRunProcessBefore(null, "before 1");
                process.OnRunProcessBetween(null, "between 2");
                process.OnRunProcessAfter(null, "after 3");

                Assert.Equal("1", File.ReadAllText(Path.Combine(dir, "before.txt")).Trim());
                Assert.Equal("2", File.ReadAllText(Path.Combine(dir, "between.txt")).Trim());
                Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "after.txt")).Trim());
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RunFileProcessKillsAProgramPastItsTimeoutAndRefusesAMissingOne()
        {
            var dir = TempDir();
            var process = new RunFileProcess
            {
                Settings = new ServerConfiguration
                {
                    RunFileProcessBeforePath = Script(dir, "echo $$ > pid.txt\nexec sleep 30"), RunFileProcessBeforeTimeout = 1000,
                    RunFileProcessAfterPath = Path.Combine(dir, "missing.sh"), RunFileProcessAfterTimeout = 1000
                }
            };
            try
            {
                var watch = Stopwatch.StartNew();
                var timeout = Assert.Throws<InvalidOperationException>(() => process.OnRunProcessBefore(null, ""));
                Assert.Contains("did not complete within the timeout", timeout.Message);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
                int pid = int.Parse(File.ReadAllText(Path.Combine(dir, "pid.txt")).Trim());
                Assert.True(System.Threading.SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + pid), 5000));

                var missing = Assert.Throws<InvalidOperationException>(() => process.OnRunProcessAfter(null, ""));
                Assert.Contains("does not exist", missing.Message);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void NetworkHelperBuildsTheProxyFromTheConfiguredProxySettings()
        {
            var config = new ServerConfiguration
            {
                GalsavioLicenseServerProxy = "proxy.lan", GalsavioLicenseServerProxyPort = 3128,
                GalsavioLicenseServerProxyUser = "user", GalsavioLicenseServerProxyPassword = "secret",
                GalsavioLicenseServerProxyDomain = "LAN"
            };
            var proxy = (WebProxy)NetworkHelper.GetProxy(config);
            Assert.Equal(new Uri("http://proxy.lan:3128/"), proxy.Address);
            var credentials = (NetworkCredential)proxy.Credentials;
            Assert.Equal(new[] { "user", "secret", "LAN" }, new[] { credentials.UserName, credentials.Password, credentials.Domain });

            config.GalsavioLicenseServerProxyDomain = null;
            Assert.Equal("", ((NetworkCredential)((WebProxy)NetworkHelper.GetProxy(config)).Credentials).Domain);

            config.GalsavioLicenseServerProxyPassword = null;
            Assert.Null(((WebProxy)NetworkHelper.GetProxy(config)).Credentials);
        }

        [Fact]
        public void LicenseServerClientFailsWithAWebExceptionWhenNothingAnswers()
        {
            Loopback.WithNoLicenseServer(() =>
            {
                using (var client = new GalsavioLicenseServer())
                {
                    // Refused at this machine's port: the client took its address from the setting
                    Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() => client.GetExpireDate("KEY")).Status);
                }
            });
        }
    }
}
