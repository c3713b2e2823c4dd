using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using ComCenterService = BelmeVik.ComCenterService;
using ServerFileHandler = Communication.ServerFileHandler;
using DataContractLibrary;
using Galsavio.Communication.Center.Core.Process;
using Galsavio.Communication.Center.Core.Process.RunProcessObserver;
using Galsavio.Communication.Center.Proxy;
using Galsavio.Communication.Center.SerialEngine;
using Xunit;

namespace Galsavio.Tests.BelmeVik
{
    /// <summary>
    /// The service in its own application domain, which reads BelmeVik.exe.config (the WCF endpoints).
    /// </summary>
    public class ServiceRunner : MarshalByRefObject
    {
        class TestedService : ComCenterService
        {
            public TestedService(UserActivationInfo info, ServerConfiguration config) : base(info, config) { }
            public void Start() { OnStart(new string[0]); }
            public void End() { OnStop(); }
        }

        TestedService _service;
        bool _stopped;

        public void Start(string folder, int port)
        {
            // Licence information in memory, as the licence file hands it on after the checks.
            var info = (UserActivationInfo)Activator.CreateInstance(typeof(UserActivationInfo), true);
            typeof(UserActivationInfo).GetMethod("ParseDataString", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(info, new object[] { "LicenseType=Enterprise|MaxWIFIClients=5|IsTrial=False|IsActivated=True|IsFirstTime=False" });
            var config = new ServerConfiguration { CommunicationType = "WIFI", ServerIP = "127.0.0.1", ServerPort = port,
                ImportPath = Path.Combine(folder, "Import"), ExportPath = Path.Combine(folder, "Export"), FirmwarePath = Path.Combine(folder, "Firmware"),
                ClientAutoUpdatePath = Path.Combine(folder, "AutoUpdate"), ClientLogFilesPath = Path.Combine(folder, "Logs"), LogFilePath = Path.Combine(folder, "log.txt"), DeleteClientLogFilesOlderThanDays = 14 };
            _service = new TestedService(info, config);
            _service.Start();
        }

        /// <summary>Attaches a listener, as a plugin does, that lists one action.</summary>
        public void Attach(string name, string action)
        {
            ServerFileHandler.ObservableImplementation.AttachRunProcessProcessListener(new Plugin { ListenerName = name,
                Actions = new List<ProcessListenerAction> { new ProcessListenerAction { Name = action } } });
        }

        public void Stop()
        {
            if (_service != null && !_stopped)
                _service.End();
            _stopped = true;
        }

        /// <summary>A host's state, whether the configuration is shut down, or null for an unset field.</summary>
        public string Field(string name)
        {
            object value = typeof(ComCenterService).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_service);
            if (value is ICommunicationObject)
                return ((ICommunicationObject)value).State.ToString();
            if (value is ServerConfiguration)
                return ((ServerConfiguration)value).IsShutDown ? "shut down" : "running";
            return value == null ? null : "set";
        }
    }

    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class Client : IServiceCallback
    {
        public readonly ManualResetEvent Notified = new ManualResetEvent(false);
        public string Text, All = "";
        public void Notify(string text) { lock (this) All += text + "\n"; Text = text; Notified.Set(); }
        public void NotifyCommunicationEvent(CommunicationEventArgs eventArgs) { }
        public void NotifyTrialTimeExpired() { }
        public void NotifyActiveConnectionsChanged(int activeConnections) { }
    }

    public class Plugin : IRunProcessListener
    {
        public string ListenerName { get; set; }
        public List<ProcessListenerAction> Actions { get; set; }
        public void OnRunProcessBefore(ProcessListenerAction actionToRun, string parameter) { }
        public void OnRunProcessBetween(ProcessListenerAction actionToRun, string parameter) { }
        public void OnRunProcessAfter(ProcessListenerAction actionToRun, string parameter) { }
    }

    public class BelmeVikTests : IDisposable
    {
        static readonly string Bin = Path.GetDirectoryName(typeof(ServerConfiguration).Assembly.Location);
        static readonly string ConfigFile = Path.Combine(Bin, "DCS_Config.xml");
        readonly string _dir = Path.Combine(Path.GetTempPath(), "belmevik-" + Guid.NewGuid().ToString("N"));
        readonly ServiceRunner _service;
        readonly int _port;

        public BelmeVikTests()
        {
            File.Delete(ConfigFile);
            Directory.CreateDirectory(_dir);
            _port = Loopback.FreePort();
            _service = (ServiceRunner)NewDomain(true).CreateInstanceAndUnwrap(typeof(ServiceRunner).Assembly.FullName, typeof(ServiceRunner).FullName);
        }

