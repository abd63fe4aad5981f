/*
 * Connects the program to an OPC UA server application. configure turns the OPCServerSettings into
 * application settings, and start, installService or uninstallService then start that application
 * in different ways. Once the server has started, OnServerStarted subscribes to server and session
 * events, records client sessions in SessionList and raises OnClientInterfaceStarted;
 * OnServerStopped removes those subscriptions and clears the list. Address space bytes, value
 * updates and connection loss are passed on to the server manager's node manager, and none of them
 * reaches it while NodeMng is null. Methods returning bool return true for failure and false for
 * success.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;
using NormeTra.UaSchema;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Forms;

using System.Net;

using System.Reflection;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer;
using NorsaVex.CVM.Services.Background.OPCExport.DataTransfer.OPCExportNodes;
using NorsaVex.OPCServer.OPCServerConfiguration;
using NorsaVex.OPCServer.OPCUtils;
using log4net;

namespace NorsaVex.OPCServer.UAInterface
{
    public class UAClientInterface
    {
        /// <summary>
        /// Generic Class to provide common functionality to clients and the cvm connection      
        /// </summary> 
        /// 
        public event EventHandler<bool> OnClientInterfaceStarted;
        /// <summary>
        /// The same object is passed to Start as the server and as the callback state; every data
        /// call checks its NodeMng for null before using it.
        /// </summary>
        private UAServerManager serverManager;
        /// <summary>
        /// Keyed by session object: an entry is added when a session is created, gets its identity
        /// on activation, is removed on closing, and all entries are cleared when the server stops.
        /// </summary>
        public ConcurrentDictionary<Session, UASessionInfo> SessionList { get; private set; }
        private OPCServerSettings OPCServerSettings;

        /// <summary>  
        /// Constructor for objects of type UAClientInterface
        /// </summary>
        public UAClientInterface(OPCServerSettings OPCServerSettings, bool extendedAddressSpace, bool simulationSupport)
        {
            this.serverManager = new UAServerManager(extendedAddressSpace, simulationSupport);
            this.OPCServerSettings = OPCServerSettings;
            this.SessionList = new ConcurrentDictionary<Session, UASessionInfo>();
        }

        public bool start()
        {
            // Starts as true and turns false only after Start returns, so a failed configure or
            // any exception leaves the result at true.
            bool failed = true;
            try
            {
                Logger.Log.Info("trying to start UA client interface");

                // Licenses are registered for the process before an application instance is
                // created; install and uninstall make the same call first.
                ApplicationLicenseManager.AddProcessLicenses(Assembly.GetExecutingAssembly(), "License.lic");

                ApplicationInstance serverApplication = new ApplicationInstance();
                if (configure(serverApplication) == false)
                {
                    // OnServerStarted is the start callback and receives serverManager back as its
                    // state argument, which it casts to UAServerManager.
                    serverApplication.Start(this.serverManager, OnServerStarted, this.serverManager);
                    failed = false;
                }
            }

            catch (Exception ex)
            {
                // StackFrame gives the name of the method it is built in, here start, which
                // prefixes the exception type, source and message; every handler in this class
                // logs the same way.
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }
            return failed;
        }

        public void stop()
        {
            try
            {
                Logger.Log.Info("trying to stop UA client interface");
                this.serverManager.Stop();
                if (serverManager.Application != null)
                {
                    // After Stop the endpoint list is emptied, so getUAEndPoints reports no
                    // endpoints until the next start.
                    serverManager.Application.Endpoints.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        public void installService()
        {
            try
            {
                // Installation is tried only when no service with this name is registered;
                // otherwise the user is told it is already installed.
                if (ServiceHelper.IsInstalled("Compass6000OPCUAServerService") == false)
                {
                    ApplicationLicenseManager.AddProcessLicenses(Assembly.GetExecutingAssembly(), "License.lic");

                    Logger.Log.Info("trying to install OPC server service");
                    ApplicationInstance serverApplication = new ApplicationInstance();
                    if (configure(serverApplication) == false)
                    {
                        // Started without a callback, so OnServerStarted does not run and no
                        // session handlers are attached; the installed state is checked again
                        // right after to pick the message shown.
                        serverApplication.Start(this.serverManager, null, this.serverManager);
                        if (ServiceHelper.IsInstalled("Compass6000OPCUAServerService") == true)
                        {
                            Logger.Log.Info("Compass 6000 OPC UA Server Service has been installed successfully");
                            // Every outcome here ends in a modal message box, so the call does not
                            // return until the user has closed it.
                            MessageBox.Show("Compass 6000 OPC UA Server Service has been installed successfully", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else
                        {
                            Logger.Log.Error("Compass 6000 OPC UA Server Service could not get installed");
                            MessageBox.Show("Compass 6000 OPC UA Server Service could not get installed", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                else
                {
                    Logger.Log.Info("Compass 6000 OPC UA Server Service is already installed");
                    MessageBox.Show("Compass 6000 OPC UA Server Service is already installed. You may have to reboot your computer, if the service cannot get started.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                MessageBox.Show("Errors have occured during the installation of the Compass 6000 OPC UA Server Service. Please have a look into the logfiles!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void uninstallService()
        {
            try
            {
                if (ServiceHelper.IsInstalled("Compass6000OPCUAServerService") == true)
                {
                    ApplicationLicenseManager.AddProcessLicenses(Assembly.GetExecutingAssembly(), "License.lic");

                    Logger.Log.Info("trying to uninstall OPC server service");
                    ApplicationInstance serverApplication = new ApplicationInstance();
                    if (configure(serverApplication) == false)
                    {
                        // Uninstalling goes ahead only when the service is installed and not
                        // running; a running service is reported to the user instead of being
                        // stopped.
                        if (ServiceHelper.IsRunning("Compass6000OPCUAServerService") == false)
                        {
                            // Started with neither a server manager nor a callback; whether the
                            // service was removed is judged only by checking the installed state
                            // afterwards.
                            serverApplication.Start();
                            if (ServiceHelper.IsInstalled("Compass6000OPCUAServerService") == false)
                            {
                                Logger.Log.Info("Compass 6000 OPC UA Server Service uninstalled successfully");
                                MessageBox.Show("Compass 6000 OPC UA Server Service has been uninstalled successfully", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                Logger.Log.Info("Compass 6000 OPC UA Server Service could not get uninstalled");
                                MessageBox.Show("Compass 6000 OPC UA Server Service could not get uninstalled. You may have to reboot your computer!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        else
                        {
                            Logger.Log.Info("Compass 6000 OPC UA Server Service could not get uninstalled, because it has been running");
                            MessageBox.Show("Compass 6000 OPC UA Server Service is currently running. Please stop the service first!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
                else
                {
                    Logger.Log.Info("Compass 6000 OPC UA Server is currently not installed");
                    MessageBox.Show("Compass 6000 OPC UA Server Service is currently not installed", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                MessageBox.Show("Compass 6000 OPC UA Server Service could not get uninstalled", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public List<UAEndPointStatus> getUAEndPoints(out bool certificateOK)
        {
            // Never null: an empty list is returned when there is no application or reading the
            // endpoints fails.
            List<UAEndPointStatus> endpointList = new List<UAEndPointStatus>();
            // certificateOK is changed only after the endpoints were read, so it stays true when
            // there is no application object or reading fails before that point.
            certificateOK = true;

            try
            {
                if (this.serverManager.Application != null)
                {
                    foreach (EndpointDescription endpoint in this.serverManager.Application.Endpoints)
                    {
                        StatusCode status = this.serverManager.Application.GetEndpointStatus(endpoint);
                        endpointList.Add(new UAEndPointStatus() { EndPointDescription = endpoint, Status = status });
                    }
                    // The certificate counts as OK as soon as the application has one, with no
                    // further checks here.
                    certificateOK = this.serverManager.Application.ApplicationCertificate != null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }

            return endpointList;
        }

        public List<UAPlantDescriptor> getPlantDescriptors()
        {
            // Null, not an empty list, tells the caller that the node manager is missing.
            if (this.serverManager.NodeMng != null)
            {
                return this.serverManager.NodeMng.getPlantDescriptors();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// parse address space by transforming the byte stream into an object of type OPCExportPlantNode,
        /// initialize it and let the node manager process the new address space
        /// </summary>
        /// <param name="addressSpace">byte stream containing the complete address space</param>
        /// <param name="remoteEndPoint">the cvm's endpoint</param>
        /// <param name="localEndPoint">the local endpoint as provided by CVM</param>
        public bool parseAddressSpace(byte[] addressSpace, IPEndPoint remoteEndPoint, IPEndPoint localEndPoint)
        {
            // ToObj turns the bytes into the plant node tree; a null result is logged as a missing
            // root node and true is returned.
            OPCExportPlantNode plant = addressSpace.ToObj<OPCExportPlantNode>();
            bool failed = true;

            if (plant != null)
            {
                // Initialize runs before the node manager sees the plant, even when the node
                // manager then turns out to be missing.
                plant.Initialize();

                // Returns true without processing when the node manager is missing, the same as a
                // failed parse.
                if (this.serverManager.NodeMng != null)
                {
                    // The node manager's result is passed on unchanged, so its true or false
                    // becomes this method's result.
                    failed = this.serverManager.NodeMng.processPlant(plant, remoteEndPoint, localEndPoint);
                }
                else
                {
                    Logger.Log.Debug("node manager not ready");
                }
            }
            else
            {
                Logger.Log.Error(string.Format("no root node in address space"));
            }

            return failed;
        }

        /// <summary>
        /// Returns false once the values were handed to the node manager and true when nothing was
        /// done; as with parseAddressSpace, true means failure.
        /// </summary>
        public bool updateValueCache(byte[] values)
        {
            bool failed = true;
            if (values != null)
            {
                if (this.serverManager.NodeMng != null)
                {
                    // The raw bytes are handed over without any check here; success only means the
                    // node manager received them.
                    this.serverManager.NodeMng.updateValueCache(values);
                    failed = false;
                }
                else
                {
                    Logger.Log.Debug("node manager not ready");
                }
            }
            else
            {
                Logger.Log.Error(string.Format("no values received"));
            }

            return failed;
        }

        /// <summary>
        /// signal the loss of a cvm connection
        /// </summary>
        /// <param name="remoteEndPoint">cvm end point</param>
        public void signalCVMConnectionLost(IPEndPoint remoteEndPoint)
        {
            if (this.serverManager.NodeMng != null)
            {
                // false marks this endpoint's connection as lost; without a node manager the call
                // is dropped without a log entry.
                this.serverManager.NodeMng.signalCVMConnectionState(remoteEndPoint, false);
            }
        }

        public void deleteAllPlants()
        {
            if (this.serverManager.NodeMng != null)
            {
                // Removes every plant the node manager holds; when it is missing, only a debug
                // line is written.
                this.serverManager.NodeMng.deleteAllPlants();
            }
            else
            {
                Logger.Log.Debug("node manager not ready");
            }
        }

        public void simulateCacheUpdate()
        {
            if (this.serverManager.NodeMng != null)
            {
                // Has no effect when no node manager exists.
                this.serverManager.NodeMng.simulateCacheUpdate();
            }
        }

        /// <summary>
        /// configure the ua application. must be successfully done prior the server can be started
        /// </summary>
        /// <param name="serverApplication">instance of ua application</param>
        private bool configure(ApplicationInstance serverApplication)
        {
            bool failed = true;

            try
            {
                Logger.Log.Info("configure UA interface");

                // Without settings nothing is configured and true is returned, which keeps start,
                // installService and uninstallService from starting the application.
                if (this.OPCServerSettings != null)
                {
                    SecuredApplication securedApplication = new SecuredApplication();
                    securedApplication.ApplicationName = "Contoso Monitoring Compass 6000 OPC UA Server";
                    securedApplication.ApplicationUri = "urn:localhost:ContosoMonitoring:Compass6000OPCUACServer";
                    securedApplication.ApplicationType = ApplicationType.Server;
                    securedApplication.ProductName = "Contoso Monitoring Compass 6000 OPC UA Server Service";

                    // Used endpoints are counted first so the array has exactly one slot per used
                    // endpoint, e.g. three entries with two marked used give an array of length
                    // two.
                    int usedEndPointsCount = 0;
                    foreach (UAEndPointSettings ep in this.OPCServerSettings.UAEndPointSettings)
                    {
                        if (ep.IsUsed == true)
                        {
                            usedEndPointsCount++;
                        }
                    }

                    securedApplication.BaseAddresses = new ListOfBaseAddresses();
                    EndpointConfiguration[] endPointConfiguration = new EndpointConfiguration[usedEndPointsCount];
                    int endPointConfigurationIterator = 0;
                    foreach (UAEndPointSettings ep in this.OPCServerSettings.UAEndPointSettings)
                    {
                        if (ep.IsUsed)
                        {
                            string endPointURL = "opc.tcp://" + ep.IPAddress?.ToString() + ":" + ep.Port.ToString();
                            securedApplication.BaseAddresses.Add(endPointURL);
                            // The settings name what to enable while the configuration names what
                            // to disable for no-security and sign-and-encrypt, hence the
                            // negations; sign-only and XML encoding keep their meaning.
                            endPointConfiguration[endPointConfigurationIterator++] = new EndpointConfiguration()
                            {
                                EndpointUrl = endPointURL,
                                DisableNoSecurity = !ep.EnableNoSecurity,
                                EnableSignOnly = ep.EnableSignOnly,
                                DisableSignAndEncrypt = !ep.EnableSignAndEncrypt,
                                EnableXmlEncoding = ep.EnableXmlEncoding
                            };
                        }
                        EndpointSettings endpointSetting = new EndpointSettings();
                        endpointSetting.Endpoint = endPointConfiguration;
                        securedApplication.Set(endpointSetting);
                    }

                    securedApplication.SecurityProfiles = this.OPCServerSettings.UASecurityProfiles;
                    // Each certificate store uses the Windows path when StoreType is exactly
                    // "Windows" and the OpenSSL path for any other store type.
                    securedApplication.ApplicationCertificate = new CertificateIdentifier()
                    {
                        SubjectName = "CN=Compass 6000 OPC UA Server Service/O=Contoso Monitoring GmbH/DC=localhost",
                        StoreType = this.OPCServerSettings.UAApplicationCertificateStore.StoreType,
                        StorePath = this.OPCServerSettings.UAApplicationCertificateStore.StoreType != "Windows" ? this.OPCServerSettings.UAApplicationCertificateStore.OpenSSLStorePath : this.OPCServerSettings.UAApplicationCertificateStore.WindowsStorePath
                    };
                    securedApplication.TrustedCertificateStore = new CertificateStoreIdentifier()
                    {
                        StoreType = this.OPCServerSettings.UATrustedCertificatesStore.StoreType,
                        StorePath = this.OPCServerSettings.UATrustedCertificatesStore.StoreType != "Windows" ? this.OPCServerSettings.UATrustedCertificatesStore.OpenSSLStorePath : this.OPCServerSettings.UATrustedCertificatesStore.WindowsStorePath
                    };
                    securedApplication.IssuerCertificateStore = new CertificateStoreIdentifier()
                    {
                        StoreType = this.OPCServerSettings.UAIssuerCertificatesStore.StoreType,
                        StorePath = this.OPCServerSettings.UAIssuerCertificatesStore.StoreType != "Windows" ? this.OPCServerSettings.UAIssuerCertificatesStore.OpenSSLStorePath : this.OPCServerSettings.UAIssuerCertificatesStore.WindowsStorePath
                    };
                    securedApplication.RejectedCertificatesStore = new CertificateStoreIdentifier()
                    {
                        StoreType = this.OPCServerSettings.UARejectedCertificatesStore.StoreType,
                        StorePath = this.OPCServerSettings.UARejectedCertificatesStore.StoreType != "Windows" ? this.OPCServerSettings.UARejectedCertificatesStore.OpenSSLStorePath : this.OPCServerSettings.UARejectedCertificatesStore.WindowsStorePath
                    };

                    securedApplication.Set(this.OPCServerSettings.UATraceSettings);
                    securedApplication.Set(this.OPCServerSettings.InstallationSettings);

                    // Only when this call returns are the settings applied, so failed turns false
                    // only after it.
                    serverApplication.SetApplicationSettings(securedApplication);
                    failed = false;
                }
                else
                {
                    Logger.Log.Error("server has no configuration");
                }
            }
            catch (Exception ex)
            {
                // The exception details go to debug level only; the error level gets just the
                // general message below.
                Logger.Log.Debug(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
                Logger.Log.Error("error in UA client interface settings");
            }

            return failed;
        }

        public void OnServerStarted(object state)
        {
            try
            {
                // The state is the server manager passed to Start in start, so this cast matches
                // that call.
                UAServerManager server = (UAServerManager)state;
                // assign handlers for sessions and servers
                server.ServerStopped += OnServerStopped;
                server.SessionManager.SessionActivated += OnSessionActivated;
                server.SessionManager.SessionCreated += OnSessionCreated;
                server.SessionManager.SessionClosing += OnSessionClosing;

                // This callback runs on failure as well; IsRunning picks the success or error line
                // and is also the value sent to listeners.
                if (server.IsRunning)
                {
                    Logger.Log.Info("UA client interface has been started successfully");
                }
                else
                {
                    Logger.Log.Error("could not start UA client interface");
                }

                Logger.Log.Info("------  UA Endpoints ------");
                if (server.Application != null)
                {
                    foreach (EndpointDescription endpoint in server.Application.Endpoints)
                    {
                        StatusCode status = server.Application.GetEndpointStatus(endpoint);
                        Logger.Log.Info(string.Format("   {0}: Status: {1})", endpoint, status.ToString()));
                    }
                }

                // Listeners get the running flag as the event argument, so they learn of both
                // success and failure.
                this.OnClientInterfaceStarted.Invoke(this, server.IsRunning);
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        private void OnServerStopped(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribes through the serverManager field, which holds the same object
                // OnServerStarted subscribed to through its state argument.
                serverManager.ServerStopped -= OnServerStopped;
                serverManager.SessionManager.SessionActivated -= OnSessionActivated;
                serverManager.SessionManager.SessionCreated -= OnSessionCreated;
                serverManager.SessionManager.SessionClosing -= OnSessionClosing;
                // All recorded session entries are dropped here at once.
                this.SessionList.Clear();
                Logger.Log.Info("UA client interface has been stopped successfully");
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        private void OnSessionCreated(Session session, SessionEventReason reason)
        {
            try
            {
                // The diagnostics are read while holding the session's DiagnosticsLock, so all
                // copied fields are taken under one lock.
                lock (session.DiagnosticsLock)
                {
                    SessionDiagnosticsObjectModel diagnostics = session.SessionDiagnostics;
                    // Identity stays empty until OnSessionActivated fills it; the security policy
                    // is stored by its display name, not by its URI.
                    UASessionInfo sessionInfo = new UASessionInfo()
                    {
                        SessionName = diagnostics.SessionDiagnostics.SessionName,
                        TransportProtocolUri = diagnostics.SessionSecurityDiagnostics.TransportProtocol,
                        SecurityPolicyUri = SecurityProfiles.GetDisplayName(diagnostics.SessionSecurityDiagnostics.SecurityPolicyUri),
                        SecurityMode = diagnostics.SessionSecurityDiagnostics.SecurityMode.ToString(),
                        Identity = string.Empty
                    };
                    // TryAdd keeps the first entry if the same session is reported twice.
                    this.SessionList.TryAdd(session, sessionInfo);
                    Logger.Log.Info(string.Format("session added: {0}", sessionInfo.Dump()));
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        private void OnSessionActivated(Session session, SessionEventReason reason)
        {
            try
            {
                // The indexer throws for a session that was never added; the catch below logs that
                // and nothing is updated.
                UASessionInfo sessionValue = this.SessionList[session];
                // A session without an identity is shown as "unknown".
                sessionValue.Identity = session.Identity != null ? session.Identity.DisplayName : "unknown";
                Logger.Log.Info(string.Format("session updated: {0}", sessionValue.Dump()));
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }
        }

        private void OnSessionClosing(Session session, SessionEventReason reason)
        {
            try
            {
                UASessionInfo sessionValue;
                // TryRemove leaves sessionValue null for a session that is not in the list.
                this.SessionList.TryRemove(session, out sessionValue);
                Logger.Log.Info(string.Format("session removed: {0}", sessionValue.Dump()));
            }
            catch (Exception ex)
            {
                Logger.Log.Error(new System.Diagnostics.StackFrame().GetMethod().Name + " Exception: " + ex.GetType()?.ToString() + " from " + ex.Source + ": " + ex.Message);
            }
        }
    }
}
