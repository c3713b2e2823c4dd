using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galsavio.Communication.Center.Utility;
using Galsavio.Communication.Center.Utility.Versions;
using Xunit;
using Version = Galsavio.Communication.Center.Utility.Versions.Version;

namespace Galsavio.Tests.Utility
{
    public class UtilityTests
    {
        static string LogTo(LogLevel configured, params LogEventArgs[] messages)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var settings = new LogSettings(Path.Combine(dir, "log.txt"), configured, LogFileSize.MB_2);
            var log = new LogToFile(settings);
            ILogSettings previous = Logger.Instance.GetLogSettings();
            Logger.Instance.SetLogSettings(settings);
            Logger.Instance.Attach(log);
            try
            {
                foreach (var message in messages)
                    Logger.Instance.LogMessage(message);
            }
            finally
            {
                Logger.Instance.Detach(log);
                Logger.Instance.SetLogSettings(previous);
            }
            string text = File.ReadAllText(settings.LogFilePath);
            Directory.Delete(dir, true);
            return text;
        }

        [Fact]
        public void LoggerWritesMessagesAtAndBelowTheConfiguredLevelToTheFile()
        {
            string text = LogTo(LogLevel.Warning, new LogEventArgs(LogLevel.WARNING, "disk low"),
                new LogEventArgs(LogLevel.Error, "disk full", new IOException("no space")), new LogEventArgs(LogLevel.Info, "started"));
            Assert.Contains("disk low", text);
            Assert.Contains("Log Severity - Error: disk full", text);
            Assert.DoesNotContain("no space", text);
            Assert.DoesNotContain("started", text);

            text = LogTo(LogLevel.Error, new LogEventArgs(LogLevel.Warning, "disk low"), new LogEventArgs(LogLevel.Critical, "disk full"));
            Assert.DoesNotContain("disk low", text);
            Assert.Contains("disk full", text);

            // Debug (the client's Verbose) logs everything, with the exception's details
            text = LogTo(LogLevel.Verbose, new LogEventArgs(LogLevel.Info, "started"),
                new LogEventArgs(LogLevel.ERROR, "disk full", new IOException("no space", new InvalidOperationException("inner cause"))));
            Assert.Contains("started", text);
            Assert.Contains("Exception: no space", text);
            Assert.Contains("inner cause", text);
        }

        [Fact]
        public void DownloadHelperReportsProgressAndCompletionForAServedFile()
        {
            int port = Loopback.FreePort();
            byte[] content = Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray();
            var server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    if (context.Request.Url.AbsolutePath == "/update.zip")
                    {
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content, 0, content.Length);
                    }
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            });
            string file = Path.GetTempFileName();
            try
            {
                IUDownloadProgressChangedEventArgs progress = null;
                var received = new ManualResetEvent(false);
                // Progress events are posted and may arrive after completion, so wait for the last one
                IUDownloadCompletedEventArgs completed = Download("http://127.0.0.1:" + port + "/update.zip", file,
                    e => { if (e.BytesReceived == content.Length) { progress = e; received.Set(); } });
                Assert.True(received.WaitOne(30000), "no progress for the whole file");
                Assert.Null(completed.Error);
                Assert.False(completed.Cancelled);
                Assert.Equal(file, completed.SaveFilePath);
                Assert.Equal(content, File.ReadAllBytes(file));
                Assert.Equal(100, progress.ProgressPercentage);
                Assert.Equal(string.Format("{0:0.##} KB / {0:0.##} KB", 300000 / 1024.0), progress.ProgressText);

                completed = Download("http://127.0.0.1:" + port + "/missing.zip", file, e => { });
                Assert.IsType<WebException>(completed.Error);
            }
            finally
            {
                server.Stop();
                File.Delete(file);
            }
        }

        static IUDownloadCompletedEventArgs Download(string url, string file, Action<IUDownloadProgressChangedEventArgs> onProgress)
        {
            IUDownloadCompletedEventArgs completed = null;
            var done = new ManualResetEvent(false);
            using (var helper = new DownloadHelper(url, file))
            {
                helper.OnProgressChanged += (s, e) => onProgress(e);
                helper.OnDownloadCompleted += (s, e) => { completed = e; done.Set(); };
                // Started off the test's synchronization context, so the events come on the pool
                Task.Run(() => helper.StartDownload()).Wait();
                Assert.True(done.WaitOne(30000), "download did not complete");
                Assert.True(helper.IsCompleted);
            }
            return completed;
        }

        [Fact]
        public void VersionsCompareByNumericPartsAndRefuseMismatchedLengths()
        {
            Assert.True(new Version("1.10.0") > new Version("1.9.5"));
            Assert.True(new Version("2.0.1") < new Version("2.1.0"));
            Assert.True(new Version("3.2") == new Version("3.2"));
            Assert.Throws<IncompatibleVersionComparisonException>(() => new Version("1.2") < new Version("1.2.0"));
            Assert.Throws<IncompatibleVersionComparisonException>(() => new Version("1.2.0") > new Version("1.2"));
        }

        [Fact]
        public void CrcIsEqualForTheSameBytesAndDiffersForOtherBytes()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            CRCGenerator first = new CRCGenerator(), second = new CRCGenerator(), other = new CRCGenerator();
            first.Update(data);
            second.Update(data);
            other.Update(Encoding.ASCII.GetBytes("123456780"));
            Assert.Equal(0xCBF43926L, first.Value);
            Assert.Equal(first.Value, second.Value);
            Assert.NotEqual(first.Value, other.Value);
        }

        [Fact]
        public void IsNetworkDriveIsFalseForALocalDisk()
        {
            DriveInfo local = DriveInfo.GetDrives().First(d => d.DriveType == DriveType.Fixed);
            Assert.False(ServerInformation.IsNetworkDrive(local.Name));
        }
    }
}
