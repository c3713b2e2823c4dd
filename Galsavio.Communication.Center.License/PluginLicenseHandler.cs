/*
 * Keeps two observable lists, plugin license entries and installed plugins, in step with an
 * encrypted, line-per-entry file named PluginLicense.dbf that sits beside the executing assembly's
 * first module. InitializePluginLicenses fills both lists from that file.
 * GetPluginInformationFromServer merges a server list into the entries, raises
 * PluginLicenseCollectionsChanged when installed plugins lose or regain a license, and then
 * rewrites the file. Any change to either list recomputes the installed and enabled flags, unless
 * a merge has switched that off. The installed list lives in a static property, so every instance
 * shares whichever collection the latest constructor created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Galsavio.Communication.Center.SerialEngine;
using Galsavio.Communication.Center.Utility;
using System.Reflection;
using System.Windows.Forms;
using Galsavio.Communication.Center.Core.Plugin;
using Galsavio.Communication.Center.Core.Threading;

namespace Galsavio.Communication.Center.License
{
    public sealed class PluginLicenseHandler
    {
        /// <summary>
        /// Compared against the text after '=' in a decrypted line's machine id field; set once by
        /// the constructor.
        /// </summary>
        private String _currentMachineId = null;
        private String _currentLicenseKey = null;
        /// <summary>
        /// Static, so reads of the license file are serialized across all instances, not just
        /// within one.
        /// </summary>
        private static readonly Object _syncRoot = new Object();
        /// <summary>
        /// Raised only by UpdateAvailablePlugins, with Unloaded when installed plugins lose their
        /// license and Loaded when any regain it.
        /// </summary>
        public event EventHandler<PluginLicenseChangedEventArgs> PluginLicenseCollectionsChanged;
        /// <summary>
        /// While true, RefreshAvailableAndInstalledPluginsList returns at once, so the removals in
        /// a merge's first pass do not recompute flags after every change.
        /// </summary>
        private Boolean _suppressMessages = false;
        /// <summary>
        /// When true, lines load without the machine id and key matching, and IsPluginInstalled
        /// ignores the machine id.
        /// </summary>
        private Boolean _isVolumeLicense = false;
        /// <summary>
        /// Recomputed on each unsuppressed refresh as "at least one installed plugin".
        /// </summary>
        public static Boolean HasPluginInstalled { get; private set; }

        public PluginLicenseHandler(String machineId, String licenseKey, Boolean isVolumeLicense)
        {
            _currentMachineId = machineId;
            _currentLicenseKey = licenseKey;
            _isVolumeLicense = isVolumeLicense;
        
            // Every add, remove or clear on either list reruns the flag refresh, including each
            // Add made while loading the file.
            AvailablePluginInformations = new DispatcherNotifiedObservableCollection<AvailablePluginInformation>();
            AvailablePluginInformations.CollectionChanged += (o, s) =>
            {
                RefreshAvailableAndInstalledPluginsList();
            };

            // Assigns the shared static collection and then subscribes through the instance
            // property, which returns that same new collection.
            InstalledPlugins_Static = new DispatcherNotifiedObservableCollection<InstalledPluginInformation>();
            InstalledPlugins.CollectionChanged += (o, s) =>
            {
                RefreshAvailableAndInstalledPluginsList();
            };
        }

        #region Private Methods
        private List<String> ReadPluginLicenseFile()
        {
            // Resolves the file next to the first module of the executing assembly, so it does not
            // depend on the working directory.
            String filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "PluginLicense.dbf");

            if (File.Exists(filePath))
            {
                lock (_syncRoot)
                {
                    try
                    {
                        List<String> response = new List<String>();

                        // Encoding.Default matches the encoding the writers use, so lines
                        // round-trip unchanged.
                        using (StreamReader sr = new StreamReader(filePath, Encoding.Default))
                        {
                            String line = null;
                            while ((line = sr.ReadLine()) != null)
                            {
                                response.Add(line);
                            }
                        }

                        return response;
                    }
                    catch (Exception e)
                    {
                        throw;
                    }
                }
            }

            // A missing file yields null rather than an empty list; callers treat both as "nothing
            // stored".
            return null;
        }

        public void InitializePluginLicenses()
        {
            try
            {
                List<String> list = this.ReadPluginLicenseFile();

                if (list != null && list.Count > 0)
                {
                    list.ForEach(str =>
                    {
                        // Field 0 names the line type, and fields 1 and 2 carry "name=value"
                        // machine id and license key fields. The line is decrypted here only to
                        // route it; the raw encrypted line is what gets parsed below.
                        String[] earr = PluginEncryptDecrypt.Decrypt(str).Split('|');

                        // The machine and key checks run before the volume flag, so a line with
                        // fewer than three fields throws even under a volume license and lands in
                        // the catch below.
                        if ((IsValidMachineId(earr[1]) && IsValidLicenseKey(earr[2])) || _isVolumeLicense)
                        {
                            if (earr[0] == "PluginInformation")
                            {
                                this.AvailablePluginInformations.Add(AvailablePluginInformation.ParseEncryptedLineToObject(str));
                            }
                            else if (earr[0] == "InstalledPlugin")
                            {
                                this.InstalledPlugins.Add(InstalledPluginInformation.ParseEncryptedLineToObject(str));
                            }
                        }
                        else
                        {
                            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Exceptions, "Plugin not loaded due to invalid machine or licensekey"));
                        }
                    });
                }
            }
            catch (Exception exc)
            {
                // Empties both lists on any failure so no half-loaded state survives, then reports
                // a readable message to the caller.
                AvailablePluginInformations.Clear();
                InstalledPlugins.Clear();
                throw new InvalidCastException("It was not possible to read the plugin license information\n\nPlease restart Galsavio Communication Center and try again");
            }
        }

        public void GetPluginInformationFromServer(String machineId, String licenseKey)
        {
            // Falls back to the system's default proxy settings.
            this.GetPluginInformationFromServer(System.Net.WebProxy.GetDefaultProxy(), machineId, licenseKey);
        }
        public void GetPluginInformationFromServer(System.Net.IWebProxy proxy, String machineId, String licenseKey)
        {
            try
            {
                List<AvailablePluginInformation> list = null;

                // This method can be called from a thread, so the disposable service client is wrapped in using
                using (Core.GalsavioLicenseServer.GalsavioLicenseServer dls = new Core.GalsavioLicenseServer.GalsavioLicenseServer())
                {
                    dls.Proxy = proxy;
                    // Each encrypted string from the server is parsed into an entry before
                    // merging.
                    list = dls.GetPluginInformation(machineId, licenseKey).ToList().ConvertAll(x => AvailablePluginInformation.ParseEncryptedLineToObject(x));
                }

                // The merge runs before the rewrite, so the file receives the merged entries,
                // already pruned by UpdatePluginsFile.
                this.UpdateAvailablePlugins(list);
                this.UpdatePluginsFile();
            }
            catch
            {
                throw;
            }

        }

        /// <summary>
        /// Two passes. The first walks local entries backwards: an entry the server no longer lists
        /// is kept and marked unlicensed if installed plugins match it, otherwise it is removed.
        /// The second applies each server entry, updating a matching local one in place or adding
        /// it. Example: local [A, B] and server [B, C] where A has an installed plugin gives A
        /// unlicensed and its plugins disabled, B updated and C added.
        /// </summary>
        private void UpdateAvailablePlugins(List<AvailablePluginInformation> list)
        {
            this._suppressMessages = true;

            // Walking backwards keeps RemoveAt from shifting indices that are still to be visited.
            for (int i = this.AvailablePluginInformations.Count - 1; i >= 0; i--)
            {
                if (list.Find(x => x.CompareTo(this.AvailablePluginInformations[i])) == null)
                {
                    List<InstalledPluginInformation> matchingPlugins = this.InstalledPlugins.Where(x => x.CompareTo(this.AvailablePluginInformations[i])).ToList();

                    if (matchingPlugins.Count > 0)
                    {
                        matchingPlugins.ForEach(y =>
                        {
                            y.IsPluginEnabled = false;
                            y.ErrorDescription = "No License to plugin";
                            y.HasError = true;
                        });

                        this.AvailablePluginInformations[i].HasLicenseToPlugin = false;
                        // Reports only the first non-service plugin among the matches, which may
                        // be null when all of them are services.
                        this.PluginLicenseCollectionsChanged(this, new PluginLicenseChangedEventArgs { ChangedType = ChangedType.Unloaded, InstalledPluginInformation = matchingPlugins.Find(x => !x.IsWindowsService) });
                    }
                    else
                    {
                        this.AvailablePluginInformations.RemoveAt(i);
                    }
                }
            }

            // Suppression ends before the second pass, so each Add of a new entry below triggers a
            // full flag refresh.
            this._suppressMessages = false;

            List<InstalledPluginInformation> loadInstalled = new List<InstalledPluginInformation>();
            list.ForEach(x =>
            {
                AvailablePluginInformation existing = this.AvailablePluginInformations.ToList().Find(y => x.CompareTo(y));

                if (existing != null)
                {
                    // Picks disabled plugins for this entry that have no error, or any of them
                    // when the entry was unlicensed, which takes in plugins flagged "No License to
                    // plugin" in the first pass.
                    List<InstalledPluginInformation> matchingPlugins = this.InstalledPlugins.Where(y => y.CompareTo(existing) && !y.IsPluginEnabled && (!existing.HasLicenseToPlugin || !y.HasError)).ToList();

                    if (matchingPlugins.Count > 0)
                    {
                        matchingPlugins.ForEach(y =>
                        {
                            // The error is cleared only on a switch from unlicensed locally to
                            // licensed on the server.
                            if (!existing.HasLicenseToPlugin && x.HasLicenseToPlugin)
                            {
                                y.ErrorDescription = null;
                                y.HasError = false;
                            }
                            y.IsPluginEnabled = true;
                        });

                        // Only the first non-service plugin without an error is queued; it serves
                        // as a trigger for the Loaded event.
                        var tmp = matchingPlugins.Find(y => !y.IsWindowsService && !y.HasError);

                        if (tmp != null)
                        {
                            loadInstalled.Add(tmp);
                        }
                    }

                    // Copies the server values onto the existing object, so it keeps its place and
                    // identity in the collection.
                    existing.HasLicenseToPlugin = x.HasLicenseToPlugin;
                    existing.IsGalsavioStandardPlugin = x.IsGalsavioStandardPlugin;
                    existing.PluginDescription = x.PluginDescription;
                    existing.PluginName = x.PluginName;
                    existing.IsAvailableForDownload = x.IsAvailableForDownload;
                    existing.PluginVersion = x.PluginVersion;
                }
                else
                {
                    this.AvailablePluginInformations.Add(x);
                }
            });

            if (loadInstalled.Count > 0)
            {
                // Raised once with a null plugin, so handlers must work out from the lists what to
                // load.
                this.PluginLicenseCollectionsChanged(this, new PluginLicenseChangedEventArgs { ChangedType = ChangedType.Loaded, InstalledPluginInformation = null });
            }
        }

        /// <summary>
        /// Sets an entry's IsPluginInstalled when any installed plugin matches it, and an installed
        /// plugin's IsPluginEnabled only when a licensed entry matches it. The ToList snapshots
        /// keep the loops from running over the live collections.
        /// </summary>
        private void RefreshAvailableAndInstalledPluginsList()
        {
            if (this._suppressMessages)
            {
                return;
            }

            // setup available
            this.AvailablePluginInformations.ToList().ForEach(x => x.IsPluginInstalled = this.InstalledPlugins.ToList().Find(y => y.CompareTo(x)) != null);
            // setup installed
            this.InstalledPlugins.ToList().ForEach(x => x.IsPluginEnabled = this.AvailablePluginInformations.FirstOrDefault(y => x.CompareTo(y) && y.HasLicenseToPlugin) != null);

            HasPluginInstalled = this.InstalledPlugins.Count > 0;
        }

        /// <summary>
        /// Rebuilds the whole file. Lines of other types are kept and written first; lines of the
        /// two known types are dropped and regenerated from the current lists, entries before
        /// installed plugins. Example: a file of three known lines and two other lines is written
        /// back as those two lines followed by the current lists.
        /// </summary>
        private void UpdatePluginsFile()
        {
            String filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "PluginLicense.dbf");

            try
            {
                // A missing file gives an empty list, so the file is created from the lists alone.
                List<String> list = this.ReadPluginLicenseFile() ?? new List<String>();

                if (list != null && list.Count > 0)
                {
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        // Each line is decrypted once per comparison, so a PluginInformation line
                        // is decrypted twice.
                        if (PluginEncryptDecrypt.Decrypt(list[i]).Split('|')[0] == "InstalledPlugin")
                        {
                            list.RemoveAt(i);
                        }
                        else if (PluginEncryptDecrypt.Decrypt(list[i]).Split('|')[0] == "PluginInformation")
                        {
                            list.RemoveAt(i);
                        }
                    }
                }

                // Drops entries with no license that are not installed and not standard, both from
                // memory and from the file; each RemoveAt also triggers a flag refresh.
                for (int i = this.AvailablePluginInformations.Count - 1; i >= 0; i--)
                {
                    if (!this.AvailablePluginInformations[i].HasLicenseToPlugin && 
                        !this.AvailablePluginInformations[i].IsPluginInstalled &&
                        !this.AvailablePluginInformations[i].IsGalsavioStandardPlugin)
                    {
                        this.AvailablePluginInformations.RemoveAt(i);
                    }
                }

                this.AvailablePluginInformations.ToList().ForEach(x =>
                {
                    list.Add(x.CreateEncryptedLineToPluginFile());
                });

                this.InstalledPlugins.ToList().ForEach(x =>
                {
                    list.Add(x.CreateEncryptedLineToPluginFile());
                });

                // The false argument truncates the file, so the write replaces the previous
                // contents.
                using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.Default))
                {
                    list.ForEach(x =>
                    {
                        sw.WriteLine(x);
                    });
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }
        public void UpdateLicenseKey(String licenseKey)
        {
            // Changes the key on every entry and installed plugin in memory; the rewrite below
            // persists it.
            this.AvailablePluginInformations.ToList().ForEach(x => { x.LicenseKey = licenseKey; });
            this.InstalledPlugins.ToList().ForEach(x => { x.LicenseKey = licenseKey; });
            this.UpdatePluginsFile();
        }
        private Boolean IsValidLicenseKey(String licenseKey)
        {
            try
            {
                // Compares, case-sensitively, only the text between the first and second '=', so
                // "K=a=b" is checked as "a". A field without '=' throws, and that returns false.
                return _currentLicenseKey.Equals(licenseKey.Split('=')[1]);
            }
            catch
            {
                return false;
            }
        }
        private Boolean IsValidMachineId(String machineId)
        {
            try
            {
                // Same rule as the key check: "M=abc" matches only when _currentMachineId is
                // "abc".
                return _currentMachineId.Equals(machineId.Split('=')[1]);
            }
            catch
            {
                return false;
            }
        }
        private void WriteInstalledPlugin(InstalledPluginInformation info)
        {
            String filePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName), "PluginLicense.dbf");

            try
            {
                // The true argument appends a single line instead of rewriting the file.
                using (StreamWriter sw = new StreamWriter(filePath, true, Encoding.Default))
                {
                    sw.WriteLine(info.CreateEncryptedLineToPluginFile());
                }
                // Added to the list only after the line is written, so a failed write leaves
                // memory unchanged.
                this.InstalledPlugins.Add(info);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        #endregion

        #region Public Methods
        /// <param name="plugin">The actual plugin</param>
        public InstalledPluginInformation InstallPlugin(String machineId, String licenseKey, String pluginPath, IPlugin plugin)
        {
            // Throws before anything is built or written, so a refused install changes nothing.
            VerifyCanInstallPlugin(machineId,  licenseKey,  pluginPath,  plugin);
            
            InstalledPluginInformation info = InstalledPluginInformation.CastInformationToObject(machineId, licenseKey, pluginPath, plugin);

            this.WriteInstalledPlugin(info);

            return info;
        }
        public void VerifyCanInstallPlugin(String machineId, String licenseKey, String pluginPath, IPlugin plugin)
        {
            // Verify we are allowed to install this plugin module
            if (this.AvailablePluginInformations.ToList().Find(x => x.DecryptedModuleId.Equals(plugin.EncryptedModuleId.Decrypt()) && x.HasLicenseToPlugin == true) == null)
            {
                throw new InvalidOperationException("Your Galsavio Communication Center License does not support this plugin Module");
            }
            // check the plugin name is not already installed
            if (this.InstalledPlugins.ToList().Find(x => x.UniquePluginGuid == plugin.UniquePluginGuid) != null)
            {
                throw new InvalidOperationException("It is not possible to add the same plugin twice\n\nThis plugin is already installed on your Galsavio Communication Center");
            }
        }
        public void UninstallPlugin(IUIPlugin plugin)
        {
            // Matches by GUID and then removes, rewriting the whole file, which also prunes
            // unlicensed, uninstalled entries.
            InstalledPluginInformation pi = this.InstalledPlugins.ToList().Find(x => x.UniquePluginGuid.Equals(plugin.UniquePluginGuid));
            if (pi == null)
            {
                throw new InvalidOperationException("The plugin was not found in the list");
            }
            if (!this.InstalledPlugins.Contains(pi))
            {
                throw new InvalidOperationException("The plugin was not found in the list");
            }

            this.InstalledPlugins.Remove(pi);

            this.UpdatePluginsFile();
        }
        public void UninstallPlugin(InstalledPluginInformation plugin)
        {
            if (plugin == null)
            {
                throw new InvalidOperationException("The plugin was not found in the list");
            }
            if (!this.InstalledPlugins.Contains(plugin))
            {
                throw new InvalidOperationException("The plugin was not found in the list");
            }

            // Removing triggers a flag refresh before the file is rewritten.
            this.InstalledPlugins.Remove(plugin);

            this.UpdatePluginsFile();
        }
        public void UninstallServicePlugin(InstalledPluginInformation info)
        {
            if (!this.InstalledPlugins.Contains(info))
            {
                throw new InvalidOperationException("The plugin was not found in the list");
            }

            // Same removal and rewrite as UninstallPlugin, but there is no null check before
            // Contains.
            this.InstalledPlugins.Remove(info);

            this.UpdatePluginsFile();
        }
        public Boolean IsPluginPathKnown(String path)
        {
            // Compares paths case-insensitively using the current culture.
            return this.InstalledPlugins.FirstOrDefault(
                x => x.InstallationPath.Equals(path, StringComparison.CurrentCultureIgnoreCase)) != null;
        }
        public Boolean IsPluginInstalled(String machineId, String licenseKey, IPlugin plugin)
        {
            // The machine id must match unless this is a volume license; the key and GUID must
            // always match.
            var pi = this.InstalledPlugins.ToList().Find(x =>
                (x.MachineId == machineId || _isVolumeLicense) &&
                 x.LicenseKey == licenseKey &&
                 x.UniquePluginGuid == plugin.UniquePluginGuid);

            // A GUID match is confirmed only if the stored module id also equals the plugin's
            // decrypted module id.
            return pi != null && pi.DecryptedModuleId.Equals(plugin.EncryptedModuleId.Decrypt());
        }

        #endregion
        #region Properties
        /// <summary>
        /// Shared by all instances; each constructor replaces it with a new collection.
        /// </summary>
        public static DispatcherNotifiedObservableCollection<InstalledPluginInformation> InstalledPlugins_Static { get; private set; }
        public DispatcherNotifiedObservableCollection<InstalledPluginInformation> InstalledPlugins
        {
            get { return InstalledPlugins_Static; }
        }
        public DispatcherNotifiedObservableCollection<AvailablePluginInformation> AvailablePluginInformations { get; private set; }
        #endregion
    }

    public class PluginLicenseChangedEventArgs : EventArgs
    {
        /// <summary>
        /// May be null, for Loaded events and for Unloaded events whose matches are all services.
        /// </summary>
        public InstalledPluginInformation InstalledPluginInformation { get; internal set; }
        public ChangedType ChangedType { get; internal set; }
    }
    public enum ChangedType
    {
        /// <summary>
        /// Removed is an alias with the same value as Unloaded, so the two compare equal and a
        /// switch cannot have a label for each.
        /// </summary>
        Unloaded = 0, Removed = Unloaded, Loaded = 1
    }
}