        public void Dispose()
        {
            _service.Stop();
            File.Delete(ConfigFile);
            File.Delete(Path.Combine(Path.GetTempPath(), "BelmeVik.exe.config"));
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// A domain that reads BelmeVik.exe.config, here without its named-pipe endpoints (Mono has no
        /// named-pipe duplex, and their listener threads abort the process at its end). Mono reopens
        /// no net.tcp port in a domain and crashes when such a domain is unloaded, so each test has
        /// its own, which lives as long as the test process.
        /// </summary>
        static AppDomain NewDomain(bool withoutPipes)
        {
            string config = Path.Combine(Bin, "BelmeVik.exe.config");
            if (withoutPipes)
            {
                string copy = Path.Combine(Path.GetTempPath(), "BelmeVik.exe.config");
                File.WriteAllLines(copy, File.ReadAllLines(config).Where(line => !line.Contains("netNamedPipeBinding")));
                config = copy;
            }
            return AppDomain.CreateDomain("BelmeVik", null, new AppDomainSetup { ApplicationBase = Bin, ConfigurationFile = config });
        }

        /// <summary>Sends an auto-detection request to 127.0.0.1 and returns the answer, or null when none comes.</summary>
        static string Detect(Func<int, string> request)
        {
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                socket.Client.ReceiveTimeout = 2000;
                byte[] data = Encoding.ASCII.GetBytes(request(((IPEndPoint)socket.Client.LocalEndPoint).Port));
                socket.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 8228));
                try
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    return Encoding.ASCII.GetString(socket.Receive(ref from));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        static ServiceProxy Connect(Client client)
        {
            var proxy = new ServiceProxy(new InstanceContext(client), new NetTcpBinding(), new EndpointAddress("net.tcp://127.0.0.1:8223/GalsavioCommunicationCenter/service"));
            proxy.EndConnect(proxy.BeginConnect(null, null));
            return proxy;
        }

        [Fact]
        public void OnStartOpensTheHostsAutoDetectionAndTimersAndOnStopEndsThem()
        {
            _service.Start(_dir, _port);
            Assert.Equal("Opened", _service.Field("_serviceHost"));
            Assert.Equal("Opened", _service.Field("_pluginServiceHost"));
            Assert.NotNull(Detect(port => "FIND|" + port));
            Assert.Equal("set", _service.Field("_clientCleanupTimer"));
            Assert.Equal("set", _service.Field("_licenseCheckTimer"));
            Assert.Equal("set", _service.Field("_forceUpdateUtility"));
            // The terminal listener stops where it reads the terminal licence (there is no licence
            // file): the server is shut down and the terminal port is not listening.
            Assert.Equal("shut down", _service.Field("_serverConfig"));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", _port).Close());

            _service.Stop();
            Assert.Equal("Closed", _service.Field("_serviceHost"));
            Assert.Equal("Closed", _service.Field("_pluginServiceHost"));
            Assert.Null(_service.Field("_clientCleanupTimer"));
            Assert.Null(_service.Field("_licenseCheckTimer"));
            Assert.Null(_service.Field("_forceUpdateUtility"));
            Assert.Null(_service.Field("_autoDetectionServer"));
            Assert.Null(Detect(port => "FIND|" + port));
        }

        [Fact]
        public void AutoDetectionAnswersWithTheServersAddressAndOutlivesABadRequest()
        {
            _service.Start(_dir, _port);
            Assert.Null(Detect(port => "FIND"));
            Assert.Equal("IP=127.0.0.1|PORT=" + _port + "|MACHINENAME=" + Environment.MachineName + "|COMMUNICATIONTYPE=WIFI",
                Detect(port => "FIND|" + port));
        }

        [Fact]
        public void TheClientProxyMeetsServiceOverNetTcpAndANewConfigurationIsTaken()
        {
            _service.Start(_dir, _port);
            var client = new Client();
            ServiceProxy proxy = Connect(client);
            try
            {
                ServerConfiguration config = proxy.EndGetConfig(proxy.BeginGetConfig(null, null));
                Assert.Equal(_port, config.ServerPort);
                config.CommunicationType = "USB";
                Assert.False(proxy.SetConfig(config, false));
                config.CommunicationType = "WIFI";
                config.ServerPort = _port + 1;
                Assert.True(proxy.SetConfig(config, false));

                Assert.Equal(_port + 1, proxy.EndGetConfig(proxy.BeginGetConfig(null, null)).ServerPort);
                // The start-up detection server, which had no request yet, gives way to one with the new port;
                // after the stop neither answers or holds the port.
                Assert.Contains("|PORT=" + (_port + 1) + "|", Detect(port => "FIND|" + port));
                Assert.True(client.Notified.WaitOne(5000));
                Assert.Equal("Auto-detection request from Client - 127.0.0.1", client.Text);
                _service.Stop();
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                    socket.Bind(new IPEndPoint(IPAddress.Any, 8228));
                }
                Assert.Null(Detect(port => "FIND|" + port));
            }
            finally
            {
                proxy.Abort();
            }
        }

