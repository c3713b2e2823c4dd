/*
 * Event data carrying a message text and, optionally, the IP address it relates to.
 */
using System;

namespace Communication
{
    public class MessageEventArgs : EventArgs
    {
        private string _text;
        private string _ipAddress;

        public MessageEventArgs(string message, string ipAddress)
        {
            _text = message;
            _ipAddress = ipAddress;
        }

        /// <summary>
        /// Without an address argument, IPAddress stays null.
        /// </summary>
        public MessageEventArgs(string message)
        {
            _text = message;            
        }

        public string Message
        {
            get { return _text; }
        }

        public string IPAddress
        {
            get { return _ipAddress; }
        }
    }
}
