using System;
using System.Net;
using System.Net.Sockets;

namespace Galsavio.Tests
{
    /// <summary>Ports on this machine, and the licence server's address pointed at one where nothing answers</summary>
    static class Loopback
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WithNoLicenseServer(Action action)
        {
            var settings = Galsavio.Communication.Center.Core.Properties.Settings.Default;
            const string name = "Galsavio_Communication_Center_Core_GalsavioLicenseServer_GalsavioLicenseServer";
            object previous = settings[name];
            settings[name] = "http://127.0.0.1:" + FreePort() + "/licenseserver.asmx";
            try
            {
                action();
            }
            finally
            {
                settings[name] = previous;
            }
        }
    }
}