        [Fact]
        public void HandleRunProcessRunsTheRegisteredListenersAndStopsAtOneThatIsNotAttached()
        {
            _service.Start(_dir, _port);
            string script = Path.Combine(_dir, "run.sh"), output = Path.Combine(_dir, "out.txt");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" >> '" + output + "'\n");
            Process.Start("chmod", "+x '" + script + "'").WaitForExit();
            var settings = new ServerConfiguration { ImportPath = "/in", ExportPath = "/out", UseParameterForImportFiles = true, UseParameterForExportFiles = true,
                RunFileProcessBeforePath = script, RunFileProcessBeforeArgs = "before $IMPORT_PARM $IMPORT_DIR",
                RunFileProcessBetweenPath = script, RunFileProcessBetweenArgs = "between $EXPORT_PARM $EXPORT_DIR",
                RunFileProcessAfterPath = script, RunFileProcessAfterArgs = "after" };
            Func<ObservableCollection<RegisteredListener>> fileProcess = () => new ObservableCollection<RegisteredListener> {
                new RegisteredListener { ListenerName = RunFileProcess.IdentifierName, Action = "Run File Process" } };
            settings.RegisteredRunProcessBeforeListeners = fileProcess();
            settings.RegisteredRunProcessBetweenListeners = fileProcess();
            settings.RegisteredRunProcessAfterListeners = fileProcess();
            ServiceProxy proxy = Connect(new Client());
            try
            {
                Assert.True(proxy.HandleRunProcess(ProcessListenerType.Before.ToString(), settings, "42", "7"));
                Assert.True(proxy.HandleRunProcess(ProcessListenerType.Between.ToString(), settings, "42", "7"));
                Assert.True(proxy.HandleRunProcess(ProcessListenerType.After.ToString(), settings, "42", "7"));
                Assert.Equal(new[] { "before 42 /in", "between 7 /out", "after" }, File.ReadAllLines(output));

                settings.RegisteredRunProcessAfterListeners.Insert(0, new RegisteredListener { ListenerName = "Plugin not running", Action = "Run" });
                Assert.ThrowsAny<FaultException>(() => proxy.HandleRunProcess(ProcessListenerType.After.ToString(), settings, "42", "7"));
                Assert.Equal(3, File.ReadAllLines(output).Length);
            }
            finally
            {
                proxy.Abort();
            }
        }

        [Fact]
        public void AProcessWhoseActionThePluginDoesNotListFailsWithAMessageToTheClients()
        {
            _service.Start(_dir, _port);
            _service.Attach("Plugin", "Export");
            Func<ObservableCollection<RegisteredListener>> import = () => new ObservableCollection<RegisteredListener> {
                new RegisteredListener { ListenerName = "Plugin", Action = "Import" } };
            var settings = new ServerConfiguration { RegisteredRunProcessBeforeListeners = import(), RegisteredRunProcessBetweenListeners = import(),
                RegisteredRunProcessAfterListeners = import() };
            var client = new Client();
            ServiceProxy proxy = Connect(client);
            try
            {
                foreach (var type in new[] { ProcessListenerType.Before, ProcessListenerType.Between, ProcessListenerType.After })
                    Assert.ThrowsAny<FaultException>(() => proxy.HandleRunProcess(type.ToString(), settings, null, null));
                string message = "Error running the process: Plugin. The plugin has no action: Import\n";
                for (int i = 0; i < 50 && client.All.Split(new[] { message }, StringSplitOptions.None).Length < 4; i++)
                    Thread.Sleep(100);
                Assert.Equal(4, client.All.Split(new[] { message }, StringSplitOptions.None).Length);
            }
            finally
            {
                proxy.Abort();
            }
        }

        [Fact]
        public void TheCleanUpTimerStartsWithoutAClientLogFolder()
        {
            // A file stands where the folder would be, so it cannot be created either.
            File.WriteAllText(Path.Combine(_dir, "Logs"), "");
            _service.Start(_dir, _port);
            Assert.Equal("set", _service.Field("_clientCleanupTimer"));
        }

        [Fact]
        public void WithoutALicenceTheServiceLogsWhyAndEnds()
        {
            string log = new ServerConfiguration().LogFilePath;
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                NewDomain(false).ExecuteAssembly(Path.Combine(Bin, "BelmeVik.exe"));
                for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllText(log).Contains("DCS Setup file could not be found")); i++)
                    Thread.Sleep(100);
                Assert.Contains("The DCS Setup file could not be found", File.ReadAllText(log));
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 8223).Close());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                File.Delete(log);
            }
        }
    }
}
