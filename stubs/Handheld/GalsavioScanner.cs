// Stand-in for the handheld's barcode scanner. A scan reads the next line of the text file named by the
// setting HANDHELD_SCANNER_INPUT (an environment variable) and reports it, like the laser, from another thread.
using System;
using System.IO;
using System.Threading;

namespace Galsavio.Communication.Center.Client.GalsavioScanner
{
    public delegate void GalsavioLaserEventHandler(LaserEventArgs goodReadEventArgs);

    public class LaserEventArgs : EventArgs
    {
        public LaserEventArgs(string barcode)
        {
            Barcode = barcode;
        }

        public string Barcode { get; private set; }
    }

    public class GalsavioScannerHandler : IDisposable
    {
        private TextReader _input;

        public event GalsavioLaserEventHandler GoodReadEvent;

        public void EnableScanner()
        {
            string path = Environment.GetEnvironmentVariable("HANDHELD_SCANNER_INPUT");
            if (_input == null && File.Exists(path))
                _input = File.OpenText(path);
        }

        /// <summary>Reads one barcode; the timeout (0 for none) does not apply, a line is there or not.</summary>
        public void StartScanner(int timeout)
        {
            string barcode = _input == null ? null : _input.ReadLine();
            if (barcode != null)
                ThreadPool.QueueUserWorkItem(delegate
                {
                    GalsavioLaserEventHandler handler = GoodReadEvent;
                    if (handler != null)
                        handler(new LaserEventArgs(barcode));
                });
        }

        public void StopScanner()
        {
        }

        public void DisableScanner()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (_input != null)
                _input.Dispose();
            _input = null;
        }
    }
}
