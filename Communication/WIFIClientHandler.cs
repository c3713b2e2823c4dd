/*
 * Runs a TCP server for device clients: InitializeConnection binds a listener on the given
 * endpoint and keeps one accept pending, and each accepted socket becomes an AsyncWIFIClient held
 * in a shared list. The license type fixes how many clients may start; connections above that
 * limit are still accepted and tracked, but created with startConnection false. A one-second timer
 * and each client's Finish event remove clients through RemoveClientSocket, which raises
 * ActiveConnectionsChanged with the new count. Dispose, also reached through ShutDown, stops the
 * timer, drops every client and closes the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using Communication.CommunicationHandler;
using DataContractLibrary;
using Galsavio.Communication.Center.License;
using Galsavio.Communication.Center.Utility;
using OpenNETCF.Desktop.Communication;

namespace Communication
{
    internal sealed class WIFIClientHandler : IConnection
    {
        /// <summary>
        /// Backing delegate for ActiveConnectionsChanged; subscribers receive the current client
        /// count.
        /// </summary>
        ServerEventHandler<object, int> _activeConnectionsChanged;

        private IPEndPoint _endPoint;
        private BaseSocket _listener;
        private List<AsyncWIFIClient> _listOfClients;
        private ServerFileHandler _fileHandler;
        private ServerConfiguration _serverSettings;
        private Timer _clientConnectionTimer;
        private bool _disposed;
	    private string _licenseType;
        private int _maxSimultaneousConnections;
        private const int _connectionTimeout = 30; // seconds
        /// <summary>
        /// Static, so it is shared by every handler instance. It guards event subscription and
        /// every change to the client list.
        /// </summary>
        private static object lockObject = new object();

        /// <summary>
        /// Initializes a new instance of the WIFIClientHandler class
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="settings"></param>
        /// <param name="handler"></param>
        /// <param name="licenseType"></param>
        internal WIFIClientHandler(IPEndPoint endPoint, ServerConfiguration settings, ServerFileHandler handler, string licenseType)
        {
            _licenseType = licenseType;
            // Runs first, so an unknown license type throws before the timer or any other field is
            // set up.
            FindMaxSimultaneousConnections();
            // The sweep first fires one second after construction and then every second, even
            // before InitializeConnection is called.
            _clientConnectionTimer = new Timer(new TimerCallback(OnConnectionTimerElapsed), null, 1000, 1000);
            _serverSettings = settings;
            _listOfClients = new List<AsyncWIFIClient>();

            _fileHandler = handler;

            if (endPoint == null)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Galsavio Communication Center was unable to initialize the listening socket" + "\n\n" + "The Server IP and Port are not defined", null));
                
                throw new ArgumentException("Galsavio Communication Center was unable to initialize the listening socket" + "\n\n" + "The Server IP and Port are not defined");
            }
            _endPoint = endPoint;
        }

        private void FindMaxSimultaneousConnections()
        {
            
            // Matching is exact and case-sensitive; a null or unlisted type, such as "std", throws
            // ArgumentException out of the constructor.
            if (_licenseType == "STD" || _licenseType == "STANDARDEDITION")
            {
                _maxSimultaneousConnections = 4;
            }
            else if (_licenseType == "LITE")
            {
                _maxSimultaneousConnections = 1;
            }
            else if (_licenseType == "PRO" || _licenseType == "ENTERPRISE" || _licenseType == "PROEDITION")
            {
                _maxSimultaneousConnections = 64;
            }
            else if (_licenseType == "TRIAL")
            {
                _maxSimultaneousConnections = 1;
            }
            else
            {
                throw new ArgumentException("Unknown license type defined");
            }
        }

        #region IConnection Members

        /// <summary>
        /// Subscription changes take the shared lock; raising the event in
        /// OnActiveConnectionsChanged does not.
        /// </summary>
        public event ServerEventHandler<object, int> ActiveConnectionsChanged
        {
            add
            {
                lock (lockObject)
                {
                    _activeConnectionsChanged += value;
                }
            }
            remove
            {
                lock (lockObject)
                {
                    _activeConnectionsChanged -= value;
                }
            }
        }

        public void InitializeConnection()
        {
            Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Info, "Creating listener socket", null));

            
            _listener = new StandardSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                HandleClientSerialNumbers.Initialize();
                // A bind or listen failure arrives as SocketException and is turned into
                // ArgumentException below, after logging.
                _listener.Bind(_endPoint);
                _listener.Listen(-1);
                try
                {
                    _listener.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.AcceptConnection, 3000);
                }
                catch (SocketException exc)
                {
                    // Mono refuses this option at TCP level ("Protocol option not supported"); the listener works without it.
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, exc.Message, exc));
                }

                // Only one accept is outstanding at a time; OnAccept starts the next one when it
                // finishes.
                _listener.BeginAccept(new AsyncCallback(OnAccept), null);
            }
            catch (SocketException exc)
            {
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
                
                throw new ArgumentException("Galsavio Communication Center was unable to initialize the listening socket" + "\n\n" + "Please verify IP Address and Port is correctly entered");
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            //Close timer
            try
            {
                if (_clientConnectionTimer != null)
                {
                    _clientConnectionTimer.Dispose();

                }
            }
            catch { }
            
            //Close online sockets
            try
            {
                // Iterates over a copy because RemoveClientSocket removes each client from
                // _listOfClients.
                foreach (AsyncWIFIClient client in new List<AsyncWIFIClient>(_listOfClients))
                {
                    RemoveClientSocket(client);
                }
            }
            catch { }

            //Close listener
            try
            {
                if (_listener != null)
                {
                    // The field is cleared before the close, so the accept that the close ends
                    // queues no new accept on the closed socket.
                    BaseSocket listener = _listener;
                    _listener = null;
                    listener.Close();
                }
            }
            catch { }
            // Set last; OnConnectionTimerElapsed checks it before restarting the timer.
            _disposed = true;
        }

        #endregion

        #region IConnection Members

        public void ShutDown() 
        {
            Dispose();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Start listening for connections
        /// </summary>
        /// <param name="asyncResult"></param>
        private void OnAccept(IAsyncResult asyncResult)
        {
            AsyncWIFIClient client = null;
            bool errorOccured = false;

            try
            {
                while (!asyncResult.IsCompleted)
                {
                    Thread.Sleep(100);
                }

                // Counts the list before adding the new client. Example: STD allows 4, so with 4
                // clients listed 5 <= 4 is false and the fifth connection is created with
                // startConnection false yet still added.
                bool startConnection = (_listOfClients.Count + 1 <= _maxSimultaneousConnections);

                // A null listener means Dispose has run; no client is created and no new accept is
                // started.
                if (_listener != null)
                {
                    BaseSocket clientSocket = _listener.EndAccept(asyncResult);

                    client = new AsyncWIFIClient(_serverSettings, _fileHandler, clientSocket, startConnection);
                    client.Finish += new EventHandler(OnClientFinished);
                    lock (lockObject)
                    {
                        _listOfClients.Add(client);
                    }

                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, string.Format("Accepted connection from: {0}", (clientSocket.RemoteEndPoint as IPEndPoint).Address), null));

                    // The event carries the count including the client just added.
                    OnActiveConnectionsChanged(_listOfClients.Count);

                    //Start running threads
                    client.RunConnection();
                }
            }
            catch (ObjectDisposedException exc)
            {
                errorOccured = true;
                // Closing the listener in Dispose ends the pending accept with
                // ObjectDisposedException; that case is not logged because the field is already
                // null.
                if (_listener != null)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
                }
            }
            catch (Exception exc)
            {
                errorOccured = true;
                
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
                // Removes a client that was added before the failure; a null client, when the
                // failure came before creation, is ignored.
                RemoveClientSocket(client);
            }
            finally
            {
                string returnMessage = errorOccured ? "After an error" : "After acceptance of connection.";
                Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Debug, "Restarting socket listener. - " + returnMessage, null));
            	if (_listener != null)
                {
                    // Re-arms the accept after success or error; the state argument is not read by
                    // OnAccept.
                    _listener.BeginAccept(new AsyncCallback(OnAccept), _listener);
                }
            }
        }

        /// <summary>
        /// Raised by a client when it finishes; it is dropped from the list and disposed.
        /// </summary>
        private void OnClientFinished(object sender, EventArgs e)
        {
            AsyncWIFIClient client = sender as AsyncWIFIClient;
            RemoveClientSocket(client);
        }

        private void OnConnectionTimerElapsed(object eventState)
        {
            try
            {
                // The timer is paused during the sweep so a slow sweep cannot overlap the next
                // tick.
                _clientConnectionTimer.Change(Timeout.Infinite, Timeout.Infinite);
                lock (lockObject)
                {
                    // Walks backwards because RemoveClientSocket removes entries while the loop
                    // runs; it takes the same lock again, which Monitor allows on the same thread.
                    for (int i = _listOfClients.Count - 1; i >= 0; i--)
                    {
                        // Whole seconds since the client last replied, truncated: 30.9 seconds
                        // counts as 30.
                        int seconds = (int)DateTime.Now.Subtract(_listOfClients[i].LastClientReplyTime).TotalSeconds;

                        //If an error occurred, or timed out and not doing update, remove socket
                        if (_listOfClients[i].ErrorOccured || (seconds > _connectionTimeout && !_listOfClients[i].IsRunningProcess))
                        {
                            // Flags the client as failed before removal, including clients removed
                            // for timing out. Example: silent for 31 seconds and not running a
                            // process is removed; 30 seconds is kept.
                            _listOfClients[i].ErrorOccured = true;
                            RemoveClientSocket(_listOfClients[i]);
                        }
                    }
                }
            }
            catch { /* Ignore if timer run into a error. */ }
            finally
            {
                try
                {
                    // Resumes one-second ticks unless Dispose has run.
                    if (!_disposed)
                    _clientConnectionTimer.Change(1000, 1000);
                }
                catch { /* Ignore if timer run into a error. */ }
            }
        }

        private void RemoveClientSocket(AsyncWIFIClient client)
        {
            if (client != null)
            {
                try
                {
                    string ipAddress = client.ClientIP.ToString();

                    lock (lockObject)
                    {
                        // The Contains check leaves the list unchanged for a client already
                        // removed; the count event and Dispose still run again.
                        if (_listOfClients.Contains(client))
                        {
                            _listOfClients.Remove(client);
                        }
                    }

                    OnActiveConnectionsChanged(_listOfClients.Count);
                    // The client is disposed after the event, outside the lock; errors from either
                    // are logged and swallowed.
                    client.Dispose();
                }
                catch (SocketException exc)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
                }
                catch (Exception exc)
                {
                    Logger.Instance.LogMessage(new LogEventArgs(LogLevel.Error, exc.Message, exc));
                }
            }
        }

        private void OnActiveConnectionsChanged(int connections)
        {
            // Checks and invokes the field without the lock, on whichever thread added or removed
            // the client.
            if (_activeConnectionsChanged != null)
            {
                _activeConnectionsChanged(this, connections);
            }
        } 
        #endregion
    }
}
