/*
 * Read-only event data for a file transfer: the file name, a flag for whether it came from the
 * PDA, the file size, an optional IP address and a message. The two constructors differ only in
 * whether the address is supplied.
 */
using System;

namespace Communication
{
    public class TransferEventArgs : EventArgs
    {
        private string _fileName;
        private bool _fromPDA;
        private long _fileSize;
        private string _ipAddress;
        private string _message;
        

        public TransferEventArgs(string filename, bool isFromPDA, long fileSize, string ipAddress, string message)
        {
            _fileName = filename;
            _fromPDA = isFromPDA;
            _fileSize = fileSize;
            _ipAddress = ipAddress;
            _message = message;
        }

        /// <summary>
        /// This overload leaves the IP address null; note the property is spelled IpAddress here,
        /// unlike IPAddress in the other event classes.
        /// </summary>
        public TransferEventArgs(string filename, bool isFromPDA, long fileSize, string message)
        {
            _fileName = filename;
            _fromPDA = isFromPDA;
            _fileSize = fileSize;            
            _message = message;
        }

        public string FileName
        {
            get { return _fileName; }
        }

        public bool FromPDA
        {
            get { return _fromPDA; }
        }

        public long FileSize
        {
            get { return _fileSize; }
        }

        public string Message
        {
            get { return _message; }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
        }
    }
}
