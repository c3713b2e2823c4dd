/*
 * Routes the events of any IServerEvents source to a single ConnectionHandler through one shared
 * instance: Initialize must supply the handler before RegisterClient wires ten events to its
 * methods, and UnregisterClient removes the same ten.
 */
namespace Communication
{
    internal class EventProxy : IEventExpose
    {
        ConnectionHandler _connectionHandler;
        /// <summary>
        /// Set on first use of Instance; nothing here resets it.
        /// </summary>
        private static EventProxy _instance;

        #region Singleton
        // Private constructor
        private EventProxy() 
        {
            _instance = this;
        }

        internal static EventProxy Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EventProxy();
                }
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// A null handler is ignored, so the previous handler, if any, stays in place.
        /// </summary>
        internal void Initialize(ConnectionHandler handler)
        {
            if (handler != null)
            {
                _connectionHandler = handler;
            }
        }

        #region IEventExpose Members

        /// <summary>
        /// Creating each delegate reads _connectionHandler, so calling this before Initialize fails
        /// on the first event. Registering the same client twice subscribes each handler twice, and
        /// each event then reaches the handler twice.
        /// </summary>
        public void RegisterClient<T>(T client) where T : IServerEvents
        {
            client.TerminalConnected += new ServerEventHandler<object, ConnectionEventArgs>(_connectionHandler.OnTerminalConnected);
            client.TerminalConnecting += new ServerEventHandler<object, ConnectionEventArgs>(_connectionHandler.OnTerminalConnecting);
            client.TerminalConnectionError += new ServerEventHandler<object, ConnectionEventArgs>(_connectionHandler.OnTerminalConnectionError);
            client.TerminalDisconnected += new ServerEventHandler<object, ConnectionEventArgs>(_connectionHandler.OnTerminalDisconnected);
            client.TransferCompleted += new ServerEventHandler<object, TransferEventArgs>(_connectionHandler.OnTransferCompleted);
            client.TransferStarted += new ServerEventHandler<object, TransferEventArgs>(_connectionHandler.OnTransferStarted);
            client.ServerInfo += new ServerEventHandler<object, MessageEventArgs>(_connectionHandler.OnServerInfo);
            client.ProcessInfo += new ServerEventHandler<object, ProcessEventArgs>(_connectionHandler.OnProcessInfo);
            client.BytesTransfered += new ServerEventHandler<object, BytesTransferedEventArgs>(_connectionHandler.OnBytesTransfered);
            client.ServerError += new ServerEventHandler<object, string>(_connectionHandler.OnServerError);
        }

        /// <summary>
        /// Removal matches on both method and target object, so if Initialize switched to another
        /// handler after RegisterClient, the old subscriptions stay attached. Removing a handler
        /// that was never added has no effect.
        /// </summary>
        public void UnregisterClient<T>(T client) where T : IServerEvents
        {
            client.TerminalConnected -= _connectionHandler.OnTerminalConnected;
            client.TerminalConnecting -= _connectionHandler.OnTerminalConnecting;
            client.TerminalConnectionError -= _connectionHandler.OnTerminalConnectionError;
            client.TerminalDisconnected -= _connectionHandler.OnTerminalDisconnected;
            client.TransferCompleted -= _connectionHandler.OnTransferCompleted;
            client.TransferStarted -= _connectionHandler.OnTransferStarted;
            client.ServerInfo -= _connectionHandler.OnServerInfo;
            client.ProcessInfo -= _connectionHandler.OnProcessInfo;
            client.BytesTransfered -= _connectionHandler.OnBytesTransfered;
            client.ServerError -= _connectionHandler.OnServerError;
        }

        #endregion
    }
}
