// Stand-in for the SDK base (NormeTra.UaBase): the base of a server (start and stop, message context, thread pool, evaluation period) and of a server with sessions (the OPC UA services). The server runs in-process: there is no network transport.
using System;
using System.Threading;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Work queued on the server's thread pool; error is Good, or bad when the pool dropped the work.
    /// </summary>
    public delegate void ThreadPoolCallback(object state, StatusCode error);

    /// <summary>
    /// Runs work of the server on threads of the process's thread pool while the server runs. Work queued once the
    /// server has stopped gets BadServerHalted.
    /// </summary>
    public class ServerThreadPool
    {
        private volatile bool m_stopped;

        public void Queue(object state, ThreadPoolCallback callback)
        {
            if (callback == null) throw new ArgumentNullException("callback");

            StatusCode error = m_stopped ? StatusCodes.BadServerHalted : StatusCodes.Good;

            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    callback(state, error);
                }
                catch (Exception e)
                {
                    TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error in a thread pool callback.");
                }
            });
        }

        internal void Stop()
        {
            m_stopped = true;
        }
    }

    /// <summary>
    /// A product licence; none is ever registered (see ApplicationLicenseManager).
    /// </summary>
    public class ProductLicense
    {
        private ProductLicense()
        {
        }

        public string OwnerCompanyName { get; private set; }
        public DateTime ExpiryDate { get; private set; }
        public bool IsTrial { get; private set; }
    }

    /// <summary>
    /// The base of a server: Start creates the message context and the thread pool, then calls OnServerStarting;
    /// Stop calls OnServerStopping. Without a licence the server runs as evaluation: one hour after the first start
    /// in the process it is stopped, and it cannot be started again in that process.
    /// </summary>
    public class ServerBase : IDisposable
    {
        private static readonly TimeSpan EvaluationPeriod = TimeSpan.FromHours(1);
        private static readonly object s_evaluationLock = new object();
        private static DateTime? s_evaluationEnd;

        private readonly object m_lock = new object();
        private readonly ManualResetEvent m_stoppedEvent = new ManualResetEvent(true);
        private bool m_started;
        private bool m_starting;
        private Timer m_evaluationTimer;

        public ApplicationInstance Application { get; private set; }

        public MessageContext MessageContext { get; private set; }

        public ServerThreadPool ThreadPool { get; private set; }

        /// <summary>
        /// Starts the server for the application. Throws when the server runs already or when the evaluation period
        /// of this process has ended.
        /// </summary>
        public virtual void Start(ApplicationInstance application)
        {
            if (application == null) throw new ArgumentNullException("application");

            DateTime evaluationEnd;

            lock (m_lock)
            {
                if (m_started || m_starting)
                {
                    throw new InvalidOperationException("The server runs already.");
                }

                lock (s_evaluationLock)
                {
                    if (s_evaluationEnd == null)
                    {
                        s_evaluationEnd = DateTime.UtcNow + EvaluationPeriod;
                    }

                    evaluationEnd = s_evaluationEnd.Value;
                }

                if (DateTime.UtcNow >= evaluationEnd)
                {
                    throw new StatusException(StatusCodes.BadServerHalted, "The evaluation period (1 hour) of this process has ended; the server cannot start again.");
                }

                m_starting = true;
            }

            Application = application;

            MessageContext = new MessageContext();
            MessageContext.NamespaceUris.GetIndexOrAppend(application.ApplicationUri);
            MessageContext.ServerUris.GetIndexOrAppend(application.ApplicationUri);

            ThreadPool = new ServerThreadPool();

            try
            {
                OnServerStarting(application);
            }
            catch
            {
                ThreadPool.Stop();

                lock (m_lock)
                {
                    m_starting = false;
                }

                throw;
            }

            lock (m_lock)
            {
                m_starting = false;
                m_started = true;
                m_stoppedEvent.Reset();
                application.Server = this;

                TimeSpan remaining = evaluationEnd - DateTime.UtcNow;
                m_evaluationTimer = new Timer(OnEvaluationEnded, null, remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }

            TraceLog.WriteAlways("NormeTra.Stack", String.Format("Server {0} started. Evaluation - Expires After 1 Hour (at {1:u}).", application.ApplicationUri, evaluationEnd));
        }

        /// <summary>
        /// Stops the server; nothing happens when it does not run.
        /// </summary>
        public virtual void Stop()
        {
            StopServer(true);
        }

        /// <summary>
        /// True while the server runs.
        /// </summary>
        internal bool IsStarted
        {
            get { lock (m_lock) { return m_started; } }
        }

        /// <summary>
        /// Blocks until the server has stopped.
        /// </summary>
        internal void WaitUntilStopped()
        {
            m_stoppedEvent.WaitOne();
        }

        /// <summary>
        /// No licence is ever registered (ApplicationLicenseManager accepts none), so there is no product licence.
        /// </summary>
        public ProductLicense GetProductLicense()
        {
            return null;
        }

        /// <summary>
        /// Runs the callback on the server's thread pool.
        /// </summary>
        public void RunInThreadPool(ThreadPoolCallback callback, object state)
        {
            ServerThreadPool threadPool = ThreadPool;

            if (threadPool == null)
            {
                callback(state, StatusCodes.BadServerHalted);
                return;
            }

            threadPool.Queue(state, callback);
        }

        /// <summary>
        /// Hands the request to a thread of the pool, which dispatches it (a request with a response is completed).
        /// </summary>
        public void ScheduleIncomingRequest(IEndpointIncomingRequest request)
        {
            // The pool thread serves the request for the secure channel it came through.
            SecureChannelContext channel = SecureChannelContext.Current;
            RunInThreadPool(delegate(object state, StatusCode error)
            {
                if (StatusCode.IsBad(error))
                {
                    request.OperationCompleted(null, error);
                    return;
                }

                SecureChannelContext.Current = channel;
                DispatchRequest(request);
            }, request);
        }

        /// <summary>
        /// Processes a request; the base processes every request synchronously.
        /// </summary>
        protected virtual void DispatchRequest(IEndpointIncomingRequest request)
        {
            request.CallSynchronously();
        }

        /// <summary>
        /// Called by Start before the server runs.
        /// </summary>
        protected virtual void OnServerStarting(ApplicationInstance application)
        {
        }

        /// <summary>
        /// Called by Stop while the server still runs.
        /// </summary>
        protected virtual void OnServerStopping()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The derived server has released what OnServerStopping would stop.
                StopServer(false);
            }
        }

        private void StopServer(bool callOnServerStopping)
        {
            lock (m_lock)
            {
                if (!m_started)
                {
                    return;
                }

                m_started = false;

                if (m_evaluationTimer != null)
                {
                    m_evaluationTimer.Dispose();
                    m_evaluationTimer = null;
                }
            }

            try
            {
                if (callOnServerStopping)
                {
                    OnServerStopping();
                }
            }
            finally
            {
                ThreadPool.Stop();
                m_stoppedEvent.Set();
                TraceLog.WriteAlways("NormeTra.Stack", String.Format("Server {0} stopped.", Application.ApplicationUri));
            }
        }

        /// <summary>
        /// The evaluation period has ended: the server stops (through Stop, so derived servers see it, and then for
        /// certain).
        /// </summary>
        private void OnEvaluationEnded(object state)
        {
            TraceLog.WriteAlways("NormeTra.Stack", "Evaluation - the hour has expired: the server stops.");

            try
            {
                Stop();
            }
            catch (Exception e)
            {
                TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error stopping the server at the end of the evaluation.");
            }
            finally
            {
                StopServer(true);
            }
        }
    }

    /// <summary>
    /// The base of a server with sessions: the OPC UA services it offers, to be implemented by the server, and the
    /// helpers they share. The in-process clients of this stand-in call these methods directly.
    /// </summary>
    public class SessionServerBase : ServerBase
    {
        /// <summary>
        /// Checks the header every request carries.
        /// </summary>
        public virtual void ValidateRequest(RequestHeader requestHeader)
        {
            if (requestHeader == null)
            {
                throw new StatusException(StatusCodes.BadInvalidArgument, "The request header is missing.");
            }
        }

        /// <summary>
        /// The response header of a request that completed with the status.
        /// </summary>
        protected virtual ResponseHeader CreateResponse(RequestHeader requestHeader, StatusCode statusCode)
        {
            ResponseHeader responseHeader = new ResponseHeader();
            responseHeader.Timestamp = DateTime.UtcNow;
            responseHeader.RequestHandle = requestHeader.RequestHandle;
            responseHeader.ServiceResult = statusCode;
            return responseHeader;
        }

        /// <summary>
        /// The description of the application under the name; with a URL, only its discovery URLs of that scheme.
        /// </summary>
        protected virtual ApplicationDescription GetApplicationDescription(Uri endpointUrl, ApplicationDescription server, LocalizedText applicationName)
        {
            ApplicationDescription description = (ApplicationDescription)server.Clone();
            description.ApplicationName = applicationName;

            if (endpointUrl != null && description.DiscoveryUrls != null)
            {
                description.DiscoveryUrls = new StringCollection(description.DiscoveryUrls.FindAll(url => url.StartsWith(endpointUrl.Scheme + ":", StringComparison.Ordinal)));
            }

            return description;
        }

        /// <summary>
        /// The endpoints of the application; with a URL only those of its scheme, with profiles only those of the profiles.
        /// </summary>
        protected virtual EndpointDescriptionCollection GetEndpointDescriptions(Uri endpointUrl, StringCollection profileUris)
        {
            EndpointDescriptionCollection endpoints = new EndpointDescriptionCollection();

            foreach (EndpointDescription endpoint in Application.Endpoints)
            {
                if (endpointUrl != null && !endpoint.EndpointUrl.StartsWith(endpointUrl.Scheme + ":", StringComparison.Ordinal))
                {
                    continue;
                }

                if (profileUris != null && profileUris.Count > 0 && !profileUris.Contains(endpoint.TransportProfileUri))
                {
                    continue;
                }

                endpoints.Add(endpoint);
            }

            return endpoints;
        }

        public virtual ResponseHeader FindServers(RequestHeader requestHeader, string endpointUrl, StringCollection localeIds, StringCollection serverUris, out ApplicationDescriptionCollection servers)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader GetEndpoints(RequestHeader requestHeader, string endpointUrl, StringCollection localeIds, StringCollection profileUris, out EndpointDescriptionCollection endpoints)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader CreateSession(RequestHeader requestHeader, ApplicationDescription clientDescription, string serverUri, string endpointUrl, string sessionName, byte[] clientNonce, byte[] clientCertificate, double requestedSessionTimeout, uint maxResponseMessageSize, out NodeId sessionId, out NodeId authenticationToken, out double revisedSessionTimeout, out byte[] serverNonce, out byte[] serverCertificate, out EndpointDescriptionCollection serverEndpoints, out SignedSoftwareCertificateCollection serverSoftwareCertificates, out SignatureData serverSignature, out uint maxRequestMessageSize)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader ActivateSession(RequestHeader requestHeader, SignatureData clientSignature, SignedSoftwareCertificateCollection clientSoftwareCertificates, StringCollection localeIds, ExtensionObject userIdentityToken, SignatureData userTokenSignature, out byte[] serverNonce, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader CloseSession(RequestHeader requestHeader, bool deleteSubscriptions)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader Cancel(RequestHeader requestHeader, uint requestHandle, out uint cancelCount)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader AddNodes(RequestHeader requestHeader, AddNodesItemCollection nodesToAdd, out AddNodesResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader AddReferences(RequestHeader requestHeader, AddReferencesItemCollection referencesToAdd, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader DeleteNodes(RequestHeader requestHeader, DeleteNodesItemCollection nodesToDelete, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader DeleteReferences(RequestHeader requestHeader, DeleteReferencesItemCollection referencesToDelete, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader RegisterNodes(RequestHeader requestHeader, NodeIdCollection nodesToRegister, out NodeIdCollection registeredNodeIds)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader UnregisterNodes(RequestHeader requestHeader, NodeIdCollection nodesToUnregister)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader CreateSubscription(RequestHeader requestHeader, double requestedPublishingInterval, uint requestedLifetimeCount, uint requestedMaxKeepAliveCount, uint maxNotificationsPerPublish, bool publishingEnabled, byte priority, out uint subscriptionId, out double revisedPublishingInterval, out uint revisedLifetimeCount, out uint revisedMaxKeepAliveCount)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader ModifySubscription(RequestHeader requestHeader, uint subscriptionId, double requestedPublishingInterval, uint requestedLifetimeCount, uint requestedMaxKeepAliveCount, uint maxNotificationsPerPublish, byte priority, out double revisedPublishingInterval, out uint revisedLifetimeCount, out uint revisedMaxKeepAliveCount)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader SetPublishingMode(RequestHeader requestHeader, bool publishingEnabled, UInt32Collection subscriptionIds, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader SetTriggering(RequestHeader requestHeader, uint subscriptionId, uint triggeringItemId, UInt32Collection linksToAdd, UInt32Collection linksToRemove, out StatusCodeCollection addResults, out DiagnosticInfoCollection addDiagnosticInfos, out StatusCodeCollection removeResults, out DiagnosticInfoCollection removeDiagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader Republish(RequestHeader requestHeader, uint subscriptionId, uint retransmitSequenceNumber, out NotificationMessage notificationMessage)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader TransferSubscriptions(RequestHeader requestHeader, UInt32Collection subscriptionIds, bool sendInitialValues, out TransferResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }

        public virtual ResponseHeader DeleteSubscriptions(RequestHeader requestHeader, UInt32Collection subscriptionIds, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            throw new StatusException(StatusCodes.BadNotImplemented);
        }
    }
}
