using System;
using System.IO;
using System.Threading;

namespace AutoUpdateDLL
{
    /// <summary>
    /// Raises ForceUpdateReceived when a ForceUpdate.dat file is found beside the program, while
    /// listening. The file is removed when found, so each file gives one update.
    /// </summary>
    public class ForceUpdateUtility : IDisposable
    {
        private const int CheckInterval = 1000;
        private readonly string _forceUpdateFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ForceUpdate.dat");
        private readonly Timer _timer;
        private volatile bool _listening;

        public event EventHandler ForceUpdateReceived;

        public ForceUpdateUtility()
        {
            _timer = new Timer(CheckForceUpdateFile, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void StartListener()
        {
            _listening = true;
            _timer.Change(0, CheckInterval);
        }

        public void StopListener()
        {
            _listening = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void CheckForceUpdateFile(object state)
        {
            if (!_listening || !File.Exists(_forceUpdateFile))
                return;

            try
            {
                File.Delete(_forceUpdateFile);
            }
            catch (IOException)
            {
                // Still being written: found again on the next check
                return;
            }

            EventHandler handler = ForceUpdateReceived;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
