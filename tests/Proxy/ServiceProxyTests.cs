using System;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using DataContractLibrary;
using Galsavio.Communication.Center.Proxy;
using Xunit;

namespace Galsavio.Tests.Proxy
{
    // The service side of the IService contract, as far as the test calls it.
    [ServiceContract(Name = "IService", CallbackContract = typeof(IServiceCallback), SessionMode = SessionMode.Required)]
    public interface ITestService
    {
        [OperationContract(Action = "http://tempuri.org/IService/Connect", ReplyAction = "http://tempuri.org/IService/ConnectResponse")]
        void Connect();

        [OperationContract(IsInitiating = false, Action = "http://tempuri.org/IService/GetConfig", ReplyAction = "http://tempuri.org/IService/GetConfigResponse")]
        ServerConfiguration GetConfig();
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class TestService : ITestService
    {
        public void Connect()
        {
            OperationContext.Current.GetCallbackChannel<IServiceCallback>().Notify("connected");
        }

        public ServerConfiguration GetConfig()
        {
            return new ServerConfiguration { ServerIP = "127.0.0.1", ServerPort = 4711 };
        }
    }

    public class ServiceProxyTests
    {
        [Fact]
        public void ServiceProxyCallsTheServiceAndTheNotifyCallbackReachesTheProxySingleton()
        {
            string address = "net.tcp://127.0.0.1:" + Loopback.FreePort() + "/GalsavioCommunicationCenter/service";
            var binding = new NetTcpBinding(SecurityMode.None) { OpenTimeout = TimeSpan.FromSeconds(10), SendTimeout = TimeSpan.FromSeconds(10) };
            var host = new ServiceHost(typeof(TestService));
            host.AddServiceEndpoint(typeof(ITestService), binding, address);
            host.Open();
            // ProxySingleton's constructor builds its net.pipe channel, which Mono lacks, so the
            // callback object is made without it; Notify only needs its MessageReceived event.
            var singleton = (ProxySingleton)FormatterServices.GetUninitializedObject(typeof(ProxySingleton));
            var message = new ManualResetEvent(false);
            string text = null;
            singleton.MessageReceived += (sender, t) => { text = t; message.Set(); };
            var proxy = new ServiceProxy(new InstanceContext(singleton), binding, new EndpointAddress(address));
            try
            {
                proxy.EndConnect(proxy.BeginConnect(null, null));
                Assert.True(message.WaitOne(10000));
                Assert.Equal("connected", text);

                ServerConfiguration config = proxy.EndGetConfig(proxy.BeginGetConfig(null, null));
                Assert.Equal("127.0.0.1", config.ServerIP);
                Assert.Equal(4711, config.ServerPort);
            }
            finally
            {
                // Close on a Mono duplex net.tcp channel waits for its timeout; Abort does not.
                proxy.Abort();
                host.Abort();
            }
        }
    }
}
