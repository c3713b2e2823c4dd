/*
 * Builds the proxy for license-server requests from a ServerConfiguration. It falls back to the
 * system default proxy when the configuration or the proxy host is missing. Credentials are
 * attached only when both user name and password are set, and the domain is added only when it is
 * given.
 */
using System.Net;
using DataContractLibrary;

namespace Galsavio.Communication.Center.Core.Helper
{
    public class NetworkHelper
    {
        public static IWebProxy GetProxy(ServerConfiguration config)
        {
            if (config == null)
                return WebProxy.GetDefaultProxy();

            if (string.IsNullOrEmpty(config.GalsavioLicenseServerProxy))
            {
                return WebProxy.GetDefaultProxy();
            }
          
            // Host and port are passed separately, so the host setting is not expected to carry a
            // port.
            var proxy = new WebProxy(config.GalsavioLicenseServerProxy, config.GalsavioLicenseServerProxyPort);
            
          
            // If either value is empty, the proxy is returned without credentials.
            if(!string.IsNullOrEmpty(config.GalsavioLicenseServerProxyUser) && !string.IsNullOrEmpty(config.GalsavioLicenseServerProxyPassword))
            {
                if (string.IsNullOrEmpty(config.GalsavioLicenseServerProxyDomain))
                {
                    proxy.Credentials = new NetworkCredential(
                        config.GalsavioLicenseServerProxyUser,
                        config.GalsavioLicenseServerProxyPassword);
                }
                else
                {
                    proxy.Credentials = new NetworkCredential(
                        config.GalsavioLicenseServerProxyUser,
                        config.GalsavioLicenseServerProxyPassword,
                        config.GalsavioLicenseServerProxyDomain);
                }
            }
           
            return proxy;
        }

    }
}
