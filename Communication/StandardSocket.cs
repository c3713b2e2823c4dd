using System;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace Communication
{
    /// <summary>
    /// BaseSocket over a System.Net.Sockets.Socket. Each GetStream call returns a new stream.
    /// </summary>
    internal sealed class StandardSocket : BaseSocket
    {
        private readonly Socket _socket;

        internal StandardSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : this(new Socket(addressFamily, socketType, protocolType))
        {
        }

        private StandardSocket(Socket socket)
            : base(socket.AddressFamily, socket.SocketType, socket.ProtocolType)
        {
            _socket = socket;
        }

        public override BaseSocket Accept() { return new StandardSocket(_socket.Accept()); }
        public override void Bind(EndPoint localEndPoint) { _socket.Bind(localEndPoint); }
        public override void Close() { _socket.Close(); }
        public override void Listen(int backLog) { _socket.Listen(backLog); }
        public override void Connect(EndPoint remoteEndPoint) { _socket.Connect(remoteEndPoint); }
        public override void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int value) { _socket.SetSocketOption(optionLevel, optionName, value); }
        public override void Shutdown(SocketShutdown shutdown) { _socket.Shutdown(shutdown); }
        public override Stream GetStream() { return GetStream(false); }
        public override Stream GetStream(bool ownSocket) { return new NetworkStream(_socket, ownSocket); }
        public override int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags) { return _socket.Receive(buffer, offset, size, socketFlags); }
        public override int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags) { return _socket.Send(buffer, offset, size, socketFlags); }
        public override IAsyncResult BeginAccept(AsyncCallback callback, object state) { return _socket.BeginAccept(callback, state); }
        public override BaseSocket EndAccept(IAsyncResult asyncResult) { return new StandardSocket(_socket.EndAccept(asyncResult)); }
        public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state) { return _socket.BeginReceive(buffer, offset, size, socketFlags, callback, state); }
        public override int EndReceive(IAsyncResult asyncResult) { return _socket.EndReceive(asyncResult); }
        public override IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state) { return _socket.BeginSend(buffer, offset, size, socketFlags, callback, state); }
        public override int EndSend(IAsyncResult asyncResult) { return _socket.EndSend(asyncResult); }
        public override bool Connected { get { return _socket.Connected; } }
        public override EndPoint LocalEndPoint { get { return _socket.LocalEndPoint; } }
        public override EndPoint RemoteEndPoint { get { return _socket.RemoteEndPoint; } }
    }
}
