/*
 * Bridges backend TCP connections to an OPC UA client interface. start() builds a
 * UAClientInterface and a UASimulator, and the TCPServersManager singleton begins listening on the
 * configured backend endpoints only once the interface reports through OnClientInterfaceStarted
 * that it runs. Each accepted connection gets its address-space and dynamic-data events wired to
 * handlers that hand every payload to a new background thread, where a worker applies it to the
 * interface and acknowledges the sender. addressSpaceLock serializes those workers with disconnect
 * handling, so only one payload is applied at a time. stop() reverses start by closing listeners,
 * removing subscriptions and dropping the interface and simulator.
 */
using NorsaVex.OPCServer.OPCBackendCommunicationLib;
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.TCPLib;
using NorsaVex.OPCServer.UAInterface;
using static NorsaVex.OPCServer.UAInterface.Logger;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace NorsaVex.OPCServer.OPCServer
{
    public class OPCServer
    {
        #region Constants
        /// <summary>
        /// Warning threshold in milliseconds for one worker run; a run taking 7500 ms logs a
        /// warning, while exactly 7000 ms does not.
        /// </summary>
        private const int PROCESSING_TIME_WARNLEVEL = 7000;
        #endregion

        #region Properties
        public UAClientInterface ClientInterface { get; private set; }
        /// <summary>
        /// Set true only after both the UA interface and the backend listeners are up, and false by
        /// stop(); guarded by runningStateLock because it is written from the
        /// OnClientInterfaceStarted callback as well as from stop().
        /// </summary>
        public bool IsRunning { 
            get { 
                lock(runningStateLock)
                {
                    return _isRunning;
                }
            } 
            private set {
                lock(runningStateLock)
                {
                    _isRunning = value;
                }
            } 
        }
        #endregion

        #region Attributes
        private bool _isRunning;
        private UASimulator simulator;
        private OPCServerSettings opcServerSettings;
        /// <summary>
        /// True once ClientInterface.start() has succeeded; unlike IsRunning it does not wait for
        /// the backend listeners, and it keeps start() and stop() from running twice in a row.
        /// </summary>
        private bool hasStarted;
        private bool extendedAddressSpace;
        private bool simulationSupport;
        private readonly Object runningStateLock = new Object();
        /// <summary>
        /// Serializes address-space parsing, value updates and disconnect handling, which otherwise
        /// run on separate threads, one per received payload.
        /// </summary>
        private readonly Object addressSpaceLock = new Object();
        #endregion

        #region Konstruktor
        public OPCServer(OPCServerSettings opcServerSettings, bool extendedAddressSpace, bool simulationSupport)
        {
            // Makes the TCP manager create OPCBackendServerProtocolHandler instances for incoming
            // connections, which the connect, disconnect and data handlers below cast their
            // handlers to.
            TCPServersManager.Instance.ProtocolHandlerType = typeof(OPCBackendServerProtocolHandler);

            this.opcServerSettings = opcServerSettings;
            this.extendedAddressSpace = extendedAddressSpace;
            this.simulationSupport = simulationSupport;

            ClientInterface = null;
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// Builds the client interface if none exists, without starting it, and delegates
        /// installation to it; uninstallService follows the same path.
        /// </summary>
        public void installService()
        {            
            initClientInterface(opcServerSettings, extendedAddressSpace, simulationSupport);
            ClientInterface.installService();
        }

        public void uninstallService()
        {
            initClientInterface(opcServerSettings, extendedAddressSpace, simulationSupport);
            ClientInterface.uninstallService();
        }

        public void start()
        {
            if (!hasStarted)
            {
                // Removing before adding keeps exactly one subscription per handler, since a
                // failed start leaves the earlier ones in place; removing a delegate that is not
                // subscribed does nothing.
                TCPServersManager.Instance.OnClientConnected -= new EventHandler<TCPBaseProtocolHandler>(OnClientConnected);
                TCPServersManager.Instance.OnClientDisconnected -= new EventHandler<TCPBaseProtocolHandler>(OnClientDisconnected);
                TCPServersManager.Instance.OnClientConnected += new EventHandler<TCPBaseProtocolHandler>(OnClientConnected);
                TCPServersManager.Instance.OnClientDisconnected += new EventHandler<TCPBaseProtocolHandler>(OnClientDisconnected);
                
                try
                {
                    initClientInterface(opcServerSettings, extendedAddressSpace, simulationSupport);
                    // Subscribed before start() so the notification that opens the backend
                    // listeners cannot be missed if it is raised during start().
                    ClientInterface.OnClientInterfaceStarted += new EventHandler<bool>(OnClientInterfaceStarted);
                    // The interface's start() is read as returning false on success, so hasStarted
                    // becomes true exactly when it returns false.
                    hasStarted = ! ClientInterface.start();

                    // On failure the interface and simulator are dropped so the next start()
                    // builds fresh ones. The TCP event subscriptions stay in place; a later
                    // start removes them before adding them again.
                    if (! hasStarted)
                    {
                        NorsaVex.OPCServer.UAInterface.Logger.Log.Error("errors during start of UA client interface");

                        ClientInterface.OnClientInterfaceStarted -= new EventHandler<bool>(OnClientInterfaceStarted);
                        ClientInterface.stop();
                        ClientInterface = null;
                        simulator = null;
                    }
                }
                catch (Exception ex)
                {
                    // An exception while building or starting the interface is logged and leaves
                    // hasStarted false, so start() can be called again; the method name comes from
                    // the current stack frame.
                    Log.Error(new StackFrame().GetMethod().Name +" Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Does nothing unless a start succeeded. Listeners close first so no new backend
        /// connections arrive while the interface is torn down; a later start() then builds a fresh
        /// interface and simulator.
        /// </summary>
        public void stop()
        {
            if (hasStarted)
            {
                TCPServersManager.Instance.stopListening();

                ClientInterface.OnClientInterfaceStarted -= new EventHandler<bool>(OnClientInterfaceStarted);

                TCPServersManager.Instance.OnClientConnected -= new EventHandler<TCPBaseProtocolHandler>(OnClientConnected);
                TCPServersManager.Instance.OnClientDisconnected -= new EventHandler<TCPBaseProtocolHandler>(OnClientDisconnected);

                ClientInterface.stop();
                ClientInterface = null;
                simulator = null;

                hasStarted = false;
                IsRunning = false;
            }
        }

        public void deleteAllPlants()
        {
            if (ClientInterface != null)
            {
                ClientInterface.deleteAllPlants();
            }
        }

        /// <summary>
        /// The simulator exists only from initClientInterface until stop or a failed start clears
        /// it, so startSimulation and stopSimulation do nothing outside that span.
        /// </summary>
        public void startSimulation()
        {
            if (simulator != null)
            {
                simulator.start();
            }
        }

        public void stopSimulation()
        {
            if (simulator != null)
            {
                simulator.stop();
            }
        }

        /// <summary>
        /// Collects only endpoints flagged IsUsed, so three settings with one unused yield two
        /// endpoints; with no settings the list is empty and is passed to startListening as is.
        /// </summary>
        public List<IPEndPoint> getCVMEndPoints()
        {
            List<IPEndPoint> ipEndpoints = new List<IPEndPoint>();

            if (opcServerSettings != null && opcServerSettings.CVMEndPointSettings != null)
            {
                foreach (var endPointSetting in opcServerSettings.CVMEndPointSettings)
                {
                    if (endPointSetting.IsUsed)
                    {
                        ipEndpoints.Add(new IPEndPoint(endPointSetting.IPAddress, endPointSetting.Port));
                    }
                }
            }

            return ipEndpoints;
        }
        #endregion

        #region Private Functions
        private void initClientInterface(OPCServerSettings OPCServerSettings, bool extendedAddressSpace, bool simulationSupport)
        {
            // Creates the interface and its simulator together only when none exists, so install,
            // uninstall and start reuse one instance until stop or a failed start sets it back to
            // null.
            if (ClientInterface == null)
            {
                ClientInterface = new UAClientInterface(OPCServerSettings, extendedAddressSpace, simulationSupport);
                simulator = new UASimulator(ClientInterface);
            }
        }

        /// <summary>
        /// Raised by the client interface with its running state; the backend listeners open only
        /// when it reports true, so backends cannot connect while the UA side has failed.
        /// </summary>
        private void OnClientInterfaceStarted(object sender, bool isRunning)
        {
            try
            {
                if (isRunning)
                {
                    Log.Info("trying to start backend communication");
                    
                    // startListening reports success as false; on true the listeners are stopped
                    // again so none stay open while IsRunning remains false.
                    if (! TCPServersManager.Instance.startListening(getCVMEndPoints()))
                    {
                        NorsaVex.OPCServer.UAInterface.Logger.Log.Info(string.Format("backend communication has been started successfully"));

                        NorsaVex.OPCServer.UAInterface.Logger.Log.Info(string.Format("------  backend communication endpoints ------"));
                        foreach (IPEndPoint ep in TCPServersManager.Instance.getListenerEndPoints())
                        {
                            NorsaVex.OPCServer.UAInterface.Logger.Log.Info(string.Format("   {0}", ep));
                        }                        

                        IsRunning = true;
                    }
                    else
                    {
                        NorsaVex.OPCServer.UAInterface.Logger.Log.Error(string.Format("errors during start of backend communication interface"));

                        TCPServersManager.Instance.stopListening();
                    }             
                }
                else
                {
                    NorsaVex.OPCServer.UAInterface.Logger.Log.Info(string.Format("backend communication will not be started due to errors in UA client interface"));
                }
            }
            catch (Exception ex)
            {
                Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Wires the connection's data events before calling start() on its handler, so no
        /// address-space or value message arrives without a subscriber.
        /// </summary>
        private void OnClientConnected(object sender, TCPBaseProtocolHandler protocolHandler)
        {
            OPCBackendServerProtocolHandler opcProtocolHandler = protocolHandler as OPCBackendServerProtocolHandler;
            // LocalEndPoint may be null and is then logged as not available.
            NorsaVex.OPCServer.UAInterface.Logger.Log.Info(string.Format("new backend connection from remote endpoint: {0}, local endpoint: {1}, sender: {2}, instance id: {3}", protocolHandler.RemoteEndPoint, protocolHandler.LocalEndPoint != null ? protocolHandler.LocalEndPoint.ToString() : "not available", sender.GetType(), protocolHandler.InstanceId));

            opcProtocolHandler.OnAddressSpaceReceived +=  OnAddressSpaceReceived;          
            opcProtocolHandler.OnDynamicDataReceived += OnDynamicDataReceived;

            opcProtocolHandler.start();
        }

        private void OnClientDisconnected(object sender, TCPBaseProtocolHandler protocolHandler)
        {
            OPCBackendServerProtocolHandler opcProtocolHandler = protocolHandler as OPCBackendServerProtocolHandler;
            NorsaVex.OPCServer.UAInterface.Logger.Log.Info(string.Format("disconnected from backend with remote endpoint: {0}, local endpoint: {1}, sender: {2}, instance id: {3}", protocolHandler.RemoteEndPoint, protocolHandler.LocalEndPoint != null ? protocolHandler.LocalEndPoint.ToString() : "not available", sender.GetType(), protocolHandler.InstanceId));

            // Taken so unsubscribing and reporting the lost connection do not interleave with a
            // worker that is applying data from this or another connection.
            lock (addressSpaceLock)
            { 
                try
                {
                    opcProtocolHandler.OnAddressSpaceReceived -= OnAddressSpaceReceived;
                    opcProtocolHandler.OnDynamicDataReceived -= OnDynamicDataReceived;

                    if (ClientInterface != null)
                    {
                        // Identifies the disconnected backend to the interface by its remote
                        // endpoint.
                        ClientInterface.signalCVMConnectionLost(protocolHandler.RemoteEndPoint);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                }
            }
        }

        private void addressSpaceWorker(OPCBackendServerProtocolHandler protocolHandler, byte[] addressSpace)
        {
            // Timing starts before the lock, so the warning below also counts time spent waiting
            // behind other workers: 5000 ms waiting plus 2500 ms parsing gives 7500 ms and a
            // warning.
            DateTime startTime = DateTime.Now;

            lock (addressSpaceLock)
            {
                try
                {
                    Log.Debug(string.Format("address space worker starting execution, remote endpoint: {0}, local endpoint: {1}, instancd id: {2}", protocolHandler.RemoteEndPoint, protocolHandler.LocalEndPoint != null ? protocolHandler.LocalEndPoint.ToString() : "not available", protocolHandler.InstanceId));

                    // After stop() the interface is null, and the payload is dropped without any
                    // acknowledgement.
                    if (ClientInterface != null)
                    {
                        // parseAddressSpace returning true maps to ACK_NEGATIVE and false to
                        // ACK_POSITIVE, the same false-means-success reading used for start() and
                        // startListening.
                        protocolHandler.ackAddressSpaceReceived(ClientInterface.parseAddressSpace(addressSpace, protocolHandler.RemoteEndPoint, protocolHandler.LocalEndPoint) ? OPCCodec.ACKFLAG.ACK_NEGATIVE : OPCCodec.ACKFLAG.ACK_POSITIVE);
                    }

                    TimeSpan elapsedTime = DateTime.Now.Subtract(startTime);

                    // The cast truncates to whole milliseconds, so 7000.9 ms counts as 7000 and
                    // does not warn.
                    if ((int) elapsedTime.TotalMilliseconds > PROCESSING_TIME_WARNLEVEL)
                    {
                        Log.Warn(string.Format("long processing time of address space: remote endpoint {0}, local endpoint: {1}, instance id: {2}, limit: {3}, processing time: {4}", protocolHandler.RemoteEndPoint, protocolHandler.LocalEndPoint != null ?  protocolHandler.LocalEndPoint.ToString() : "not available", protocolHandler.InstanceId, PROCESSING_TIME_WARNLEVEL, (int) elapsedTime.TotalMilliseconds));
                    }
                    
                    Log.Debug(string.Format("address space worker finished, remote endpoint: {0}, local endpoint: {1}, instance id: {2}", protocolHandler.RemoteEndPoint, protocolHandler.LocalEndPoint != null ? protocolHandler.LocalEndPoint.ToString() : "not available", protocolHandler.InstanceId));
                }
                catch (Exception ex)
                {
                    Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                }
            }
        }

        private void OnAddressSpaceReceived(object sender, byte[] addressSpace)
        {
            OPCBackendServerProtocolHandler opcProtocolHandler = sender as OPCBackendServerProtocolHandler;

            Log.Info(string.Format("address space received from remote endpoint: {0}, local endpoint: {1}, size: {2}, instance id: {3}", opcProtocolHandler.RemoteEndPoint, opcProtocolHandler.LocalEndPoint != null ? opcProtocolHandler.LocalEndPoint.ToString() : "not available", addressSpace.Length, opcProtocolHandler.InstanceId));

            // Parsing runs on its own background thread so the event returns at once, and
            // background threads do not keep the process alive at exit. Threads may take
            // addressSpaceLock in any order, so two quick payloads are not guaranteed to be
            // applied in arrival order.
            new Thread(()=>{ addressSpaceWorker(opcProtocolHandler, addressSpace); }) { IsBackground = true }.Start();
        }

        private void updateWorker(OPCBackendServerProtocolHandler protocolHandler, byte[] values)
        {
            DateTime startTime = DateTime.Now;

            lock (addressSpaceLock)
            {
                try
                {
                    if (ClientInterface != null)
                    {                        
                        // A true result is answered with ACK_NEGATIVE; on false this worker sends
                        // no acknowledgement.
                        if (ClientInterface.updateValueCache(values))
                        {
                            protocolHandler.ackData(OPCCodec.ACKFLAG.ACK_NEGATIVE);
                        }
                    } 

                    TimeSpan elapsedTime = DateTime.Now.Subtract(startTime);

                    if ((int)elapsedTime.TotalMilliseconds > PROCESSING_TIME_WARNLEVEL)
                    {
                        Log.Warn(string.Format("long processing time of values: remote endpoint {0}, local endpoint: {1}, instance id: {2}, limit: {3}, processing time: {4}", protocolHandler.RemoteEndPoint, protocolHandler.LocalEndPoint != null ? protocolHandler.LocalEndPoint.ToString() : "not available", protocolHandler.InstanceId, PROCESSING_TIME_WARNLEVEL, (int)elapsedTime.TotalMilliseconds));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(new StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                }
            }
        }

        private void OnDynamicDataReceived(object sender, byte[] values)
        {
            OPCBackendServerProtocolHandler opcProtocolHandler = sender as OPCBackendServerProtocolHandler;

            Log.Debug(string.Format("values received from remote endpoint: {0}, local endpoint: {1}, size: {2}, instance id: {3}", opcProtocolHandler.RemoteEndPoint, opcProtocolHandler.LocalEndPoint != null ? opcProtocolHandler.LocalEndPoint.ToString() : "not available", values.Length, opcProtocolHandler.InstanceId));
            
            // Like address spaces, each value block gets its own background thread and waits for
            // addressSpaceLock, so a long address-space parse holds back every value update queued
            // behind it.
            new Thread(() => { updateWorker(opcProtocolHandler, values); }) { IsBackground = true }.Start();
        }
        #endregion
    }
}
