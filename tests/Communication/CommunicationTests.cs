using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Communication;
using DataContractLibrary;
using Galsavio.Communication.Center.Core.GalsavioLicenseServer;
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.Core.Process.RunProcessObserver;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.SerialEngine;
using Xunit;

namespace Galsavio.Tests.Terminals
{
    /// <summary>A terminal on 127.0.0.1 speaking the WiFi protocol to a server-side AsyncWIFIClient.</summary>
    sealed class FakeTerminal : IDisposable
    {
        readonly TcpClient _tcp = new TcpClient();
        readonly NetworkStream _stream;
        internal readonly AsyncWIFIClient Client;
        internal readonly ManualResetEvent Finished = new ManualResetEvent(false);

        internal FakeTerminal(ServerConfiguration config, bool allowedToCommunicate)
        {
            // WIFIClientHandler.OnAccept's work: an accepted socket becomes an AsyncWIFIClient.
            var listener = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            listener.Listen(1);
            _tcp.Connect((IPEndPoint)listener.LocalEndPoint);
            Client = new AsyncWIFIClient(config, ConnectionHandler.ServerFileHandler, listener.Accept(), allowedToCommunicate);
            listener.Close();
            Client.Finish += (s, e) => Finished.Set();
            _stream = _tcp.GetStream();
            _stream.ReadTimeout = 15000;
            Client.RunConnection();
        }

        internal void Send(string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Sends a command and reads until the given number of replies (each ends in END) came.</summary>
        internal string Talk(string command, int replies = 1)
        {
            Send(command);
            string text = "";
            while (Regex.Matches(text, "END").Count < replies)
            {
                text += Read(4096);
            }
            return text;
        }

        internal string Read(int count)
        {
            var buffer = new byte[count];
            int read = _stream.Read(buffer, 0, count);
            if (read == 0) throw new IOException("The server closed the connection");
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        internal string ReadFile(int length)
        {
            string text = "";
            while (text.Length < length) text += Read(length - text.Length);
            return text;
        }

        public void Dispose()
        {
            _tcp.Close();
            Client.Dispose();
        }
    }

    /// <summary>The service's run-process steps: here each step only runs what the test gives it.</summary>
    sealed class ProcessSteps : IRunProcessObservable
    {
        internal Action Running = () => { };
        public Dictionary<string, IRunProcessListener> AttachedProcessListeners { get { return null; } }
        public void AttachRunProcessProcessListener(IRunProcessListener listener) { }
        public void DetachRunProcessProcessListener(IRunProcessListener listener) { }
        public void HandleRunProcess(ProcessListenerType typeToRun, ServerConfiguration settings, string importParameterValue, string exportParameterValue) { Running(); }
    }

    public class CommunicationTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "comm-" + Guid.NewGuid().ToString("N"));
        readonly ServerConfiguration _config;
        ConnectionHandler _handler;

        public CommunicationTests()
        {
            foreach (string name in new[] { "import", "export", "update", "firmware", "logs" })
                Directory.CreateDirectory(Dir(name));
            _config = new ServerConfiguration
            {
                ImportPath = Dir("import"), ExportPath = Dir("export"), ClientAutoUpdatePath = Dir("update"),
                FirmwarePath = Dir("firmware"), ClientLogFilesPath = Dir("logs"), LogLevel = "Debug",
                ReceiveClientLogFiles = true, DeleteGlobalUploadedFiles = true
            };
        }

        string Dir(string name) { return Path.Combine(_root, name); }

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition() && DateTime.Now < end) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>The server as it runs after its licence checks: the licence information is handed in memory.</summary>
        ServerFileHandler Start()
        {
            var info = (UserActivationInfo)Activator.CreateInstance(typeof(UserActivationInfo), true);
            typeof(UserActivationInfo).GetProperty("LicenseType").SetValue(info, LicenseType.Pro_Edition);
            _handler = new ConnectionHandler("PRO", _config, info);
            return ConnectionHandler.ServerFileHandler;
        }

