using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NorsaVex.OPCServer.TCPLib
{
    /// <summary>
    /// One accepted connection. TCPServersManager creates one instance of its ProtocolHandlerType per
    /// accepted connection; the derived class reads and handles the messages of the connection.
    /// </summary>
    public abstract class TCPBaseProtocolHandler
    {
        private static int instanceCounter;

        private TcpClient client;
        private NetworkStream stream;
        private Action<TCPBaseProtocolHandler> onClosed;
        private int isClosed;
        private readonly object sendLock = new object();

        /// <summary>
        /// Taken once when the connection is accepted, so the same instance stays valid after the
        /// connection is gone and identifies it on disconnect.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }
        public IPEndPoint LocalEndPoint { get; private set; }
        public int InstanceId { get; } = Interlocked.Increment(ref instanceCounter);

        /// <summary>
        /// Starts reading the connection on a background thread. Handlers of the derived class's
        /// events should be attached before, so no message is missed.
        /// </summary>
        public void start()
        {
            new Thread(receiveLoop) { IsBackground = true, Name = "tcp receive " + InstanceId }.Start();
        }

        /// <summary>
        /// Reads and handles one message from the stream; returns false when the peer has closed
        /// the connection.
        /// </summary>
        protected abstract bool receive(Stream stream);

        protected void send(byte[] data)
        {
            lock (sendLock)
            {
                stream.Write(data, 0, data.Length);
            }
        }

        internal void attach(TcpClient client, Action<TCPBaseProtocolHandler> onClosed)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.onClosed = onClosed;
            RemoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            LocalEndPoint = (IPEndPoint)client.Client.LocalEndPoint;
        }

        /// <summary>
        /// Closes the connection; only the first call reports it to the manager.
        /// </summary>
        internal void close()
        {
            if (Interlocked.Exchange(ref isClosed, 1) == 0)
            {
                client.Close();
                onClosed(this);
            }
        }

        private void receiveLoop()
        {
            try
            {
                while (receive(stream))
                {
                }
            }
            catch (Exception ex)
            {
                // A reset connection or a local close ends the loop the same way as an orderly
                // close of the peer.
                Logger.Log.Debug(string.Format("connection {0} (instance id {1}) ended: {2}", RemoteEndPoint, InstanceId, ex.Message));
            }
            finally
            {
                close();
            }
        }
    }
}
