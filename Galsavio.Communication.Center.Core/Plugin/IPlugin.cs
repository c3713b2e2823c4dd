using System;
using System.Windows;
using Galsavio.Communication.Center.Core.ViewModels;

namespace Galsavio.Communication.Center.Core.Plugin
{
    /// <summary>
    /// What every plugin tells about itself. The plugin manager finds implementations by the
    /// interface names IUIPlugin and IServicePlugin.
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }
        string Description { get; }
        string Version { get; }
        string UniquePluginGuid { get; }
        string EncryptedModuleId { get; }
    }

    /// <summary>
    /// A plugin that adds a page to the client.
    /// </summary>
    public interface IUIPlugin : IPlugin, IDisposable
    {
        PageViewModel ViewModel { get; }
        ResourceDictionary ResourceDictionary { get; }
        Uri ResourceDictionaryUri { get; }
        string[] FilenamesAssociatedWithPlugin { get; }
        bool IsAssociatedWithWindowsService { get; }
        string AssociatedWindowsServiceFileName { get; }
        string AssociatedWindowsServiceControllerName { get; }
        string AssociatedWindowsServiceUniquePluginId { get; }

        void Initialize();
    }

    /// <summary>
    /// A plugin that runs as a Windows service.
    /// </summary>
    public interface IServicePlugin : IPlugin
    {
        string ServiceControllerName { get; }
    }
}
