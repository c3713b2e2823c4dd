/*
 * Holds one client's serial number and its last connection date as plain strings.
 * HandleClientSerialNumbers fills both, stores the date in ddMMyyyy form, writes them to the
 * license file and parses the date back when purging old entries.
 */
using System;
using System.Linq;

namespace Galsavio.Communication.Center.License
{
    /// <summary>
    /// Object holding information about clients
    /// </summary>
    public class ClientLicenseObject
    {
        #region Fields
        /// <summary>
        /// Serial Number of Client
        /// </summary>
        string _serialNumber;
        /// <summary>
        /// Last known connection from client
        /// </summary>
        string _lastConnection;
        #endregion
        /// <summary>
        /// C-tor
        /// </summary>
        public ClientLicenseObject() { }
        #region Properties
        /// <summary>
        /// Serial Number
        /// </summary>
        public string SerialNumber
        {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }
        /// <summary>
        /// Last Connection
        /// </summary>
        public string LastConnection
        {
            // The date is kept as text, so nothing checks its format here; ForceCleanUp parses it
            // with ParseExact and throws on anything that is not ddMMyyyy.
            get { return _lastConnection; }
            set { _lastConnection = value; }
        }
        #endregion
    }
}
