/*
 * Answers UDP multicast discovery requests so that clients on the network can find the endpoint
 * this server listens on. StartAutoDetectionService stores the endpoint details, then
 * InitializeConnection binds a UDP socket to port 8228 on all interfaces, joins the multicast
 * group and starts one asynchronous receive. OnReceiveRequest expects a request of the form
 * text|port and reads the port from it. It passes a status line to Service.CallClients and sends a
 * one-off reply to the sender's address at that port, then starts the next receive.
 * StopAutoDetectionService closes the socket, and the flags it sets stop that loop.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using Galsavio.Communication.Center.Utility;
using DataContractLibrary;


namespace BelmeVik
{
    #region Auto Detection Server
    sealed class AutoDetectionServer
    {
        private const int _multicastPort = 8228;
        /// <summary>
        /// Shared by the receive loop and StopAutoDetectionService; closing it makes the pending
        /// EndReceiveFrom throw ObjectDisposedException.
        /// </summary>
        public Socket _responseSocket;
        IPAddress _multicastGroup = IPAddress.Parse("239.255.255.19");
        string _machineName;
        /// <summary>
        /// Reads Environment.MachineName on first use and caches it for later replies.
        /// </summary>
        private string MachineName
        {
            get
            {
                if (string.IsNullOrEmpty(_machineName))
                    _machineName = System.Environment.MachineName;
                return _machineName;
            }
        }
        
        byte[] _findResultBuffer;
        /// <summary>
        /// Fixed 256-byte buffer for one request datagram; each request is decoded from only the
        /// first rec bytes received.
        /// </summary>
        byte[] _findRequestBuffer;
        string _listeningIp;
        int _listeningPort;
        string _communicationType;
        /// <summary>
        /// _isDisposing is set when a stop begins and _isDisposed when it ends;
        /// InitializeConnection clears both. OnReceiveRequest reads them to decide whether a
        /// disposal error is logged and whether to listen again.
        /// </summary>
        bool _isDisposed;
        bool _isDisposing;
        
        internal AutoDetectionServer()
        {
            this._findRequestBuffer = new byte[256];
            this._findResultBuffer = new byte[256];
        }

        /// <summary>
        /// The fields are stored before the socket opens because every reply built in
        /// OnReceiveRequest reads them. Failures to open are logged, not thrown to the caller.
        /// </summary>
        internal void StartAutoDetectionService(string listeningIpAddress, int listeningPort,string communicationType)
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Starting Autodetection service. Waiting for requests"));
            this._listeningPort = listeningPort;
            this._listeningIp = listeningIpAddress;
            this._communicationType = communicationType;

            InitializeConnection();
        }

        internal void StopAutoDetectionService()
        {
            try
            {
                // Set before closing so that the callback, which runs when the socket closes,
                // treats the ObjectDisposedException as expected and does not start another
                // receive.
                _isDisposing = true;
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Stopping Auto Detection Service"));
                if (_responseSocket != null)
                {
                    // Close runs even if Shutdown throws; that exception then reaches the catch
                    // below and is logged at INFO level, leaving _isDisposed false.
                    try { _responseSocket.Shutdown(SocketShutdown.Both); }
                    finally { _responseSocket.Close(); }
                }
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Stopped Auto Detection Service OK"));
                _isDisposed = true;
            }
            catch (Exception e)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, "Stopping Auto Detection Service", e));
            }
        }

        
        private void InitializeConnection()
        {
            try
            {
                _isDisposed = _isDisposing = false;
                _responseSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                EndPoint bindPoint = new IPEndPoint(IPAddress.Any, _multicastPort);
                _responseSocket.Bind(bindPoint);
                // Joins the group so that datagrams sent to the group address on this port are
                // delivered to this socket.
                _responseSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_multicastGroup));
                ListenForRequests();
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "It was not possible to initialize auto detection service", ex));
            }
        }

        private void ListenForRequests()
        {
            try
            {
                EndPoint remoteEndPoint = new IPEndPoint(0,0);
                // Passes this instance as the state object. Only one receive is pending at a time,
                // because the next one is started from the callback's finally block.
                _responseSocket.BeginReceiveFrom(_findRequestBuffer, 0, _findRequestBuffer.Length, SocketFlags.None, ref remoteEndPoint, new AsyncCallback(OnReceiveRequest), this);
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, "It was not possible to start the listening engine", ex));
            }
        }

        void OnReceiveRequest(IAsyncResult result)
        {
            var arg = (AutoDetectionServer)result.AsyncState;
            EndPoint ep = new IPEndPoint(0,0);
            int rec = 0;

            // Returning here skips the finally block below, so nothing re-arms the receive and the
            // loop ends.
            if (arg == null || arg._responseSocket == null)
                return;

            try
            {
                rec = arg._responseSocket.EndReceiveFrom(result, ref ep);
                var request = Encoding.ASCII.GetString(arg._findRequestBuffer, 0, rec);

                // Example: "x|9000" splits into two parts and gives reply port 9000. "x" or
                // "a|b|c" throws, and a non-numeric second part makes int.Parse throw. In each
                // case the error is logged and listening continues.
                if (request.Split('|').Length != 2)
                {
                    throw new Exception();
                }

                int clientComunicationPort = int.Parse(request.Split('|')[1]);

                var serverStatus = string.Format("Auto-detection request from Client - {0}", ((IPEndPoint)ep).Address);
                Service.CallClients(serverStatus);
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.INFO, serverStatus));
 


                using (Socket responseSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    // The reply goes to the sender's IP but to the port named in the request, not
                    // to the port the datagram came from.
                    EndPoint epx = new IPEndPoint(((IPEndPoint)ep).Address, clientComunicationPort);
                    // ASCII text such as IP=...|PORT=8000|MACHINENAME=...|COMMUNICATIONTYPE=...,
                    // built from the values given to StartAutoDetectionService.
                    var outBuffer = Encoding.ASCII.GetBytes(string.Format("IP={0}|PORT={1}|MACHINENAME={2}|COMMUNICATIONTYPE={3}", _listeningIp,_listeningPort.ToString() , MachineName, _communicationType));
                    responseSocket.SendTo(outBuffer, outBuffer.Length, SocketFlags.None, epx);
                    responseSocket.Close();
                }
            }
            catch (ObjectDisposedException ex)
            {
                // A disposed socket during a requested stop is expected and is not logged.
                if (!_isDisposing)
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, ex.Message, ex));
            }
            catch (Exception ex)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.ERROR, ex.Message, ex));
            }
            finally
            {
                //Sigue escuchando nuevamente mientras no se le de la orden de exit
                if (!_isDisposing && !_isDisposed)
                    arg.ListenForRequests();
            }
        }
    }
    #endregion
}
