/*
 * Implements the WCF tray-communication contract. connect stores each client's callback channel in
 * the static connectedClients list, which callbackLock guards. IsWorking and doBroadcast call back
 * every stored client and remove any whose callback throws. The constructor publishes itself in
 * the static TrayCommService property, through which the broadcast thread in
 * OPCServerTrayCommServer reaches doBroadcast. The other operations read state from Program:
 * recorded log entries, a status snapshot of UA endpoints, backend connections and sessions, and a
 * system-info dump that runs on a background thread.
 */
using NorsaVex.OPCServer.OPCServer;
using NorsaVex.OPCServer.OPCUtils;
using NorsaVex.OPCServer.TrayCommunicationLib;
using static NorsaVex.OPCServer.UAInterface.Logger;
using log4net.Core;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

namespace NorsaVex.OPCServer.OPCServer
{
    public class OPCServerTrayCommService : ITrayCommService
    {
        /// <summary>
        /// Static, so every instance of the class shares one lock and one client list.
        /// </summary>
        static object callbackLock = new object();
        /// <summary>
        /// connect adds without checking, so a client that connects twice appears twice; disconnect
        /// removes one occurrence.
        /// </summary>
        static List<ITrayCommCallbacks> connectedClients = new List<ITrayCommCallbacks>();
        /// <summary>
        /// Holds the most recently constructed instance; the broadcast thread reads it without
        /// taking callbackLock.
        /// </summary>
        public static OPCServerTrayCommService TrayCommService { get; private set; } = null;

        /// <summary>
        /// Each new instance replaces TrayCommService; doBroadcast works on the shared static list,
        /// so any instance reaches every client.
        /// </summary>
        public OPCServerTrayCommService()
        {
            TrayCommService = this;
        }

        /// <summary>
        /// Reads OperationContext.Current, so it works only inside a WCF operation whose contract
        /// has a callback channel of type ITrayCommCallbacks.
        /// </summary>
        public void connect()
        {
            lock(callbackLock)
            {
                connectedClients.Add(OperationContext.Current.GetCallbackChannel<ITrayCommCallbacks>());
            }
        }

        /// <summary>
        /// Removes the caller's callback channel if the list contains it by List equality; an
        /// unknown caller leaves the list unchanged.
        /// </summary>
        public void disconnect()
        {
            lock (callbackLock)
            {
                ITrayCommCallbacks callback = OperationContext.Current.GetCallbackChannel<ITrayCommCallbacks>();
                if(connectedClients.Contains(callback))
                {
                    connectedClients.Remove(callback);
                }
            }
        }

