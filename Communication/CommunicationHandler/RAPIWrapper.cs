/*
 * Gives the process one lazily created wrapper around a RAPI connection and tracks one registered
 * client; Dispose detaches that client before releasing the connection.
 */
using System;
using OpenNETCF.Desktop.Communication;

namespace Communication.CommunicationHandler
{
    /// <summary>
    /// Implementation of RAPI.
    /// </summary>
    public sealed partial class RAPIWrapper : IDisposable
    {
        private static RAPIWrapper _instance;
        private RAPI _remoteAPI;
        private IRapiInterface _currentClient;

        /// <summary>
        /// Created on first read; later reads return the same object.
        /// </summary>
        public static RAPIWrapper Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RAPIWrapper();
                }
                return _instance;
            }
        }
        
        public RAPI RemoteAPI
        {
            get
            {
                if (_remoteAPI == null)
                {
                    _remoteAPI = new RAPI();
                }
                return _remoteAPI;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Does nothing when RemoteAPI was never read, because no RAPI object exists then;
        /// otherwise the current client is unregistered before the RAPI object it depends on is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (_remoteAPI != null)
            {
                if (_currentClient != null)
                {
                    UnRegiterClient(_currentClient);
                }
                _remoteAPI.Dispose();
            }
        }

        #endregion
    }
}
