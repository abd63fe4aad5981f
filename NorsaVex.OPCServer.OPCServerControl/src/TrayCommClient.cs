/*
 * Keeps a duplex WCF connection over net.tcp to the server's tray communication service, owned by
 * a dedicated background thread. start launches that thread and blocks until it signals either a
 * successful connect or its own exit. The thread then holds the channel open until stop sets the
 * cancel event, after which it disconnects and clears the connection state. The request methods
 * share startLock with start and stop and call the channel only while IsConnected is true.
 * Callbacks pushed by the server arrive through the TrayCommCallbacks instance handed to the
 * channel factory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using NorsaVex.OPCServer.TrayCommunicationLib;

namespace NorsaVex.OPCServer.OPCServerControl
{
    public class TrayCommClient
    {
        /// <summary>
        /// maximum time in milliseconds to wait for unit to start
        /// </summary>
        private const int CLIENTTHREAD_START_TIME = 60000;
        /// <summary>
        /// maximum time in milliseconds to wait for client thread to end
        /// </summary>
        private const int CLIENTTHREAD_STOP_TIME = 60000;
        /// <summary>
        /// cancel event if communication is not established after NN seconds
        /// </summary>
        private const int WCF_OPEN_TIMEOUT = 30;
        /// <summary>
        /// source is probably that server has been shut down
        /// </summary>
        private const int WCF_CLOSE_TIMEOUT = 10;
        /// <summary>
        /// messages should not take longer than NN seconds to send
        /// </summary>
        private const int WCF_SEND_TIMEOUT = 20;


        private readonly string connectionString;

        /// <summary>
        /// Gets the tray communication callbacks provider.
        /// </summary>
        public TrayCommCallbacks TrayServerCallbacks { get; private set; }
        /// <summary>
        /// stop sets this to release the worker from its wait. start resets it first, because a
        /// fresh worker would otherwise find it set and disconnect right after connecting.
        /// </summary>
        private ManualResetEvent cancelEvent = new ManualResetEvent(false);
        private Thread trayCommClientThread;
        /// <summary>
        /// The worker signals this once it has connected or once it exits for any reason, so start
        /// does not wait the full timeout after a quick failure; a new one is created on each
        /// start.
        /// </summary>
        private ManualResetEvent trayCommClientThreadAlive;
        private WaitHandle waiter = new ManualResetEvent(false);
        /// <summary>
        /// Serialises start, stop and every request method, so a request never runs while the
        /// worker thread is being created or stopped.
        /// </summary>
        private object startLock = new object();

        /// <summary>
        /// Both are assigned by the worker thread when it connects and cleared in its finally
        /// block; request methods use the channel only while IsConnected is true.
        /// </summary>
        private DuplexChannelFactory<ITrayCommService> channelFactory;
        private ITrayCommService channel;

        /// <summary>
        /// guards the connection state to the OPC server
        /// </summary>
        private readonly object connectionStateLock = new object();
        /// <summary>
        /// keeps track of our running thread state
        /// </summary>
        private bool IsThreadAlive => this.trayCommClientThread == null ? false : this.trayCommClientThread.IsAlive;
        private bool _isConnected;
        /// <summary>
        /// keeps track if our WCF client is still connected to OPC server
        /// </summary>
        private bool IsConnected
        {
            get
            {
                lock (this.connectionStateLock)
                {
                    return this._isConnected;
                }
            }
            set
            {
                lock (this.connectionStateLock)
                {
                    this._isConnected = value;
                }
            }
        }

        /// <summary>
        /// Only stores the address and creates the callback object; no connection is attempted
        /// until start.
        /// </summary>
        public TrayCommClient(string bindingUrl)
        {
            this.TrayServerCallbacks = new TrayCommCallbacks();
            this.connectionString = bindingUrl + "/TrayCommService";
        }

        /// <summary>
        /// check if WCF connection is still alive and OPC server is running
        /// </summary>
        public bool CheckConnection(out bool isWorking)
        {
            // Returns true only when the client was connected and the IsWorking call completed,
            // with isWorking holding the server's answer. If the client is not connected, or the
            // call throws, both stay false.
            bool _result = false;
            isWorking = false;

            Logger.Log.Debug("request check of OPC server running state");
            try
            {
                lock (this.startLock)
                {
                    if (this.IsConnected == true)
                    {
                        isWorking = this.channel.IsWorking();
                        _result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("not connected anymore");
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }

            return _result;
        }

        /// <summary>
        /// get log events from OPC server
        /// </summary>
        public List<TrayCommLogEvent> GetLogEvents()
        {
            // Null, not an empty list, is returned when the client is disconnected or the call
            // fails.
            List<TrayCommLogEvent> _result = null;

            Logger.Log.Debug("request log messages");
            try
            {
                lock (this.startLock)
                {
                    if (this.IsConnected == true)
                    {
                        _result = this.channel.getLogEvents();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }

            return _result;
        }

        /// <summary>
        /// get full OPC server state
        /// </summary>
        public TrayComOPCServerStatus GetOPCServerState()
        {
            // Stays null when the client is disconnected or the call throws, so callers get null
            // instead of an exception.
            TrayComOPCServerStatus _result = null;

            Logger.Log.Debug("request full OPC server state");
            try
            {
                lock (this.startLock)
                {
                    if (this.IsConnected == true)
                    {
                        _result = this.channel.getOPCServerStatus();
                        Logger.Log.Debug("full OPC server state received");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }

            return _result;
        }

        /// <summary>
        /// request OPC server to log system info
        /// </summary>
        public void LogSystemInfo()
        {
            Logger.Log.Debug("request to log system info");
            try
            {
                lock (this.startLock)
                {
                    if (this.IsConnected == true)
                    {
                        // Nothing is returned, and a failure only appears in the log.
                        this.channel.logSystemInfo();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// starts trying to connect to WCF tray communication server
        /// </summary>
        public void start()
        {
            try
            {
                lock (this.startLock)
                {
                    // Does nothing while a worker thread is still alive, so a repeated start does
                    // not open a second connection.
                    if (this.IsThreadAlive == false)
                    {
                        Logger.Log.Debug("trying to start tray communication");

                        // start worker thread
                        this.cancelEvent.Reset();
                        // Cleared before the new thread runs, so request methods skip the channel
                        // until the worker has connected.
                        this.IsConnected = false;
                        this.trayCommClientThread = new Thread(() => { this.trayCommClientThreadWorker(this.connectionString, this.TrayServerCallbacks); });
                        this.trayCommClientThread.IsBackground = true;
                        this.trayCommClientThreadAlive = new ManualResetEvent(false);
                        this.trayCommClientThread.Start();
                        // Blocks the caller, while it holds startLock, for up to 60 s. A true
                        // result does not mean connected, since the worker also signals on
                        // failure. The timeout exception is caught below and logged only at debug
                        // level, so start never throws.
                        if (this.trayCommClientThreadAlive.WaitOne(CLIENTTHREAD_START_TIME) == false)
                        {
                            throw new Exception($"client thread not alive after {CLIENTTHREAD_START_TIME / 1000} seconds");
                        }

                        Logger.Log.Debug("tray communication client thread has been started");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }
        /// <summary>
        /// stop trying to connect to WCF tray communication server
        /// </summary>
        public void stop()
        {
            try
            {
                lock (this.startLock)
                {
                    // With no live thread this is a no-op, which also covers a worker that already
                    // exited after a failed connect.
                    if (this.IsThreadAlive == true)
                    {
                        Logger.Log.Info("trying to stop tray communication");

                        // stop thread and disconnect
                        this.cancelEvent.Set();
                        // Waits up to 60 s for the worker to disconnect and exit, then aborts it;
                        // the worker logs the ThreadAbortException and its finally block still
                        // resets the state.
                        if (this.trayCommClientThread.Join(CLIENTTHREAD_STOP_TIME) == false)
                        {
                            this.trayCommClientThread.Abort();
                        }
                        Logger.Log.Info("tray communication client thread has been stopped successfully");
                        // Clearing the reference makes IsThreadAlive false, so the next start
                        // creates a new worker.
                        this.trayCommClientThread = null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// restart connection
        /// </summary>
        public void restart()
        {
            this.stop();
            this.start();
        }

        /// <summary>
        /// Runs for the whole life of the worker thread: it builds the binding, opens the channel,
        /// calls connect, publishes the connected state and then waits on cancelEvent.
        /// </summary>
        private void trayCommClientThreadWorker(string connectionString, TrayCommCallbacks trayServerCallbacks)
        {
            bool _cancel = false;

            try
            {
                Thread.CurrentThread.Name = $"tray comm client thread: id {Thread.CurrentThread.ManagedThreadId} ({System.AppDomain.GetCurrentThreadId()})";
                Logger.Log.Debug(string.Format("thread has started", Array.Empty<object>()));
                // Each pass either sets _cancel after the wait or throws out to the handlers
                // below, so one thread makes one connection attempt; another attempt needs start
                // or restart.
                while (_cancel == false)
                {
                    NetTcpBinding traycommBinding = new NetTcpBinding();
                    // Timeouts are whole seconds: 30 s to open, 10 s to close and 20 s per send.
                    traycommBinding.OpenTimeout = new TimeSpan(0, 0, TrayCommClient.WCF_OPEN_TIMEOUT);
                    traycommBinding.CloseTimeout = new TimeSpan(0, 0, TrayCommClient.WCF_CLOSE_TIMEOUT);
                    traycommBinding.SendTimeout = new TimeSpan(0, 0, TrayCommClient.WCF_SEND_TIMEOUT);
                    // Accepts incoming messages of up to 20,000,000 bytes.
                    traycommBinding.MaxReceivedMessageSize = 20000000;
                    // The factory is kept in a field so the outer finally can close it and log its
                    // address after the using block has ended.
                    using (this.channelFactory = new DuplexChannelFactory<ITrayCommService>(trayServerCallbacks, traycommBinding, new EndpointAddress(connectionString)))
                    {
                        try
                        {
                            this.channel = this.channelFactory.CreateChannel();
                            this.channel.connect();
                            // Signalled only after connect returns, so a waiting start sees
                            // IsConnected become true right after it resumes.
                            this.trayCommClientThreadAlive.Set();

                            this.IsConnected = true;
                            Logger.Log.Info($"traycomm connected to endpoint {this.channelFactory.Endpoint.Address}");

                            // now WCF communication is working
                            this.cancelEvent.WaitOne();
                            _cancel = true;
                        }
                        finally
                        {
                            // disconnect is sent only after a normal cancel; when connect fails,
                            // the exception passes straight out to the handlers.
                            if (_cancel == true)
                            {
                                this.channel.disconnect();
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            catch (ProtocolException ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            catch (EndpointNotFoundException ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            catch (CommunicationObjectFaultedException ex)
            {
                // A faulted channel is treated as a failed connect and, unlike the other failures,
                // logged only at debug level.
                Logger.Log.Debug("could not connect to OPC Server");
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            finally
            {
                // Runs on every exit path. It marks the client disconnected before signalling, so
                // a start waiting after a failure resumes with IsConnected false.
                this.IsConnected = false;
                this.channel = null;
                if (this.channelFactory != null)
                {
                    this.channelFactory.Close();
                    Logger.Log.Debug($"traycomm not connected to endpoint {this.channelFactory.Endpoint.Address}");
                }

                this.trayCommClientThreadAlive.Set();
                Logger.Log.Debug(string.Format("thread has terminated", new object[0]));
            }
        }
    }
}
