using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NorsaVex.OPCServer.TCPLib
{
    /// <summary>
    /// Listens on a set of endpoints and hands every accepted connection to a new instance of
    /// ProtocolHandlerType. Both events have the connection's handler as sender and argument.
    /// </summary>
    public class TCPServersManager
    {
        public static TCPServersManager Instance { get; } = new TCPServersManager();

        /// <summary>
        /// Type of the handler created per accepted connection: a TCPBaseProtocolHandler with a
        /// public parameterless constructor.
        /// </summary>
        public Type ProtocolHandlerType { get; set; }

        public event EventHandler<TCPBaseProtocolHandler> OnClientConnected;
        public event EventHandler<TCPBaseProtocolHandler> OnClientDisconnected;

        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<TCPBaseProtocolHandler> handlers = new List<TCPBaseProtocolHandler>();
        private readonly object stateLock = new object();

        private TCPServersManager()
        {
        }

        /// <summary>
        /// Starts a listener per endpoint. Returns false when all of them listen, true when any
        /// failed; the ones that started keep listening until stopListening.
        /// </summary>
        public bool startListening(List<IPEndPoint> endPoints)
        {
            bool errors = false;
            foreach (IPEndPoint endPoint in endPoints)
            {
                try
                {
                    TcpListener listener = new TcpListener(endPoint);
                    listener.Start();
                    lock (stateLock)
                    {
                        listeners.Add(listener);
                    }
                    new Thread(() => acceptLoop(listener)) { IsBackground = true, Name = "tcp listener " + endPoint }.Start();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(string.Format("cannot listen on {0}: {1}", endPoint, ex.Message));
                    errors = true;
                }
            }
            return errors;
        }

        /// <summary>
        /// Stops every listener and closes every accepted connection; each closed connection
        /// raises OnClientDisconnected.
        /// </summary>
        public void stopListening()
        {
            List<TCPBaseProtocolHandler> openHandlers;
            lock (stateLock)
            {
                foreach (TcpListener listener in listeners)
                {
                    listener.Stop();
                }
                listeners.Clear();
                openHandlers = new List<TCPBaseProtocolHandler>(handlers);
            }
            foreach (TCPBaseProtocolHandler handler in openHandlers)
            {
                handler.close();
            }
        }

        /// <summary>
        /// The endpoints actually bound, so a configured port 0 shows the port given by the system.
        /// </summary>
        public List<IPEndPoint> getListenerEndPoints()
        {
            lock (stateLock)
            {
                return listeners.ConvertAll(x => (IPEndPoint)x.LocalEndpoint);
            }
        }

        /// <summary>
        /// Compares address and port, not the instance.
        /// </summary>
        public bool IsListening(IPEndPoint endPoint)
        {
            return getListenerEndPoints().Exists(x => x.Equals(endPoint));
        }

        private void acceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop() ends a pending accept with an exception.
                    return;
                }

                try
                {
                    TCPBaseProtocolHandler handler = (TCPBaseProtocolHandler)Activator.CreateInstance(ProtocolHandlerType);
                    handler.attach(client, onHandlerClosed);
                    lock (stateLock)
                    {
                        // A connection accepted while stopListening ran is not kept open.
                        if (!listeners.Contains(listener))
                        {
                            client.Close();
                            return;
                        }
                        handlers.Add(handler);
                    }
                    OnClientConnected?.Invoke(handler, handler);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(string.Format("cannot handle connection on {0}: {1}", listener.LocalEndpoint, ex.Message));
                    client.Close();
                }
            }
        }

        private void onHandlerClosed(TCPBaseProtocolHandler handler)
        {
            lock (stateLock)
            {
                handlers.Remove(handler);
            }
            OnClientDisconnected?.Invoke(handler, handler);
        }
    }
}
