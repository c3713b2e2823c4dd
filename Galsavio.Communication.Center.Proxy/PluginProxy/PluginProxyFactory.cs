/*
 * Builds a PluginProxy from an IPlugin, passing only the plugin's Name to the PluginProxy
 * constructor.
 */
namespace Galsavio.Communication.Center.Proxy.PluginProxy
{
    using Galsavio.Communication.Center.Core.Plugin;

    public class PluginProxyFactory
    {
        public static PluginProxy CreatePluginProxy(IPlugin plugin)
        {
            return new PluginProxy(plugin.Name);
        }
    }
}
