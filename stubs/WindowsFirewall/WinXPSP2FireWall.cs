// Stand-in for the Windows firewall's authorized-applications list (XP SP2 and later), which cannot be
// reached here: it keeps the list in memory for this process.
using System.Collections.Generic;

namespace Galsavio.Communication.Center.Utility
{
    public class WinXPSP2FireWall
    {
        private static readonly Dictionary<string, string> _authorizedApplications = new Dictionary<string, string>();

        public void Initialize()
        {
        }

        public void IsAppEnabled(string path, ref bool enabled)
        {
            lock (_authorizedApplications)
                enabled = _authorizedApplications.ContainsKey(path);
        }

        public void AddApplication(string path, string name)
        {
            lock (_authorizedApplications)
                _authorizedApplications[path] = name;
        }

        public void RemoveApplication(string path)
        {
            lock (_authorizedApplications)
                _authorizedApplications.Remove(path);
        }
    }
}
