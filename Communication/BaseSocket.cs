/*
 * Defines an abstract socket contract that concrete socket classes implement, so callers can bind,
 * listen, accept, connect and move data without depending on one implementation. It offers
 * synchronous calls, Begin/End asynchronous pairs and stream access. Accept and EndAccept return
 * BaseSocket, so accepted connections stay behind the same abstraction. The address family, socket
 * type and protocol type are stored for subclasses to use.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace Communication
{
    internal abstract class BaseSocket
    {
        /// <summary>
        /// These three fields are set only by the three-argument constructor; the parameterless
        /// constructor leaves each at its enum default of zero, so a subclass using it must assign
        /// them itself.
        /// </summary>
        protected AddressFamily _addressFamily;
        protected SocketType _socketType;
        protected ProtocolType _protocolType;

        #region Constructors
        protected BaseSocket()
        {            
        }

        protected BaseSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            _addressFamily = addressFamily;
            _socketType = socketType;
            _protocolType = protocolType;
        }

        #endregion

        #region Methods

        public abstract BaseSocket Accept();
        public abstract void Bind(EndPoint localEndPoint);
        public abstract void Close();
        public abstract void Listen(int backLog);
        public abstract void Connect(EndPoint remoteEndPoint);
        public abstract void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int value);
        public abstract void Shutdown(SocketShutdown shutdown);
        public abstract Stream GetStream();
        public abstract Stream GetStream(bool ownSocket);
        public abstract int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);
        public abstract int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);
        /// <summary>
        /// Each Begin method returns an IAsyncResult that must be passed to its matching End method
        /// (EndAccept, EndReceive, EndSend) to get the result.
        /// </summary>
        public abstract IAsyncResult BeginAccept(AsyncCallback callback, object state);
        public abstract BaseSocket EndAccept(IAsyncResult asyncResult);
        public abstract IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
        public abstract int EndReceive(IAsyncResult asyncResult);
        public abstract IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);
        public abstract int EndSend(IAsyncResult asyncResult);

        #endregion
        #region Properties       
        public abstract bool Connected { get; }
        public abstract EndPoint LocalEndPoint { get; }
        public abstract EndPoint RemoteEndPoint { get; }

        #endregion   
    }
}
