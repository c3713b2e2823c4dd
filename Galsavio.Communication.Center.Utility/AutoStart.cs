/*
 * Reads and writes one named value under the local machine's Run registry key, so that the stored
 * path is launched at Windows logon. The shared _writeAccess flag decides whether
 * AutoStartRegistryKey opens that key writable, so it must be set just before the property is
 * read. SetAutostart sets it to true, and IsAutostartEnabled resets it to false. Failures to open
 * the key are logged and rethrown as exceptions with user-facing messages.
 */
using Microsoft.Win32;
using System;
using System.Security;


namespace Galsavio.Communication.Center.Utility
{
    public static class AutoStart
    {
        /// <summary>
        /// Read by AutoStartRegistryKey on each access; every caller that opens the key sets it
        /// first, so its value only matters between that assignment and the next opening.
        /// </summary>
        private static bool _writeAccess;
        public static bool IsAutostartEnabled
        {
         
            get
            {
                // Reading needs no write permission, so the key is opened read-only; this also
                // resets the flag left true by SetAutostart.
                _writeAccess = false;
                var registryKey = AutoStartRegistryKey;
                // Only the value's presence counts; the stored path is not compared, so an entry
                // pointing to another path still reads as enabled.
                if (registryKey.GetValue("Galsavio Communication Center", null) == null)
                    return false;
                return true;
            }
            
        }

        private static RegistryKey AutoStartRegistryKey
        {
            get
            {
                try
                {
                    // The second argument is the writable flag; a writable open of this HKLM key
                    // raises SecurityException for a user without sufficient rights.
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MICROSOFT\WINDOWS\CurrentVersion\Run", _writeAccess);
                }
                catch (SecurityException se)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, se.Message, se));
                    throw new SecurityException("It was not possible to enable / disable autostart due to no write access to registry database\n\nYou need Administrative rights to perform this operation");
                }
                catch (Exception ex)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                    throw new ArgumentException("It was not possible to enable autostart");
                }
            }
        }

        public static void SetAutostart(string path,bool enabled)
        {
            // Set before the key is opened so regKey is writable; the IsAutostartEnabled checks
            // below reopen the key read-only and reset the flag, but regKey keeps its own access.
            _writeAccess = true;
            var regKey = AutoStartRegistryKey;
            if(enabled)
            {
                // An existing entry is left alone, so enabling again with a different path does
                // not overwrite the stored one.
                if (!IsAutostartEnabled)
                {
                    try
                    {
                        regKey.SetValue("Galsavio Communication Center", path);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        throw new ArgumentException("Could not enable Galsavio Communication Center autostart");
                    }
                }
            }
            else
            {
                if (IsAutostartEnabled)
                {
                    try
                    {
                        // With true, DeleteValue throws if the value is missing, which the
                        // preceding check guards against.
                        regKey.DeleteValue("Galsavio Communication Center",true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, ex.Message, ex));
                        throw new ArgumentException("Could not remove Galsavio Communication Center from autostart");
                    }
                }
            }
        }
    }
}
