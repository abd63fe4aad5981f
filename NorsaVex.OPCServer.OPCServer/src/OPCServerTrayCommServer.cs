/*
 * Hosts the tray communication WCF service on its own background thread and passes log events to
 * connected tray clients through a second, broadcast thread. start creates the server thread,
 * waits until the ServiceHost is open, then creates the broadcast events and starts the broadcast
 * thread. stop sets cancelEvent, joins the server thread, then sets the Exit event and joins the
 * broadcast thread. broadcastLoggingEvent hands over one event at a time through the shared
 * loggingEvent field, and broadcastEnabledEvent acts as a one-slot gate that the broadcast thread
 * reopens after each send. startLock serialises start and stop.
 */
using NorsaVex.OPCServer.OPCServer;
using NorsaVex.OPCServer.TrayCommunicationLib;
using static NorsaVex.OPCServer.UAInterface.Logger;
using log4net.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace NorsaVex.OPCServer.OPCServer
{
    /// <summary>
    /// Index positions in broadcastThreadEvents, with Count sizing the array; WaitAny returns the
    /// lowest signalled index, so a pending Data event is handled before Exit when both are set.
    /// </summary>
    public enum eBroadcastThreadEventPos { Data, Exit, Count }

    public class OPCServerTrayCommServer
    {
        /// <summary>
        /// WCF base address for the server thread; Program passes the configured binding URL.
        /// </summary>
        string bindingUrl = null;
        /// <summary>
        /// Runs the ServiceHost; it is null before the first start and again after stop, and
        /// IsThreadAlive relies on that.
        /// </summary>
        Thread trayCommServerThread = null;
        /// <summary>
        /// Created anew by each start and set by the worker once host.Open succeeds, so start can
        /// tell that the endpoint is listening.
        /// </summary>
        ManualResetEvent trayCommServerThreadAlive = null;
        /// <summary>
        /// Manual reset: stop sets it to release the worker's wait on the open host.
        /// </summary>
        ManualResetEvent cancelEvent = new ManualResetEvent(false);
        object startLock = new object();
        Thread trayCommBroadcastThread = null;
        /// <summary>
        /// Gate for broadcastLoggingEvent: set while the broadcast thread can take a new event,
        /// reset while one is pending.
        /// </summary>
        ManualResetEvent broadcastEnabledEvent = new ManualResetEvent(false);
        /// <summary>
        /// Entries stay null until start fills them; broadcastLoggingEvent cannot reach them
        /// earlier, because broadcastEnabledEvent is first set only after they exist.
        /// </summary>
        ManualResetEvent[] broadcastThreadEvents = new ManualResetEvent[(int)eBroadcastThreadEventPos.Count];
        /// <summary>
        /// Read by the broadcast thread when the Data event fires; broadcastLoggingEvent assigns
        /// it just before it sets that event.
        /// </summary>
        LoggingEvent loggingEvent = null;

        /// <summary>
        /// In seconds, since it fills the seconds field of a TimeSpan.
        /// </summary>
        private const int WCF_RECEIVE_TIMEOUT = 30;
        /// <summary>
        /// The remaining limits are milliseconds passed to WaitOne and Join.
        /// </summary>
        private const int SERVERTHREAD_START_TIME = 5000;
        private const int SERVERTHREAD_STOP_TIME = 3000;
        private const int BROADCASTTHREAD_STOP_TIME = 3000;
        /// <summary>
        /// How long broadcastLoggingEvent waits for the previous event to be sent; after 500 ms the
        /// new event is dropped, not queued.
        /// </summary>
        private const int BROADCASTTHREAD_PROCESS_TIME = 500;

        /// <summary>
        /// True only while a server thread exists and has not ended; start and stop act only on the
        /// matching state.
        /// </summary>
        private bool IsThreadAlive
        {
            get { if(trayCommServerThread == null) return false; else return trayCommServerThread.IsAlive; }
        }


        public OPCServerTrayCommServer(string bindingUrl)
        {
            this.bindingUrl = bindingUrl;
        }

        /// <summary>
        /// Does nothing while the server thread is alive. If the host is not open within
        /// SERVERTHREAD_START_TIME, the thrown exception is caught below and only logged, so the
        /// broadcast thread is not started and the caller sees no error.
        /// </summary>
        public void start()
        {
            try
            {
                lock (startLock)
                {
                    if (!IsThreadAlive)
                    {
                        // Cleared first, otherwise a cancel left over from an earlier stop would
                        // make the new worker close the host right after opening it.
                        cancelEvent.Reset();
                        trayCommServerThread = new Thread(() => trayCommServerThreadWorker(bindingUrl));
                        trayCommServerThread.IsBackground = true;
                        // Created before Start so the worker never finds it null when it sets it.
                        trayCommServerThreadAlive = new ManualResetEvent(false);
                        trayCommServerThread.Start();
                        if (!trayCommServerThreadAlive.WaitOne(SERVERTHREAD_START_TIME))
                        {
                            throw new Exception($"traycomm server thread not alive after {SERVERTHREAD_START_TIME} seconds");
                        }
                        // Fresh events on each start, so an Exit left set by a previous stop
                        // cannot end the new broadcast thread at once.
                        for (int i = 0; i < broadcastThreadEvents.Length; i++)
                        {
                            broadcastThreadEvents[i] = new ManualResetEvent(false);
                        }
                        // The gate opens only after the Data event exists.
                        broadcastEnabledEvent.Set();
                        this.trayCommBroadcastThread = new Thread(() => trayCommBroadcastThreadWorker());
                        trayCommBroadcastThread.IsBackground = true;
                        trayCommBroadcastThread.Start();
                        Log.Info("traycomm broadcast thread has been started successfully");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Stops the server thread first, then the broadcast thread; each gets its stop time
        /// (SERVERTHREAD_STOP_TIME, BROADCASTTHREAD_STOP_TIME) before Thread.Abort is used.
        /// </summary>
        public void stop()
        {
            try
            {
                lock (startLock)
                {
                    if (IsThreadAlive)
                    {
                        cancelEvent.Set();
                        // Join gives the worker time to close the host; Abort is used only after
                        // 3000 ms.
                        if(!trayCommServerThread.Join(SERVERTHREAD_STOP_TIME))
                        {
                            trayCommServerThread.Abort();
                        }
                        // Cleared so that IsThreadAlive reports false and a later start builds new
                        // threads.
                        trayCommServerThread = null;
                        // Wakes the broadcast thread's WaitAny; a Data event that is already set
                        // sits at a lower index and is sent first.
                        broadcastThreadEvents[(int)eBroadcastThreadEventPos.Exit].Set();
                        if (!trayCommBroadcastThread.Join(BROADCASTTHREAD_STOP_TIME))
                        {
                            trayCommBroadcastThread.Abort();
                        }
                        Log.Info("has been stopped successfully");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Called from the recorder's append callback (see Program). If the previous event is still
        /// being sent after BROADCASTTHREAD_PROCESS_TIME, this event is dropped. The field is
        /// written before Data is set, so the broadcast thread reads the new value.
        /// </summary>
        public void broadcastLoggingEvent(LoggingEvent loggingEvent)
        {
            // Hands the event to the broadcast thread once it has sent the previous one.
            if (broadcastEnabledEvent.WaitOne(BROADCASTTHREAD_PROCESS_TIME))
            {
                // Closes the gate until the broadcast thread has sent this event.
                broadcastEnabledEvent.Reset();
                this.loggingEvent = loggingEvent;
                broadcastThreadEvents[(int)eBroadcastThreadEventPos.Data].Set();
            }
        }

        /// <summary>
        /// Runs on trayCommServerThread. It opens a ServiceHost for OPCServerTrayCommService at
        /// connectionString with a NetTcp endpoint at the relative address TrayCommService, signals
        /// trayCommServerThreadAlive, then blocks until stop. If Open throws, the alive event is
        /// never set and start times out. An Abort from stop ends in the ThreadAbortException
        /// handler and is logged only at Debug level.
        /// </summary>
        private void trayCommServerThreadWorker(string connectionString)
        {
            try
            {
                Thread.CurrentThread.Name = $"tray comm server thread: id {Thread.CurrentThread.ManagedThreadId} ({AppDomain.GetCurrentThreadId()})";
                Log.Info("thread has started");
                using (ServiceHost host = new ServiceHost(typeof(OPCServerTrayCommService), new Uri[] { new Uri(connectionString) }))
                {
                    NetTcpBinding binding = new NetTcpBinding();
                    binding.ReceiveTimeout = new TimeSpan(0, 0, WCF_RECEIVE_TIMEOUT);                
                    host.AddServiceEndpoint(typeof(ITrayCommService), binding, $"TrayCommService");
                    host.Open();
                    // Set only after Open, so start returns once clients can connect.
                    trayCommServerThreadAlive.Set();
                    host.Description.Endpoints.ToList().ForEach(endpoint => {
                        Log.Info($"traycomm is waiting for connections on {endpoint.Address.ToString()}");
                    });
                    // Holds the host open until stop sets cancelEvent; the using block disposes
                    // the host on every path out.
                    cancelEvent.WaitOne();
                    host.Close();
                }
            }
            catch (ThreadAbortException ex)
            {
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            Log.Info($"thread has terminated");
        }

        /// <summary>
        /// Runs on trayCommBroadcastThread. On each Data event it forwards loggingEvent to the
        /// current service instance and reopens the gate; Exit ends the loop. An exception ends the
        /// thread after it is logged.
        /// </summary>
        private void trayCommBroadcastThreadWorker()
        {
            bool cancel = false;
            try
            {
                Thread.CurrentThread.Name = $"traycomm broadcast thread: id {Thread.CurrentThread.ManagedThreadId} ({AppDomain.GetCurrentThreadId()})";
                Log.Info($"thread has started");
                while (!cancel)
                {
                    int pos = WaitHandle.WaitAny(broadcastThreadEvents);
                    switch (pos)
                    {
                        case ((int)eBroadcastThreadEventPos.Data):
                            // TrayCommService stays null until WCF has created a service instance;
                            // until then events are skipped, but the gate still reopens.
                            if(OPCServerTrayCommService.TrayCommService != null)
                            {
                                OPCServerTrayCommService.TrayCommService.doBroadcast(loggingEvent);
                            }
                            broadcastEnabledEvent.Set();
                            // Data is a manual-reset event, so without this Reset WaitAny would
                            // return Data again at once and resend the same event.
                            broadcastThreadEvents[(int)eBroadcastThreadEventPos.Data].Reset();
                            break;
                        case ((int)eBroadcastThreadEventPos.Exit):
                            cancel = true;
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            Log.Info($"thread has terminated");
        }
    }
}