        /// <summary>
        /// Serves as a heartbeat. It pings every client with OnCheckCallback, drops those whose
        /// call throws, then returns Program.OpcServer.IsRunning. Any other exception, for example
        /// while Program.OpcServer is still null, returns false.
        /// </summary>
        public bool IsWorking()
        {
            bool rc = false;
            try
            {
                // Failed clients are collected and removed after the loop, because removing from
                // connectedClients inside the foreach would invalidate its enumerator.
                List<ITrayCommCallbacks> removedClients = new List<ITrayCommCallbacks>();
                lock(callbackLock)
                {
                    foreach (ITrayCommCallbacks callback in connectedClients)
                    {
                        try
                        {
                            // Runs while callbackLock is held, so a slow client delays connect,
                            // disconnect and broadcasts until its call returns or fails.
                            callback.OnCheckCallback();
                        }
                        catch
                        {
                            removedClients.Add(callback);
                        }
                    }
                    foreach (ITrayCommCallbacks removedClient in removedClients)
                    {
                        connectedClients.Remove(removedClient);
                    }
                }
                rc = Program.OpcServer.IsRunning;
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return rc;
        }

        /// <summary>
        /// Copies recorder entries into serialisable TrayCommLogEvent objects. The check runs after
        /// each add and breaks when the value before incrementing is 1000, so at most 1001 entries
        /// are returned (count is 0 after the first add and 1000 after the 1001st). On an
        /// exception, the entries copied so far are still returned.
        /// </summary>
        public List<TrayCommLogEvent> getLogEvents()
        {
            List<TrayCommLogEvent> rc = new List<TrayCommLogEvent>();
            try
            {
                // The foreach casts each element to LoggingEvent; an element of another type
                // throws InvalidCastException, which is caught below.
                object[] logevents = Program.recorder.LogEvents;
                int count = 0;
                foreach (LoggingEvent loggingEvent in logevents)
                {
                    rc.Add(new TrayCommLogEvent()
                    {
                        TimeStamp = loggingEvent.TimeStamp,
                        ThreadName = loggingEvent.ThreadName,
                        Level = loggingEvent.Level.ToString(),
                        Message = loggingEvent.RenderedMessage,
                        LoggerName = loggingEvent.LoggerName
                    });
                    if (count++ == 1000)
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
            return rc;
        }

        /// <summary>
        /// Returns null when Program.OpcServer.ClientInterface is null or any step throws, so
        /// callers must handle null. Otherwise all four lists are created, possibly empty.
        /// </summary>
        public TrayComOPCServerStatus getOPCServerStatus()
        {
            TrayComOPCServerStatus status = new TrayComOPCServerStatus();
            try
            {
                if(Program.OpcServer.ClientInterface != null)
                {
                    bool certificateOK;
                    // certificateOK is filled by the same call and copied into the status after
                    // the loop.
                    var clientEndpointStatus = Program.OpcServer.ClientInterface.getUAEndPoints(out certificateOK);
                    status.ClientEndPointStatus = new List<TrayCommClientEndPointStatus>();
                    foreach (var endpointStatus in clientEndpointStatus)
                    {
                        status.ClientEndPointStatus.Add(new TrayCommClientEndPointStatus()
                        {
                            LocalUrl = endpointStatus.EndPointDescription.EndpointUrl,
                            SecurityPolicyUri = NormeTra.UaBase.SecurityProfiles.GetDisplayName(endpointStatus.EndPointDescription.SecurityPolicyUri),
                            SecurityMode = endpointStatus.EndPointDescription.SecurityMode.ToString(),
                            TransportProfileUri = NormeTra.UaBase.TransportProfiles.GetDisplayName(endpointStatus.EndPointDescription.TransportProfileUri),
                            Status = endpointStatus.Status.ToString()
                        });
                    }
                    status.CertificateOK = certificateOK;

                    var plantdescriptors = Program.OpcServer.ClientInterface.getPlantDescriptors();
                    status.BackendEndPointStatus = new List<TrayCommBackendConnectionStatus>();
                    // When getPlantDescriptors returns null, the backend list is left empty
                    // instead of failing.
                    if (plantdescriptors != null)
                    {
                        foreach (var pd in plantdescriptors)
                        {
                            status.BackendEndPointStatus.Add(new TrayCommBackendConnectionStatus()
                            {
                                Plantname = pd.PlantName,
                                RemoteUrl = "tcp://" + pd.RemoteEndPoint.ToString(),
                                LocalUrl = "tcp://" + pd.LocalEndPoint.ToString(),
                                Status = pd.Connected ? "Connected" : "Not connected"
                            });
                        }
                    }
                    status.ConfiguredBackendEndPoints = new List<TrayCommEndPoint>();
                    foreach (var endpoint in Program.OpcServer.getCVMEndPoints())
                    {
                        if (TCPLib.TCPServersManager.Instance.IsListening(endpoint))
                        {
                            status.ConfiguredBackendEndPoints.Add(new TrayCommEndPoint()
                            {
                                LocalUrl = "tcp://" + endpoint.ToString(),
                                Status = "Listening"
                            });
                        }
                        else
                        {
                            status.ConfiguredBackendEndPoints.Add(new TrayCommEndPoint()
                            {
                                LocalUrl = "tcp://" + endpoint.ToString(),
                                Status = "Bad"
                            });
                        }
                    }

                    status.SessionStatus = new List<TrayCommSessionStatus>();
                    // Looks up each key's value; a transport of opc.tcp is reported as
                    // UaTcpTransport, and any other value passes through unchanged.
                    foreach (var session in Program.OpcServer.ClientInterface.SessionList.Keys)
                    {
                        var sessionInfo = Program.OpcServer.ClientInterface.SessionList[session];
                        status.SessionStatus.Add(new TrayCommSessionStatus()
                        {
                            SessionName = sessionInfo.SessionName,
                            TransportProfileUri = sessionInfo.TransportProtocolUri == "opc.tcp" ? "UaTcpTransport" : sessionInfo.TransportProtocolUri,
                            SecurityPolicyUri = sessionInfo.SecurityPolicyUri,
                            SecurityMode = sessionInfo.SecurityMode,
                            Identity = sessionInfo.Identity
                        });
                    }
                }
                else
                {
                    status = null;
                }
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
                status = null;
            }
            return status;
        }

        /// <summary>
        /// Returns at once and logs on a background thread, so the WCF call is not held while
        /// system info is gathered; the thread is cut off if the process exits.
        /// </summary>
        public void logSystemInfo()
        {
            Thread thread = new Thread(() => trayCommLogSystemInfoThreadWorker());
            thread.IsBackground = true;
            thread.Start();
        }

        private void trayCommLogSystemInfoThreadWorker()
        {
            UAInterface.Logger.LogSystemInfo();
        }

        /// <summary>
        /// Called by the broadcast thread. Sends one log event to every client under callbackLock
        /// and removes clients whose OnLogEvent throws, in the same way as IsWorking.
        /// </summary>
        public void doBroadcast(LoggingEvent logEvent)
        {
            try
            {
                List<ITrayCommCallbacks> removedClients = new List<ITrayCommCallbacks>();
                lock (callbackLock)
                {
                    foreach (ITrayCommCallbacks callback in connectedClients)
                    {
                        try
                        {
                            // Copies the same fields as getLogEvents, so live and recorded entries
                            // reach clients in the same form.
                            callback.OnLogEvent(new TrayCommLogEvent()
                            {
                                TimeStamp = logEvent.TimeStamp,
                                ThreadName = logEvent.ThreadName,
                                Level = logEvent.Level.ToString(),
                                Message = logEvent.RenderedMessage,
                                LoggerName = logEvent.LoggerName
                            });
                        }
                        catch
                        {
                            removedClients.Add(callback);
                        }
                    }
                    foreach (ITrayCommCallbacks removedClient in removedClients)
                    {
                        connectedClients.Remove(removedClient);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType() + " from " + ex.Source + ": " + ex.Message);
                Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception Stack: " + ex.StackTrace);
            }
        }
    }
}
