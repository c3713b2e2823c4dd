/*
 * Read-only event data for a connection state change, holding an address, a port, a connected
 * flag, a message and a timestamp. Two constructors cover events with and without a known
 * endpoint, and every value is fixed at construction.
 */
using System;

namespace Communication
{
    public class ConnectionEventArgs : EventArgs
    {
        private string _ipAddress;
        private bool _isConnected;
        private int _port;
        private string _message;
        private DateTime _timeStamp;

        public ConnectionEventArgs(string ip, int port, bool isConnected, string message, DateTime timestamp)
        {            
            _ipAddress = ip;
            _port = port;
            _isConnected = isConnected;
            _message = message;
            // The timestamp comes from the caller rather than the clock, so it records whatever
            // moment the raiser chose.
            _timeStamp = timestamp;
        }

        /// <summary>
        /// With no endpoint given, IPAddress is the empty string rather than null, and Port stays
        /// at zero.
        /// </summary>
        public ConnectionEventArgs(bool isConnected, string message, DateTime timestamp)
        {            
            _ipAddress = "";
            _isConnected = isConnected;
            _message = message;
            _timeStamp = timestamp;
        }

        public string IPAddress 
        {
            get { return _ipAddress; }
        }

        public int Port
        {
            get { return _port; }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
        }

        public string Message
        {
            get { return _message; }
        }

        public DateTime Timestamp
        {
            get { return _timeStamp; }
        }

    }
}
