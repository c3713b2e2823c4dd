using System;

namespace Communication
{
    /// <summary>
    /// Communication type
    /// </summary>
    public enum ServerCommunicationType
    {
        /// <summary>
        /// Shutdown shares the enum with the two transports.
        /// </summary>
        Shutdown,
        USB,
        WIFI
    }

    #region CommunicationEventHandling

    /// <summary>
    /// ServerEventHandler delegate for server events
    /// </summary>
    /// <typeparam name="TSender">The sending object type be type safe</typeparam>    
    /// <param name="sender">The sender of the event</param>
    /// <param name="EventArgs">TEventArgs</param>
    public delegate void ServerEventHandler<TSender, TEventArgs>(TSender sender, TEventArgs EventArgs);

    /// <summary>
    /// Exposes methods for consumers to register and unregister 
    /// </summary>
    internal interface IEventExpose
    {
        /// <summary>
        /// Xml consumers to register for connection events 
        /// </summary>
        /// <typeparam name="T">The type of the client being registered.</typeparam>
        /// <param name="client">Client</param>        
        void RegisterClient<T>(T client) where T : IServerEvents;


        /// <summary>
        /// Xml consumers to unregister for connection events 
        /// </summary>
        /// <typeparam name="T">The type of the client being registered.</typeparam>
        /// <param name="client">Client</param>        
        void UnregisterClient<T>(T client) where T : IServerEvents;
    }

    /// <summary>
    /// Expose for consumers to register themselves for server events
    /// </summary>
    internal interface IServerEvents
    {
        /// <summary>
        /// Event triggered when the Terminal connects.
        /// </summary>
        event ServerEventHandler<object, ConnectionEventArgs> TerminalConnected;

        /// <summary>
        /// Event triggered when the Terminal is connecting.  The consumer can set
        /// the Cancel property to cancel the remote connection.
        /// </summary>
        event ServerEventHandler<object, ConnectionEventArgs> TerminalConnecting;

        /// <summary>
        /// Event triggered when the Terminal disconnects.
        /// </summary>
        event ServerEventHandler<object, ConnectionEventArgs> TerminalDisconnected;

        /// <summary>
        /// Event triggered when a connection error occurs.
        /// </summary>
        event ServerEventHandler<object, ConnectionEventArgs> TerminalConnectionError;

        /// <summary>
        /// Event triggered when an error in the server occurs.
        /// </summary>
        event ServerEventHandler<object, string> ServerError;

        /// <summary>
        /// Event triggered when a file transfer starts.
        /// </summary>
        event ServerEventHandler<object, TransferEventArgs> TransferStarted;

        /// <summary>
        /// Event triggered when a file transfer completes.
        /// </summary>
        event ServerEventHandler<object, TransferEventArgs> TransferCompleted;

        /// <summary>
        /// Event triggered when a block of file contents is transfered.
        /// </summary>
        event ServerEventHandler<object, BytesTransferedEventArgs> BytesTransfered;

        /// <summary>
        /// The event that is triggered if the server returns information
        /// </summary>
        event ServerEventHandler<object, MessageEventArgs> ServerInfo;

        /// <summary>
        /// The event that is triggered if the process returns information
        /// </summary>
        event ServerEventHandler<object, ProcessEventArgs> ProcessInfo;
    }

    #endregion CommunicationEventHandling
}