        /// <summary>The terminal seats read from the licence, in memory: the given serials hold a seat, no more are free.</summary>
        static void Seats(params string[] serials)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            Type type = typeof(HandleClientSerialNumbers);
            var list = (List<ClientLicenseObject>)type.GetField("_terminalSerialNumbers", flags).GetValue(null);
            list.Clear();
            list.AddRange(serials.Select(x => new ClientLicenseObject { SerialNumber = x }));
            type.GetField("_hasFoundMaxWIFIClients", flags).SetValue(null, serials.Length > 0);
        }

        public void Dispose()
        {
            Seats();
            if (_handler != null) _handler.Dispose();
            Directory.Delete(_root, true);
        }

        [Fact]
        public void WifiSessionRunsTheTerminalProtocol()
        {
            Write(Path.Combine(Dir("export"), "a.txt"), "hello");
            Write(Path.Combine(Dir("import"), "b.txt"), "old");
            Write(Path.Combine(Dir("import"), "d.xml"), "<?xml version=\"1.0\"?><Data><A>1</A></Data>");
            Write(Path.Combine(Dir("update"), "App", "01.00.00.01", "app.exe"), "new");
            Write(Path.Combine(Dir("firmware"), "Datalogic", "Skorpio", "1.20.00.00000001", "fw.bin"), "fw");
            Write(Path.Combine(Dir("firmware"), "Datalogic", "Skorpio", "1.08.00.00000001", "old.bin"), "old");
            Start();
            Seats("T1");
            using (var terminal = new FakeTerminal(_config, true))
            {
                Assert.Equal("DCS_REPLY|SN_OK||END", terminal.Talk("DCC_CMD|CLIENT_VALIDATING_V3|T1|App|END"));
                Assert.Equal("DCS_REPLY|PARM_OK|SUPPORTS_CLIENT_VERSION_TRUE|END", terminal.Talk("DCC_CMD|PARM|SUPPORTS_CLIENT_VERSION|END"));
                Assert.StartsWith("DCS_REPLY|LIST|a.txt,5,", terminal.Talk("DCC_CMD|FileList|EMPTY_FILES_OK|END"));
                Assert.Equal("DCS_REPLY|GET_FILE_OK||END", terminal.Talk("DCC_CMD|GET|a.txt|END"));
                Assert.Equal("DCS_ERROR|FILE_NOT_EXIST||END", terminal.Talk("DCC_CMD|GET|none.txt|END"));
                terminal.Send("DCC_CMD|START_GET|a.txt|END");
                Assert.Equal("hello", terminal.ReadFile(5));
                WaitFor(() => !File.Exists(Path.Combine(Dir("export"), "a.txt")));

                // PUT: a plain file overwrites its namesake, an XML file is appended to it.
                _config.OverwriteFiles = true;
                Assert.Equal("DCS_REPLY|PUT_FILE_OK||END", terminal.Talk("DCC_CMD|PUT|b.txt,3|END"));
                Assert.Equal("DCS_REPLY|PUT_FILE_COMPLETE||END", terminal.Talk("new"));
                // The reply comes before the received file ([0]name) is moved into place: wait for that without opening it.
                WaitFor(() => !File.Exists(Path.Combine(Dir("import"), "[0]b.txt")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(Dir("import"), "b.txt")));
                _config.OverwriteFiles = false;
                string xml = "<?xml version=\"1.0\"?><Data><B>2</B></Data>";
                terminal.Talk("DCC_CMD|PUT|d.xml," + xml.Length + "|END");
                Assert.Equal("DCS_REPLY|PUT_FILE_COMPLETE||END", terminal.Talk(xml));
                WaitFor(() => !File.Exists(Path.Combine(Dir("import"), "[0]d.xml")));
                Assert.Contains("<B>2</B>", File.ReadAllText(Path.Combine(Dir("import"), "d.xml")));
                Assert.Contains("<A>1</A>", File.ReadAllText(Path.Combine(Dir("import"), "d.xml")));
                Assert.Equal(new[] { "b.txt", "d.xml" }, Directory.GetFiles(Dir("import")).Select(Path.GetFileName).OrderBy(x => x));
                // An empty file: no bytes follow, so the transfer completes at once.
                Assert.Equal("DCS_REPLY|PUT_FILE_OK||ENDDCS_REPLY|PUT_FILE_COMPLETE||END", terminal.Talk("DCC_CMD|PUT|e.txt,0|END", 2));
                WaitFor(() => !File.Exists(Path.Combine(Dir("import"), "[0]e.txt")));
                Assert.Equal("", File.ReadAllText(Path.Combine(Dir("import"), "e.txt")));

                Assert.Equal("DCS_REPLY|SEND_LOG_FILE_YES||END", terminal.Talk("DCC_CMD|SEND_LOG_FILE_REQUEST||END"));
                Assert.Equal("DCS_REPLY|PUT_CLIENT_LOG_FILE_OK||END", terminal.Talk("DCC_CMD|PUT_CLIENT_LOG_FILE|Logger.log,4|END"));
                Assert.Equal("DCS_REPLY|PUT_FILE_COMPLETE||END", terminal.Talk("logs"));
                Assert.Equal("logs", File.ReadAllText(Directory.GetFiles(Dir("logs"), "ClientLog_T1_*.Log").Single()));

                Assert.Matches(@"^DCS_REPLY\|TIME\|\d\d-\d\d-\d{4} \d\d[:.]\d\d[:.]\d\d\|END$", terminal.Talk("DCC_CMD|UPDATE_TIME||END"));

                Assert.StartsWith("DCS_REPLY|SOFTWAREUPDATE_AVAILABLE||ENDDCS_REPLY|UPDATE_LIST|app.exe,3,0,", terminal.Talk("DCC_CMD|UPDATE_SOFTWARE|App,01.00.00.00|END", 2));
                Assert.Equal("DCS_REPLY|GET_FILE_OK||END", terminal.Talk("DCC_CMD|UPDATE_SOFTWARE_GET|App,01.00.00.00,app.exe|END"));
                Assert.Equal("DCS_ERROR|FILE_NOT_EXIST||END", terminal.Talk("DCC_CMD|UPDATE_SOFTWARE_GET|App,01.00.00.00,../../../import/b.txt|END"));
                terminal.Send("DCC_CMD|UPDATE_SOFTWARE_START_GET|App,01.00.00.00,app.exe|END");
                Assert.Equal("new", terminal.ReadFile(3));
                // A DCA client's update carries its activation keys: one encrypted Key|Value line each, after the header.
                string dca = DCAFileHandler.CreateActivationKeyFile(new[] { new SerializableKeyValuePairOfStringString { Key = "Display", Value = "NOT-A-KEY-0002" } }, "T1");
                Assert.Equal(DCC_SerialEngine.EncryptionDecryption.Encrypt("Display|NOT-A-KEY-0002"), File.ReadAllLines(dca)[1]);
                DCAFileHandler.DeleteActivationKeyFile(dca);

                Assert.Equal("DCS_REPLY|FIRMWARE_UPDATE_AVAILABLE||END", terminal.Talk("DCC_CMD|FIRMWARE|Datalogic;Skorpio;1.10.00.00000001|END"));
                Assert.StartsWith("DCS_REPLY|FIRMWARE_LIST|fw.bin,2,0,", terminal.Talk("DCC_CMD|GET_FIRMWARE_FILE_LIST|Datalogic;Skorpio|END"));
                terminal.Send("DCC_CMD|START_GET_FIRMWARE_UPDATE|Datalogic;Skorpio;fw.bin|END");
                Assert.Equal("fw", terminal.ReadFile(2));

                Assert.Equal("DCS_REPLY|INVALID_COMMAND||END", terminal.Talk("DCC_CMD|NO_SUCH_COMMAND||END"));
                terminal.Send("DCC_CMD|QUIT||END");
                Assert.True(terminal.Finished.WaitOne(10000));
                Assert.False(terminal.Client.ErrorOccured);
            }
        }

        [Fact]
        public void WifiHandshakeRefusesTerminalsBeyondTheLicence()
        {
            Start();
            Seats("T1");
            using (var full = new FakeTerminal(_config, false))
                Assert.Equal("DCS_ERROR|MAX_SIMULTANEOUS_REACHED||END", full.Talk("DCC_CMD|CLIENT_VALIDATING_V3|T1|App|END"));
            using (var unknown = new FakeTerminal(_config, true))
                Assert.Equal("DCS_ERROR|MAX_CLIENT_REACHED||END", unknown.Talk("DCC_CMD|CLIENT_VALIDATING_V3|T2|App|END"));
            using (var wrong = new FakeTerminal(_config, true))
            {
                Assert.Equal("DCS_ERROR|INVALID_CLIENT_VALIDATION||END", wrong.Talk("HELLO|THERE||END"));
                Assert.True(wrong.Finished.WaitOne(10000));
            }
        }

        /// <summary>Docks a device (HANDHELD_DEVICE_FOLDER) whose client has one export file and these helper file lines
        /// after its serial; returns the client's folder once the session is over.</summary>
        string Dock(string exportFile, string serial, params string[] lines)
        {
            string device = Environment.GetEnvironmentVariable("HANDHELD_DEVICE_FOLDER"), staging = Dir("staging");
            string app = Path.Combine(staging, "Program Files", "App");
            Write(Path.Combine(staging, "My Documents", "DCC_HelperFile.dll"), string.Join(Environment.NewLine, new[] {
                "\\Program Files\\App\\App.exe", "\\Program Files\\App\\Import", "\\Program Files\\App\\Export", "01.00.00.00", "App", serial }.Concat(lines)));
            // A Display-edition client, which the code lets through without activation.
            Write(Path.Combine(app, "Software.dll"), DCC_SerialEngine.EncryptionDecryption.Encrypt("Display"));
            Write(Path.Combine(app, "Export", exportFile), "from device");
            Directory.CreateDirectory(Path.Combine(app, "Import"));
            Directory.Move(staging, device);
            app = Path.Combine(device, "Program Files", "App");
            WaitFor(() => File.Exists(Path.Combine(app, "DummyCommunicationComplete")));
            return app;
        }

        [Fact]
        public void UsbSessionPullsExportFilesAndPushesImportFiles()
        {
            Write(Path.Combine(Dir("export"), "s.txt"), "server");
            Start();
            Environment.SetEnvironmentVariable("HANDHELD_DEVICE_FOLDER", Dir("device"));
            try
            {
                _handler.CommunicationType = ServerCommunicationType.USB;
                string app = Dock("e.txt", "T1");
                Assert.Equal("from device", File.ReadAllText(Path.Combine(Dir("import"), "e.txt")));
                Assert.Equal("server", File.ReadAllText(Path.Combine(app, "Import", "s.txt")));
                Assert.StartsWith("s.txt|6|", File.ReadAllText(Path.Combine(app, "Fileinfo.dat")));
                Assert.False(File.Exists(Path.Combine(app, "DummyErrorFile")));
            }
            finally
            {
                _handler.Shutdown();
                Environment.SetEnvironmentVariable("HANDHELD_DEVICE_FOLDER", null);
            }
        }

        [Fact]
        public void UsbSessionsTakeNothingFromThePreviousDevice()
        {
            Write(Path.Combine(Dir("firmware"), "Datalogic", "Skorpio", "1.20.00.00000001", "fw.bin"), "fw");
            Start();
            _config.UseParameterForImportFiles = true;
            Environment.SetEnvironmentVariable("HANDHELD_DEVICE_FOLDER", Dir("device"));
            try
            {
                _handler.CommunicationType = ServerCommunicationType.USB;
                // The first device sends an import parameter and gets a firmware update ...
                string app = Dock("e1.txt", "T1", "OUT_PARAM1=P1", "DeviceVendor=Datalogic", "DeviceModel=Skorpio", "DeviceFirmwareVersion=1.10.00.00000001");
                Assert.True(File.Exists(Path.Combine(Dir("import"), "P1", "e1.txt")));
                Assert.Equal("fw", File.ReadAllText(Path.Combine(app, "Firmware", "fw.bin")));
                Assert.True(File.Exists(Path.Combine(app, "Dummy_Firmware_Upload_Completed")));
                Directory.Delete(Dir("device"), true);
                Thread.Sleep(1000);
                // ... the second sends none, so its file goes to the import folder itself.
                Dock("e2.txt", "T2");
                Assert.True(File.Exists(Path.Combine(Dir("import"), "e2.txt")));
            }
            finally
            {
                _handler.Shutdown();
                Environment.SetEnvironmentVariable("HANDHELD_DEVICE_FOLDER", null);
            }
        }

        [Fact]
        public void RunProcessStepsAreReportedAndAnExportFolderChangeDuringOneFinishes()
        {
            ServerFileHandler files = Start();
            var steps = new ProcessSteps();
            ServerFileHandler.ObservableImplementation = steps;
            _config.RegisteredRunProcessBeforeListeners.Add(new RegisteredListener());
            var messages = new List<string>();
            _handler.ProcessInfo += (s, e) => messages.Add(e.Message);
            // A change of the connection type keeps the steps' messages coming.
            _handler.CommunicationType = ServerCommunicationType.USB;
            _handler.CommunicationType = ServerCommunicationType.Shutdown;
            _handler.CommunicationType = ServerCommunicationType.USB;
            files.HandleRunProcessBefore(false, null, null);
            Assert.Equal(new[] { "Running Process before communication" }, messages);

            // While a step runs, the export folder changes: the export list is rebuilt on another thread.
            Write(Path.Combine(Dir("export2"), "a.txt"), "a");
            var change = new Thread(() => _config.ExportPath = Dir("export2")) { IsBackground = true };
            steps.Running = () => { change.Start(); Thread.Sleep(300); };
            var step = new Thread(() => files.HandleRunProcessBefore(false, null, null)) { IsBackground = true };
            step.Start();
            Assert.True(step.Join(15000) && change.Join(15000));
        }

        [Fact]
        public void ServerFileHandlerAppendsReceivedFilesAndRefusesNamesLeavingTheFolder()
        {
            ServerFileHandler files = Start();
            Write(Path.Combine(Dir("import"), "c.txt"), "old");
            Write(Path.Combine(Dir("import"), "[0]c.txt"), "+new");
            files.HandleNewFileReceived(null, Dir("import"), "c.txt", "[0]c.txt", true);
            Assert.Equal("old+new", File.ReadAllText(Path.Combine(Dir("import"), "c.txt")));
            Assert.False(File.Exists(Path.Combine(Dir("import"), "[0]c.txt")));
            // An XML file without a declaration: its root's children join the existing root too.
            Write(Path.Combine(Dir("import"), "f.xml"), "<Data><A>1</A></Data>");
            Write(Path.Combine(Dir("import"), "[0]f.xml"), "<Data><B>2</B></Data>");
            files.HandleNewFileReceived(null, Dir("import"), "f.xml", "[0]f.xml", true);
            Assert.Contains("<A>1</A><B>2</B></Data>", File.ReadAllText(Path.Combine(Dir("import"), "f.xml")));

            Assert.Throws<ArgumentException>(() => files.FindAvailableFilename(Dir("import"), "..", "x.txt"));
            Write(Path.Combine(Dir("import"), "[0]x.txt"), "outside");
            files.HandleNewFileReceived(null, Dir("import"), Path.Combine("..", "x.txt"), "[0]x.txt", false);
            Assert.False(File.Exists(Path.Combine(_root, "x.txt")));
            Assert.True(File.Exists(Path.Combine(Dir("import"), "[0]x.txt")));
        }
    }
}
