using System;

namespace Communication
{
    /// <summary>
    /// Provides methods to communicate to mobile terminal
    /// </summary>
    internal interface IConnection : IDisposable
    {
        /// <summary>
        /// In this method is initializing the connection.
        /// This method is called at startup in service. This method cascades in the sub-classes
        /// </summary>
        void InitializeConnection();

        /// <summary>
        /// In this method is the socket shutdown and the resources are released.
        /// This method is called at service stop. This method cascades in the sub-classes
        /// </summary>
        void ShutDown();

        /// <summary>
        /// The event occurs when a new client connects
        /// </summary>
        event ServerEventHandler<object, int> ActiveConnectionsChanged;
    }
}
