/*
 * Holds the server-side state of one client session: its identity, secure channel binding,
 * preferred locales, contact time, diagnostics node, and per-session continuation points and
 * registered nodes. The constructor creates a diagnostics node under the server's sessions summary
 * and links a diagnostics model to it. For each activation, ValidateBeforeActivate checks the
 * client signature and identity token, then Activate applies the result. After that,
 * ValidateRequest gates service calls on channel and activation state and updates per-service
 * counters. Two monitors guard the state, m_lock for session data and the diagnostics model for
 * counters and contact time, and when nested they are taken in that order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Methods that read or change session state take m_lock. Diagnostics values and contact time
    /// are guarded instead by the monitor of the diagnostics model, which callers can reach through
    /// DiagnosticsLock.
    /// </summary>
    public class Session : IDisposable, IMapperContext
    {
        #region Constructors
        /// <summary>
        /// Binds the new session to the channel and endpoint of the creating request, starts the
        /// contact clock and registers a diagnostics node in the address space. A null context
        /// throws ArgumentNullException, and a context without a channel throws a StatusException
        /// with BadSecureChannelIdInvalid. Exceptions from AddNode or later steps propagate to the
        /// caller.
        /// </summary>
        public Session(
            RequestContext context,
            ICertificate serverCertificate,
            NodeId authenticationToken,
            byte[] serverNonce,
            string sessionName,
            ApplicationDescription clientDescription,
            string endpointUrl,
            ICertificate clientCertificate,
            double sessionTimeout,
            UInt32 maxResponseMessageSize,
            double maxRequestAge,
            UInt32 maxBrowseContinuationPoints,
            UInt32 maxHistoryContinuationPoints,
            UInt32 maxQueryContinuationPoints)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.Constructor()");}

            try
            {
                if (context == null) throw new ArgumentNullException("context");
                if (context.ChannelContext == null) throw new StatusException(StatusCodes.BadSecureChannelIdInvalid);

                // The server supplies the node managers, audit switch, filter manager and scope
                // mapper that later methods use.
                m_server = context.Server;
                m_context = context;
                m_authenticationToken = authenticationToken;
                m_serverNonce = serverNonce;
                m_sessionName = sessionName;
                m_serverCertificate = serverCertificate;
                m_clientCertificate = clientCertificate;
                // This channel id is what IsSecureChannelValid compares against; only Activate on
                // an already activated session replaces it.
                m_secureChannelId = context.ChannelContext.SecureChannelId;
                m_maxResponseMessageSize = maxResponseMessageSize;
                m_maxRequestAge = maxRequestAge;
                m_maxBrowseContinuationPoints = maxBrowseContinuationPoints;
                m_maxHistoryContinuationPoints = maxHistoryContinuationPoints;
                m_maxQueryContinuationPoints = maxQueryContinuationPoints;
                m_endpoint = context.ChannelContext.EndpointDescription;
                // Requests in flight, added by RequestStarted and removed by RequestComplete;
                // CancelRequests scans it.
                m_requests = new LinkedList<RequestContext>();
                // Contact time is a tick value that CheckIfExpired compares with the timeouts.
                // Successful requests, Activate and SystemClockChanged refresh it.
                m_lastContactTime = Utils.GetTickCount();
                // Starts with a default identity that Activate later replaces, so the security
                // diagnostics below and the create audit event report the default display name and
                // token type.
                m_identity = new UserIdentity();
    
                #region Create Session Diagnostics
                // All counters below start at zero or empty and change only inside
                // UpdateDiagnosticCounters while the model is locked.
                m_diagnostics = new SessionDiagnosticsObjectModel(m_server);
                // SessionId is left null here and filled in once AddNode has produced the node id.
                m_diagnostics.SessionDiagnostics.SessionId = null;
                m_diagnostics.SessionDiagnostics.SessionName = sessionName;
                m_diagnostics.SessionDiagnostics.ClientDescription = clientDescription;
                m_diagnostics.SessionDiagnostics.ServerUri = null;
                m_diagnostics.SessionDiagnostics.EndpointUrl = endpointUrl;
                m_diagnostics.SessionDiagnostics.LocaleIds = null;
                m_diagnostics.SessionDiagnostics.ActualSessionTimeout = sessionTimeout;
                m_diagnostics.SessionDiagnostics.ClientConnectionTime = DateTime.UtcNow;
                m_diagnostics.SessionDiagnostics.ClientLastContactTime = DateTime.UtcNow;
                m_diagnostics.SessionDiagnostics.CurrentSubscriptionsCount = 0;
                m_diagnostics.SessionDiagnostics.CurrentMonitoredItemsCount = 0;
                m_diagnostics.SessionDiagnostics.CurrentPublishRequestsInQueue = 0;
                m_diagnostics.SessionDiagnostics.TotalRequestCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.UnauthorizedRequestCount = 0;
                m_diagnostics.SessionDiagnostics.ReadCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.HistoryReadCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.WriteCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.HistoryUpdateCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.CallCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.CreateMonitoredItemsCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.ModifyMonitoredItemsCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.SetMonitoringModeCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.SetTriggeringCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.DeleteMonitoredItemsCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.CreateSubscriptionCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.ModifySubscriptionCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.SetPublishingModeCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.PublishCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.RepublishCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.TransferSubscriptionsCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.DeleteSubscriptionsCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.AddNodesCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.AddReferencesCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.DeleteNodesCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.DeleteReferencesCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.BrowseCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.BrowseNextCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.TranslateBrowsePathsToNodeIdsCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.QueryFirstCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.QueryNextCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.RegisterNodesCount = new ServiceCounterDataType();
                m_diagnostics.SessionDiagnostics.UnregisterNodesCount = new ServiceCounterDataType();

                // m_sessionId is still null at this point; the value is overwritten after AddNode
                // returns.
                m_diagnostics.SessionSecurityDiagnostics.SessionId = m_sessionId;
                m_diagnostics.SessionSecurityDiagnostics.ClientUserIdOfSession = m_identity.DisplayName;
                m_diagnostics.SessionSecurityDiagnostics.AuthenticationMechanism = m_identity.TokenType.ToString();
                m_diagnostics.SessionSecurityDiagnostics.Encoding = context.ChannelContext.MessageEncoding.ToString();
                // The user history starts with the initial display name, and UpdateUserIdentity
                // appends one entry per identity update.
                m_diagnostics.SessionSecurityDiagnostics.ClientUserIdHistory = new String[] {m_identity.DisplayName};

                EndpointDescription endpoint = context.ChannelContext.EndpointDescription;

                // Without an endpoint description, the transport, security mode and policy fields
                // stay unset.
                if (endpoint != null)
                {
                    m_diagnostics.SessionSecurityDiagnostics.TransportProtocol = (new Uri(endpoint.EndpointUrl)).Scheme;
                    m_diagnostics.SessionSecurityDiagnostics.SecurityMode = m_endpoint.SecurityMode;
                    m_diagnostics.SessionSecurityDiagnostics.SecurityPolicyUri = m_endpoint.SecurityPolicyUri;
                }

                // The raw certificate bytes stored here are later copied into every create and
                // activate audit event.
                if (clientCertificate != null)
                {
                    m_diagnostics.SessionSecurityDiagnostics.ClientCertificate = clientCertificate.GetRawData();
                }
                #endregion
            
                // Cleared before AddNode, which returns the new node id through its out parameter.
                m_sessionId = null;

                // The diagnostics node becomes an Organizes child of the server's sessions
                // diagnostics summary, typed as a session diagnostics object and named after the
                // session.
                AddNodeSettings settings = new AddNodeSettings();
                settings.BrowseName = sessionName;
                settings.ParentNodeId = ObjectIds.Server_ServerDiagnostics_SessionsDiagnosticsSummary;
                settings.ReferenceTypeId = ReferenceTypeIds.Organizes;
                settings.TypeDefinitionId = ObjectTypeIds.SessionDiagnosticsObjectType;
                settings.Attributes = new ObjectAttributes();
                
                m_server.RootNodeManager.AddNode(
                    context,
                    settings,
                    out m_sessionId);
                
                m_diagnostics.SessionDiagnostics.SessionId = m_sessionId;
                m_diagnostics.SessionSecurityDiagnostics.SessionId = m_sessionId;

                // Linking the model to the node exposes its values through the address space. The
                // returned handle is kept because Close needs it to unlink the model before
                // deleting the node.
                m_diagnostics.ModelHandle = m_server.RootNodeManager.LinkModelToNode(
                    m_sessionId,
                    m_diagnostics,
                    null,
                    null,
                    1000);

                // Resolves the SubscriptionDiagnosticsArray component of the new session node by
                // following one forward HasComponent reference with that browse name.
                RelativePath path = new RelativePath();
                path.Elements.Add(new RelativePathElement() { ReferenceTypeId = ReferenceTypeIds.HasComponent, IsInverse = false, TargetName = "SubscriptionDiagnosticsArray" });

                BrowsePathResult result = new BrowsePathResult();
                StatusCode rstatus = Server.InternalClient.Translate(context, m_sessionId, path, 0, result);

                // If the call or its per-path result is not good, or no target comes back,
                // SubscriptionDiagnosticsArrayNodeId stays null. When there are several targets,
                // only the first is used.
                if (rstatus.IsGood())
                {
                    if (result.StatusCode.IsGood() && result.Targets.Count > 0)
                    {
                        m_subscriptionDiagnosticsArrayNodeId = (NodeId)result.Targets[0].TargetId;
                    }
                }

                #region Add Audit Event
                // The create audit event is raised last, once the node id and diagnostics it
                // reports are in place.
                if (this.Server.IsAuditEnabled)
                {
                    ReportAuditCreateSessionEvent(context);
                }
                #endregion
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.Constructor()");}
            }
        }
        
        /// <summary>
        /// Fills a create-session audit event and publishes it. Its fields are the session id, the
        /// first server URI, the user display name, the client audit entry id, the client
        /// certificate bytes from diagnostics and the secure channel id. context.ServerUris is
        /// indexed at zero, so it must hold at least one entry.
        /// </summary>
        private void ReportAuditCreateSessionEvent(RequestContext context)
        {
            GenericEvent e = new GenericEvent(this.Server.FilterManager);
            LocalizedText message = new LocalizedText("AuditCreateSessionEvent", "en-US", "Session {0} created.", new object[] { m_sessionName });
            e.Initialize(null, ObjectTypeIds.AuditCreateSessionEventType, m_sessionId, m_sessionName, EventSeverity.MediumLow, message);
            e.Set("SessionId", m_sessionId);
            e.Set("ServerId", context.ServerUris[0]);
            e.Set("ClientUserId", m_identity.DisplayName);
            e.Set("ClientAuditEntryId", context.AuditEntryId);
            e.Set("ClientCertificate", this.m_diagnostics.SessionSecurityDiagnostics.ClientCertificate);
            e.Set("SecureChannelId", m_secureChannelId);
            
            this.ReportAuditSessionEvent(context, e);
        }

        /// <summary>
        /// Carries the same fields as the create event under the activate event type. Activate
        /// calls it after the identity update, so ClientUserId reports the new display name.
        /// </summary>
        private void ReportAuditActivateSessionEvent(RequestContext context)
        {
            GenericEvent e = new GenericEvent(this.Server.FilterManager);
            LocalizedText message = new LocalizedText("AuditActivateSessionEvent", "en-US", "Session {0} activated.", new object[] { m_sessionName });
            e.Initialize(null, ObjectTypeIds.AuditActivateSessionEventType, m_sessionId, m_sessionName, EventSeverity.MediumLow, message);
            e.Set("SessionId", m_sessionId);
            e.Set("ServerId", context.ServerUris[0]);
            e.Set("ClientUserId", m_identity.DisplayName);
            e.Set("ClientAuditEntryId", context.AuditEntryId);
            e.Set("ClientCertificate", this.m_diagnostics.SessionSecurityDiagnostics.ClientCertificate);
            e.Set("SecureChannelId", m_secureChannelId);

            this.ReportAuditSessionEvent(context, e);
        }

        /// <summary>
        /// Uses the general audit session event type and sets only SessionId beyond the base fields
        /// filled by Initialize.
        /// </summary>
        private void ReportAuditCloseSessionEvent(RequestContext context)
        {
            GenericEvent e = new GenericEvent(this.Server.FilterManager);
            LocalizedText message = new LocalizedText("AuditCloseSessionEvent", "en-US", "Session {0} closed.", new object[] { m_sessionName });
            e.Initialize(null, ObjectTypeIds.AuditSessionEventType, m_sessionId, m_sessionName, EventSeverity.MediumLow, message);
            e.Set("SessionId", m_sessionId);

            this.ReportAuditSessionEvent(context, e);
        }

        /// <summary>
        /// Every audit event passes through here to get access info before it is reported. The
        /// scope id is 1023 shifted left by 10 (1047552), plus 1023 (1048575), then shifted left by
        /// 10 again, giving 1073740800: the lowest 10 bits are zero and the next 20 are all ones.
        /// </summary>
        private void ReportAuditSessionEvent(RequestContext context, GenericEvent e)
        {
            UInt32 maxScopeValue = 1023;

            UInt32 eventScopeId = maxScopeValue;
            eventScopeId = eventScopeId << 10;
            eventScopeId = eventScopeId + maxScopeValue;
            eventScopeId = eventScopeId << 10;

            UInt32 adminUserScopeId, adminRoleScopeId;
            // The administrator user and role scopes from the scope mapper go into the access info
            // together with the event scope computed above.
            this.Server.ScopeMapper.GetAdministratorScopes(out adminUserScopeId, out adminRoleScopeId);
            e.NodeAccessInfo = new NodeAccessInfo(eventScopeId, adminUserScopeId, adminRoleScopeId);
                        
            m_server.ReportEvent(e);
         }
        #endregion

        #region Dispose Methods
        /// <summary>
        /// Standard dispose pattern; the class has no finalizer of its own, and SuppressFinalize
        /// covers derived types.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each continuation point list is taken and set to null under m_lock, then its entries are
        /// disposed outside the lock. Any thread holding m_lock therefore sees either the whole
        /// list or null. A later Save call finds null and starts a new list, and null entries are
        /// skipped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                List<ContinuationPoint> browseContinuationPoints = null;
                lock (m_lock)
                {
                    browseContinuationPoints = m_browseContinuationPoints;
                    m_browseContinuationPoints = null;
                }

                if (browseContinuationPoints != null)
                {
                    for (int ii = 0; ii < browseContinuationPoints.Count; ii++)
                    {
                        if (browseContinuationPoints[ii] != null) browseContinuationPoints[ii].Dispose();
                    }
                }

                List<HistoryContinuationPoint> historyContinuationPoints = null;
                lock (m_lock)
                {
                    historyContinuationPoints = m_historyContinuationPoints;
                    m_historyContinuationPoints = null;
                }

                if (historyContinuationPoints != null)
                {
                    for (int ii = 0; ii < historyContinuationPoints.Count; ii++)
                    {
                        if (historyContinuationPoints[ii] != null) historyContinuationPoints[ii].Dispose();
                    }
                }

                List<QueryContinuationPoint> queryContinuationPoints = null;
                lock (m_lock)
                {
                    queryContinuationPoints = m_queryContinuationPoints;
                    m_queryContinuationPoints = null;
                }

                if (queryContinuationPoints != null)
                {
                    for (int ii = 0; ii < queryContinuationPoints.Count; ii++)
                    {
                        if (queryContinuationPoints[ii] != null) queryContinuationPoints[ii].Dispose();
                    }
                }
            }
        }
        #endregion

        #region Public Properties
        public ServerManager Server
        {
            get { return m_server; }
        }

        /// <summary>
        /// Request context from the constructor or the latest Activate; Close uses it for the close
        /// audit event.
        /// </summary>
        internal RequestContext Context
        {
            get { return m_context; }
        }

        /// <summary>
        /// Node id of the session diagnostics node, assigned by AddNode in the constructor.
        /// </summary>
        public NodeId Id
        {
            get { return m_sessionId; }
        }

        /// <summary>
        /// Assigned from outside this class. SetDiagnosticNodesPermissions reads it, so it must be
        /// set before that call.
        /// </summary>
        internal UInt32 SessionScopeId
        {
            get { return m_sessionScopeId; }
            set { m_sessionScopeId = value; }
        }

        public UserIdentity Identity
        {
            get { return m_identity; }
        }

        /// <summary>
        /// Null until Activate applies an identity token through UpdateUserIdentity.
        /// </summary>
        public UserIdentity EffectiveIdentity
        {
            get { return m_effectiveIdentity; }
        }

        public UserIdentityToken IdentityToken
        {
            get { return m_identityToken; }
        }

        /// <summary>
        /// Returns the diagnostics model itself, so callers who lock it share the monitor this
        /// class uses for counters, contact time and security diagnostics.
        /// </summary>
        public object DiagnosticsLock
        {
            get { return m_diagnostics; }
        }

        public SessionDiagnosticsObjectModel SessionDiagnostics
        {
            get { return m_diagnostics; }
        }

        /// <summary>
        /// Null when the constructor could not resolve the component.
        /// </summary>
        public NodeId SubscriptionDiagnosticsArrayNodeId // SubscriptionDiagnosticsArray
        {
            get { return m_subscriptionDiagnosticsArrayNodeId; }
        }

        public String SessionName
        {
            get { return m_sessionName; }
        }

        public ICertificate ClientCertificate
        {
            get { return m_clientCertificate; }
        }

        /// <summary>
        /// Null until UpdateLocaleIds first stores a list.
        /// </summary>
        public String[] PreferredLocales
        {
            get { return m_localeIds; }
        }

        /// <summary>
        /// Adds a timeout to the last contact time and compares the sum with the current tick
        /// count, all in the units of Utils.GetTickCount. Before activation both checks apply, so
        /// the shorter timeout decides: with last contact 10000, minSessionTimeout 5000 and now
        /// 15001, it returns true. Once activated, only ActualSessionTimeout counts.
        /// </summary>
        public bool CheckIfExpired(UInt32 minSessionTimeout)
        {
            lock (m_diagnostics)
            {
                long now = Utils.GetTickCount();

                if (!m_activated)
                {
                    if ((m_lastContactTime + minSessionTimeout) < now)
                    {
                        return true;
                    }
                }

                if ((m_lastContactTime + m_diagnostics.SessionDiagnostics.ActualSessionTimeout) < now)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Only Close sets this flag, and nothing in this class clears it.
        /// </summary>
        internal bool IsClosed
        {
            get { return m_closed; }
        }

        public bool Activated
        {
            get { return m_activated; }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Runs before a service call, under m_lock. A rejected call counts as both an error and an
        /// unauthorized request, then throws a StatusException. An accepted call only bumps the
        /// counters and refreshes contact time.
        /// </summary>
        public virtual void ValidateRequest(RequestHeader requestHeader, ServiceType requestType)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.ValidateRequest()");}

            try
            {
                if (requestHeader == null) throw new ArgumentNullException("requestHeader");

                lock (m_lock)
                {
                    // The channel carrying the current request; null when no channel context is
                    // current.
                    SecureChannelContext current = SecureChannelContext.Current;

                    // check session has been connected via the current secure channel (skip if activating new session - cannot check until valid session has been activated).
                    if (requestType != ServiceType.ActivateSession)
                    {
                        // ActivateSession is exempt because Activate on an activated session moves
                        // it to the new channel. After that, this check requires the new channel.
                        if (current == null || !IsSecureChannelValid(current.SecureChannelId))
                        {
                            UpdateDiagnosticCounters(requestType, true, true);
                            throw new StatusException(StatusCodes.BadSecureChannelIdInvalid);
                        }
                    }

                    // Before activation only ActivateSession and CloseSession are let through; any
                    // other service gets BadSessionNotActivated.
                    if (!m_activated)
                    {
                        if (requestType != ServiceType.ActivateSession && requestType != ServiceType.CloseSession)
                        {
                            UpdateDiagnosticCounters(requestType, true, true);
                            throw new StatusException(StatusCodes.BadSessionNotActivated);
                        }
                    }

                    // Counted as a success with no error flags, which also refreshes the contact
                    // time and so postpones expiry.
                    UpdateDiagnosticCounters(requestType, false, false);
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.ValidateRequest()");}
            }
        }
        
        /// <summary>
        /// Tracks a request in flight so CancelRequests can find it. Each call is expected to be
        /// matched by RequestComplete for the same context object.
        /// </summary>
        public void RequestStarted(RequestContext context)
        {
            lock (m_lock)
            {
                m_requests.AddLast(context);
            }
        }
        
        /// <summary>
        /// Removes only the first entry that is the same object; equality is by reference, and a
        /// context that was never added is ignored.
        /// </summary>
        public void RequestComplete(RequestContext context)
        {
            lock (m_lock)
            {
                for (LinkedListNode<RequestContext> current = m_requests.First; current != null; current = current.Next)
                {
                    if (Object.ReferenceEquals(context, current.Value))
                    {
                        m_requests.Remove(current);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Every tracked request with the given client handle gets BadRequestCancelledByClient as
        /// its status. Only those whose Incoming is set are returned. All matches stay in the list
        /// until RequestComplete, and an empty list is returned when nothing matches.
        /// </summary>
        public List<RequestContext> CancelRequests(UInt32 requestHandle)
        {
            List<RequestContext> contexts = new List<RequestContext>();

            lock (m_lock)
            {
                for (LinkedListNode<RequestContext> current = m_requests.First; current != null; current = current.Next)
                {
                    if (current.Value.ClientHandle == requestHandle)
                    {
                        current.Value.OperationStatus = StatusCodes.BadRequestCancelledByClient;

                        if (current.Value.Incoming != null)
                        {
                            contexts.Add(current.Value);
                        }
                    }
                }
            }

            return contexts;
        }

        /// <summary>
        /// Restarts both the wall-clock and tick-based contact time at now, giving the session a
        /// full timeout from this call.
        /// </summary>
        internal void SystemClockChanged()
        {
            lock (m_diagnostics)
            {
                m_diagnostics.SessionDiagnostics.ClientLastContactTime = DateTime.UtcNow;
                m_lastContactTime = Utils.GetTickCount();
            }
        }
        #endregion

        #region Public Virtual Methods
        /// <summary>
        /// Ordinal string equality against the channel recorded at creation or at the last
        /// reactivation; being virtual, derived types can change the rule.
        /// </summary>
        public virtual bool IsSecureChannelValid(String secureChannelId)
        {
            lock (m_lock)
            {
                return m_secureChannelId == secureChannelId;
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Returns true only when the new list differs from the stored one as judged by
        /// TypeUtils.IsEqual, and then replaces both the stored array and the diagnostics
        /// LocaleIds. A null list throws, so Activate with null locales fails too. Activate calls
        /// this while already holding m_lock, which works because monitors are reentrant.
        /// </summary>
        public bool UpdateLocaleIds(StringCollection localeIds)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.UpdateLocaleIds()");}

            try
            {
                if (localeIds == null) throw new ArgumentNullException("localeIds");

                lock (m_lock) // UpdateLocaleIds
                {
                    String[] availableLocales = localeIds.ToArray();

                    if (!TypeUtils.IsEqual(availableLocales, m_localeIds))
                    {
                        m_localeIds = availableLocales;
                        // Locks the diagnostics model inside m_lock, the same nesting order used
                        // in Activate and ValidateRequest.
                        lock(m_diagnostics) m_diagnostics.SessionDiagnostics.LocaleIds = (new StringCollection(localeIds)).ToArray();

                        return true;
                    }
                }

                return false;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.UpdateLocaleIds()");}
            }
        }

        /// <summary>
        /// Builds access info with Read and Browse as the first permission set, None for the next
        /// two, the session scope id and 0, and requires signing and encryption. It is then applied
        /// to the SessionSecurityDiagnostics child of the session node.
        /// </summary>
        internal void SetDiagnosticNodesPermissions()
        {
            NodeAccessInfo nodePermissions = new NodeAccessInfo(
                PermissionType.Read | PermissionType.Browse,
                PermissionType.None,
                PermissionType.None,
                this.SessionScopeId,
                0);

            nodePermissions.SigningRequired = true;
            nodePermissions.EncrytionRequired = true;

            m_server.RootNodeManager.CoreNodeManager.SetNodePermissions(m_sessionId, "SessionSecurityDiagnostics", nodePermissions);
        }

        /// <summary>
        /// Checks an activation request under m_lock and yields the validated identity token and
        /// its endpoint policy. The signature and token checks read m_serverNonce, which Activate
        /// replaces, so this runs before Activate for the same request. Side effects are limited to
        /// loading the server certificate and changing the token while validating it.
        /// </summary>
        public void ValidateBeforeActivate(
            RequestContext context,
            SignatureData clientSignature,
            List<SoftwareCertificate> clientSoftwareCertificates,
            ExtensionObject userIdentityToken,
            SignatureData userTokenSignature,
            StringCollection localeIds,
            byte[] serverNonce,
            out UserIdentityToken identityToken,
            out UserTokenPolicy userTokenPolicy)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.ValidateBeforeActivate()");}

            try
            {
                lock (m_lock)
                {
                    // A missing channel is reported with the same status the constructor uses.
                    if (context.ChannelContext == null) throw new StatusException(StatusCodes.BadSecureChannelIdInvalid);

                    EndpointDescription actualEndpoint = context.ChannelContext.EndpointDescription;

                    // The activating channel must use the same security policy and mode as the
                    // endpoint the session was created on; any difference is rejected.
                    if (actualEndpoint.SecurityPolicyUri != m_endpoint.SecurityPolicyUri || actualEndpoint.SecurityMode != m_endpoint.SecurityMode)
                    {
                        throw new StatusException(StatusCodes.BadSecurityPolicyRejected);
                    }

                    // check the client's nonce.
                    if (m_clientCertificate != null && m_serverCertificate != null)
                    {
                        // get operation data.
                        byte[] serverCertificateData = m_serverCertificate.GetRawData();
                        // Only runs when both the client and server certificates are known. The
                        // client's signature must cover the server certificate bytes followed by
                        // the current server nonce.
                        byte[] dataToSign = SecurityUtils.Concat(
                            serverCertificateData,
                            m_serverNonce);

                        // verify client signature.
                        if (!SecurityUtils.Verify(m_clientCertificate.InternalCertificate, m_endpoint.SecurityPolicyUri, dataToSign, clientSignature))
                        {
                            bool altCertCheckSucceeded = false;

                            // check for alternate serverCertificate (auto-upgrading large keys)
                            if (serverCertificateData.Length != m_endpoint.ServerCertificate.Length)
                            {
                                // Retries against the certificate bytes published on the endpoint,
                                // but only when their length differs from the loaded
                                // certificate's. With equal lengths, the first failure stands.
                                dataToSign = SecurityUtils.Concat(
                                    m_endpoint.ServerCertificate,
                                    m_serverNonce);

                                altCertCheckSucceeded = SecurityUtils.Verify(m_clientCertificate.InternalCertificate, m_endpoint.SecurityPolicyUri, dataToSign, clientSignature);
                            }
                            // Either verification passing is enough; otherwise the failure is
                            // logged with policy and nonce, and BadApplicationSignatureInvalid is
                            // thrown.
                            if (!altCertCheckSucceeded)
                            {
                                TraceBase<TraceServerModuleInfo>.Error("Signature Verification Failed: {0}, {1}", SecurityProfiles.GetDisplayName(m_endpoint.SecurityPolicyUri), new ByteString(m_serverNonce));
                                throw new StatusException(StatusCodes.BadApplicationSignatureInvalid);
                            }
                        }
                    }

                    // The first activation must arrive on the channel that created the session. A
                    // reactivation may come on another channel but must not carry software
                    // certificates.
                    if (!m_activated)
                    {
                        if (m_secureChannelId != context.ChannelContext.SecureChannelId)
                        {
                            throw new StatusException(StatusCodes.BadSecureChannelIdInvalid);
                        }
                    }
                    else
                    {
                        if (clientSoftwareCertificates != null && clientSoftwareCertificates.Count > 0)
                        {
                            throw new StatusException(StatusCodes.BadInvalidArgument);
                        }
                    }

                    // validate user identity token.
                    identityToken = ValidateUserIdentityToken(
                       userIdentityToken,
                       userTokenSignature,
                       out userTokenPolicy);
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.ValidateBeforeActivate()");}
            }
        }

        /// <summary>
        /// Applies a validated activation under m_lock and returns true when the identity or the
        /// locales changed. A null identityToken keeps the current identity; this matches the null
        /// that ValidateUserIdentityToken returns for a reactivation without a token.
        /// </summary>
        public bool Activate(
            RequestContext context, 
            List<SoftwareCertificate> clientSoftwareCertificates, 
            UserIdentityToken identityToken,
            UserIdentity identity,
            UserIdentity effectiveIdentity,
            StringCollection localeIds, 
            byte[] serverNonce)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.Activate()");}

            try
            {
                lock (m_lock)
                {
                    m_context = context; // update request context for audit events
                    bool changed = false;
                    
                    // update the user identity if it has been changed.
                    if (identityToken != null && UpdateUserIdentity(identityToken, identity, effectiveIdentity))
                    {
                        changed = true;
                    }

                    // update the preferred locales.
                    if (UpdateLocaleIds(localeIds))
                    {
                        changed = true;
                    }

                    // The first activation sets the flag that ValidateRequest and CheckIfExpired
                    // test. A later one rebinds the session to this request's channel, which
                    // ValidateRequest then requires.
                    if (!m_activated)
                    {
                        m_activated = true;
                    }
                    else
                    {
                        // Reactivate session. Reset secure channel context.
                        m_secureChannelId = context.ChannelContext.SecureChannelId;
                    }

                    // The new nonce is what the next ValidateBeforeActivate uses for signature
                    // checks and token decryption.
                    m_serverNonce = serverNonce;

                    #region Add Audit Event
                    // Runs after the identity update, so the activate audit event reports the new
                    // user.
                    if (this.Server.IsAuditEnabled)
                    {
                        if (m_activated) ReportAuditActivateSessionEvent(context);
                    }
                    #endregion

                    // Refreshes both contact times, restarting the expiry window.
                    lock (m_diagnostics) // Activate
                    {
                        m_diagnostics.SessionDiagnostics.ClientLastContactTime = DateTime.UtcNow;
                        m_lastContactTime = Utils.GetTickCount();
                    }

                    return changed;
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.Activate()");}
            }
        }

        /// <summary>
        /// Removes the diagnostics model and node first, outside m_lock. It then marks the session
        /// closed and disposes and clears the browse and history continuation points. The lists
        /// stay allocated, so Save calls after Close still store points.
        /// </summary>
        public void Close()
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.Close()");}

            try
            {
                // delete the session node.
                m_server.RootNodeManager.UnlinkModelFromNode(m_sessionId, m_diagnostics.ModelHandle);
                // Deletion runs under the server's default request context rather than a client
                // context; the last argument is passed as true.
                m_server.RootNodeManager.DeleteNode(m_server.DefaultRequestContext, m_sessionId, true);

                lock (m_lock)
                {
                    m_closed = true;

                    // invalidate all continuation points.
                    if (m_browseContinuationPoints != null)
                    {
                        foreach (ContinuationPoint continuationPoint in m_browseContinuationPoints)
                        {
                            continuationPoint.Dispose();
                        }

                        m_browseContinuationPoints.Clear();
                    }

                    if (m_historyContinuationPoints != null)
                    {
                        foreach (HistoryContinuationPoint continuationPoint in m_historyContinuationPoints)
                        {
                            continuationPoint.Dispose();
                        }

                        m_historyContinuationPoints.Clear();
                    }
                    
                    #region Add Audit Event
                    if (this.Server.IsAuditEnabled)
                    {
                        ReportAuditCloseSessionEvent(this.Context);
                    }
                    #endregion
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.Close()");}
            }
        }
        #endregion

        #region Public Methods

        #region Browse Methods
        /// <summary>
        /// Keeps browse points in arrival order. While the list holds more than
        /// m_maxBrowseContinuationPoints entries, the oldest at index 0 is removed and disposed,
        /// then the new point is appended. With a limit of 2 and three stored points, one is
        /// evicted and the new one brings the count back to three.
        /// </summary>
        public void SaveContinuationPoint(ContinuationPoint continuationPoint)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.SaveContinuationPoint()");}

            try
            {
                if (continuationPoint == null) throw new ArgumentNullException("continuationPoint");

                lock (m_lock) // SaveContinuationPoint
                {
                    if (m_browseContinuationPoints == null)
                    {
                        m_browseContinuationPoints = new List<ContinuationPoint>();
                    }

                    // remove old continuation points if too many specified.
                    while (m_browseContinuationPoints.Count > m_maxBrowseContinuationPoints)
                    {
                        ContinuationPoint cp = m_browseContinuationPoints[0];
                        m_browseContinuationPoints.RemoveAt(0);
                        cp.Dispose();
                    }
                    
                    // save continuation point.
                    m_browseContinuationPoints.Add(continuationPoint);
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.SaveContinuationPoint()");}
            }
        }

        /// <summary>
        /// Finds a point by id and removes it, so each point can be restored once and the caller
        /// then owns it. Returns null when no list exists yet, the id is null or not exactly 16
        /// bytes, or nothing matches.
        /// </summary>
        public ContinuationPoint RestoreContinuationPoint(byte[] continuationPoint)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.RestoreContinuationPoint()");}

            try
            {
                lock (m_lock) // RestoreContinuationPoint
                {
                    if (m_browseContinuationPoints == null)
                    {
                        return null;
                    }

                    if (continuationPoint == null || continuationPoint.Length != 16)
                    {
                        return null;
                    }

                    // The 16 bytes are read with the Guid(byte[]) constructor, so they must be in
                    // the byte order this constructor expects for the point's Id.
                    Guid id = new Guid(continuationPoint);

                    for (int ii = 0; ii < m_browseContinuationPoints.Count; ii++)
                    {
                        if (m_browseContinuationPoints[ii].Id == id)
                        {
                            ContinuationPoint cp = m_browseContinuationPoints[ii];
                            m_browseContinuationPoints.RemoveAt(ii);
                            return cp;
                        }
                    }

                    // continuation point not found.
                    return null;
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.RestoreContinuationPoint()");}
            }
        }
        #endregion
        
        #region Query Methods
        /// <summary>
        /// Uses the same eviction rule as browse points with the query limit. These query methods
        /// trace program flow without checking IncludeProgramFlow.
        /// </summary>
        public void SaveQueryContinuationPoint(QueryContinuationPoint continuationPoint)
        {
            TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.SaveQueryContinuationPoint()");

            try
            {
                if (continuationPoint == null) throw new ArgumentNullException("continuationPoint");

                lock (m_lock) // SaveQueryContinuationPoint
                {
                    if (m_queryContinuationPoints == null)
                    {
                        m_queryContinuationPoints = new List<QueryContinuationPoint>();
                    }

                    // remove old continuation points if too many specified.
                    while (m_queryContinuationPoints.Count > m_maxQueryContinuationPoints)
                    {
                        QueryContinuationPoint cp = m_queryContinuationPoints[0];
                        m_queryContinuationPoints.RemoveAt(0);
                        cp.Dispose();
                    }

                    // save continuation point.
                    m_queryContinuationPoints.Add(continuationPoint);
                }
            }
            finally
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.SaveQueryContinuationPoint()");
            }
        }

        /// <summary>
        /// Same lookup as RestoreContinuationPoint over the query list; a match is removed and
        /// handed to the caller.
        /// </summary>
        public QueryContinuationPoint RestoreQueryContinuationPoint(byte[] continuationPoint)
        {
            TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.RestoreQueryContinuationPoint()");

            try
            {
                lock (m_lock) // RestoreQueryContinuationPoint
                {
                    if (m_queryContinuationPoints == null)
                    {
                        return null;
                    }

                    if (continuationPoint == null || continuationPoint.Length != 16)
                    {
                        return null;
                    }

                    Guid id = new Guid(continuationPoint);

                    for (int ii = 0; ii < m_queryContinuationPoints.Count; ii++)
                    {
                        if (m_queryContinuationPoints[ii].Id == id)
                        {
                            QueryContinuationPoint cp = m_queryContinuationPoints[ii];
                            m_queryContinuationPoints.RemoveAt(ii);
                            return cp;
                        }
                    }

                    // continuation point not found.
                    return null;
                }
            }
            finally
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.RestoreQueryContinuationPoint()");
            }
        }
        #endregion
        
        #region History Methods
        /// <summary>
        /// Same eviction rule as browse points, applied to history points with
        /// m_maxHistoryContinuationPoints.
        /// </summary>
        public void SaveHistoryContinuationPoint(HistoryContinuationPoint continuationPoint)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.SaveHistoryContinuationPoint()");}

            try
            {
                if (continuationPoint == null) throw new ArgumentNullException("continuationPoint");

                lock (m_lock) // SaveContinuationPoint
                {
                    if (m_historyContinuationPoints == null)
                    {
                        m_historyContinuationPoints = new List<HistoryContinuationPoint>();
                    }

                    // remove old continuation points if too many specified.
                    while (m_historyContinuationPoints.Count > m_maxHistoryContinuationPoints)
                    {
                        HistoryContinuationPoint cp = m_historyContinuationPoints[0];
                        m_historyContinuationPoints.RemoveAt(0);
                        cp.Dispose();
                    }

                    // save continuation point.
                    m_historyContinuationPoints.Add(continuationPoint);
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.SaveHistoryContinuationPoint()");}
            }
        }

        /// <summary>
        /// Same lookup as the browse variant over the history list; a match is removed and handed
        /// to the caller.
        /// </summary>
        public HistoryContinuationPoint RestoreHistoryContinuationPoint(byte[] continuationPoint)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> Session.RestoreHistoryContinuationPoint()");}

            try
            {
                lock (m_lock) // RestoreContinuationPoint
                {
                    if (m_historyContinuationPoints == null)
                    {
                        return null;
                    }

                    if (continuationPoint == null || continuationPoint.Length != 16)
                    {
                        return null;
                    }

                    Guid id = new Guid(continuationPoint);

                    for (int ii = 0; ii < m_historyContinuationPoints.Count; ii++)
                    {
                        HistoryContinuationPoint cp = m_historyContinuationPoints[ii];

                        if (cp.Id == id)
                        {
                            m_historyContinuationPoints.RemoveAt(ii);
                            return cp;
                        }
                    }

                    // continuation point not found.
                    return null;
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow) {TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= Session.RestoreHistoryContinuationPoint()");}
            }
        }

        #region Register Nodes Methods
        /// <summary>
        /// Assigns a new alias from a per-session counter, so the first call yields 1, and maps the
        /// alias to the actual node. Aliases are NodeIds built from the counter and 1. The key is
        /// the alias, so registering the same node twice yields two aliases.
        /// </summary>
        public RegisteredNode RegisterNode(NodeId nodeId)
        {
            lock (m_lock)
            {
                if (m_registeredNodes == null)
                {
                    m_registeredNodes = new Dictionary<NodeId, RegisteredNode>();
                }

                m_lastRegisteredNodeId++;

                RegisteredNode rn = new RegisteredNode();

                rn.RegisteredNodeId = new NodeId(m_lastRegisteredNodeId, 1);
                rn.ActualNodeId = nodeId;

                m_registeredNodes[rn.RegisteredNodeId] = rn;

                return rn;
            }
        }

        /// <summary>
        /// Resolves an alias produced by RegisterNode; the argument must be the registered id, not
        /// the actual node id. Returns null before any registration or for unknown ids.
        /// </summary>
        public RegisteredNode FindRegisteredNode(NodeId nodeId)
        {
            lock (m_lock)
            {
                if (m_registeredNodes != null)
                {
                    RegisteredNode rn = null;

                    if (m_registeredNodes.TryGetValue(nodeId, out rn))
                    {
                        return rn;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removing an unknown alias, or calling before any registration, does nothing, and the
        /// alias counter is never turned back.
        /// </summary>
        public void UnregisterNode(NodeId nodeId)
        {
            lock (m_lock)
            {
                if (m_registeredNodes != null)
                {
                    m_registeredNodes.Remove(nodeId);
                }
            }
        }
        #endregion

        #endregion
        #endregion

        #region Private Methods
        /// <summary>
        /// Called from ValidateBeforeActivate with m_lock held. It resolves the endpoint policy for
        /// the supplied token, then checks a certificate token's signature or decrypts any other
        /// token with the server certificate. Returns null only for a missing token on an activated
        /// session.
        /// </summary>
        private UserIdentityToken ValidateUserIdentityToken(
            ExtensionObject identityToken,
            SignatureData userTokenSignature,
            out UserTokenPolicy policy)
            {
            policy = null;

            // check if no token provided.
            if (identityToken == null || identityToken.Body == null)
            {
                // On reactivation, a missing token means the current identity stays in force.
                if (m_activated)
                {
                    return null;
                }

                // On first activation a missing token becomes an anonymous one. When the endpoint
                // lists policies, one of them must be anonymous, and its policy id goes into the
                // new token.
                if (m_endpoint.UserIdentityTokens != null && m_endpoint.UserIdentityTokens.Count > 0)
                {
                    bool anonymousPolicyFound = false;

                    for (int ii = 0; ii < m_endpoint.UserIdentityTokens.Count; ii++)
                    {
                        if (m_endpoint.UserIdentityTokens[ii].TokenType == UserTokenType.Anonymous)
                        {
                            anonymousPolicyFound = true;
                            policy = m_endpoint.UserIdentityTokens[ii];
                            break;
                        }                      
                    }

                    if (!anonymousPolicyFound)
                    {
                        throw new StatusException(StatusCodes.BadIdentityTokenInvalid, "Anonymous user token policy not supported.");
                    }
                }

                AnonymousIdentityToken anonymousToken = new AnonymousIdentityToken();
                anonymousToken.PolicyId = policy.PolicyId;

                return anonymousToken;
            }

            // check for user identity token
            if (!typeof(UserIdentityToken).IsInstanceOfType(identityToken.Body))
            {
                // The body must be a UserIdentityToken or a subtype; any other extension body is
                // rejected as invalid.
                throw new StatusException(StatusCodes.BadIdentityTokenInvalid, "Invalid user identity token provided.");
            }

            UserIdentityToken token = (UserIdentityToken)identityToken.Body;

            // check for valid user token policy
            policy = m_endpoint.FindUserTokenPolicy(token.PolicyId);

            if (policy == null)
            {
                // The following logic is to support OPC UA .NET Standard Stack because
                // when sending identity token (for ex. username) encrypted with
                // policy with empty securityPolicyUri, .NET Standard Stack incorrectly 
                // sets the tokenPolicy (that determined by tokenType) to the PolicyID (i.e.: empty). 
                //
                // In order to support this API, when PolicyId can't be found and tokenType
                // and TypeId match, the TokenType Policy will be used instead
                //
                // see: https://github.com/OPCFoundation/UA-.NETStandard/issues/496

                if ("abc123" != token.PolicyId)
                {
                    // Runs only when PolicyId differs from the string literal in the check above.
                    // Takes the first endpoint policy whose token type matches the token's TypeId,
                    // for anonymous, user name or X509 tokens; policies of other types are passed
                    // over.
                    for (Int32 ii = 0; ii < m_endpoint.UserIdentityTokens.Count; ii++)
                    {
                        if (m_endpoint.UserIdentityTokens[ii].TokenType == UserTokenType.Anonymous)
                        {
                            if (token.TypeId != DataTypeIds.AnonymousIdentityToken)
                                continue;

                            policy = m_endpoint.UserIdentityTokens[ii];
                            break;
                        }
                        else if (m_endpoint.UserIdentityTokens[ii].TokenType == UserTokenType.UserName)
                        {
                            if (token.TypeId != DataTypeIds.UserNameIdentityToken)
                                continue;

                            policy = m_endpoint.UserIdentityTokens[ii];
                            break;
                        }
                        else if (m_endpoint.UserIdentityTokens[ii].TokenType == UserTokenType.Certificate)
                        {
                            if (token.TypeId == DataTypeIds.X509IdentityToken)
                            {
                                policy = m_endpoint.UserIdentityTokens[ii];
                                break;
                            }
                            else
                            {
                                continue;
                            }
                        }
                    }
                }

                // Finding a policy neither by id nor by token type gives BadIdentityTokenRejected.
                if (policy == null)
                {
                    throw new StatusException(StatusCodes.BadIdentityTokenRejected, "User token policy not supported.");
                }
            }

            m_endpoint.FindUserTokenPolicy(token.PolicyId);

            if (policy == null)
            {
                throw new StatusException(StatusCodes.BadIdentityTokenInvalid);
            }

            // load server certificate if not done yet
            if (m_serverCertificate == null && !(ByteString.IsNull(m_endpoint.ServerCertificate)))
            {
                // The server certificate is loaded from the endpoint's bytes on first need and
                // kept in the field for later activations.
                m_serverCertificate = SecurityUtils.LoadCertificate(m_endpoint.ServerCertificate);
            }

            // A policy without its own security policy URI falls back to the endpoint's, and that
            // URI drives signature checks and decryption below.
            string securityPolicyUri = policy.SecurityPolicyUri;

            if (String.IsNullOrEmpty(securityPolicyUri))
            {
                securityPolicyUri = m_endpoint.SecurityPolicyUri;
            }

            // verify the token
            X509IdentityToken xtoken = token as X509IdentityToken;
            
            // Certificate tokens must carry certificate bytes. When a server certificate is
            // available, the token's signature is checked over the server certificate bytes
            // followed by the current server nonce.
            if (xtoken != null)
            {
                if (ByteString.IsNull(xtoken.CertificateData))
                {
                    throw new StatusException(StatusCodes.BadIdentityTokenRejected);
                }

                xtoken.Certificate = SecurityUtils.LoadCertificate(xtoken.CertificateData);

                if (m_serverCertificate != null)
                {
                    byte[] dataToSign = SecurityUtils.Concat(m_serverCertificate.GetRawData(), m_serverNonce);

                    if (!token.Verify(dataToSign, userTokenSignature, securityPolicyUri))
                    {
                        throw new StatusException(StatusCodes.BadUserSignatureInvalid);
                    }
                }
            }
            else
            {
                // decrypt the password. 
                if (m_serverCertificate != null)
                {
                    // Any other token, such as a user name token, goes through token.Decrypt with
                    // the server certificate, nonce and policy. A failure becomes
                    // BadUserAccessDenied carrying thumbprint, nonce and policy. With no server
                    // certificate the token is returned as received.
                    try
                    {
                        token.Decrypt(m_serverCertificate.InternalCertificate, m_serverNonce, securityPolicyUri);
                    }
                    catch(Exception ex)
                    {
                        throw new StatusException(ex, StatusCodes.BadUserAccessDenied,
                            "Could not decrypt identity token. Certificate={0} Nonce={1} Policy={2}",
                            m_serverCertificate.Thumbprint,
                            new ByteString(m_serverNonce),
                            securityPolicyUri);
                    }
                }
            }

            return token;
        }

        /// <summary>
        /// Replaces token, identity and effective identity, and reports whether the effective
        /// identity changed. Null to non-null counts as a change, a non-null current value is
        /// compared with Equals, and null to null is no change. The new display name is always
        /// appended to the user history, even when the same user activates again.
        /// </summary>
        private bool UpdateUserIdentity(UserIdentityToken identityToken, UserIdentity identity, UserIdentity effectiveIdentity)
        {
            if (identityToken == null) throw new ArgumentNullException("identityToken");
            
            // update the effective identity token.
            bool changed = false;

            lock (m_lock) // UpdateUserIdentity
            {
                // check if only changing from anonymous to username.
                changed = (m_effectiveIdentity == null && effectiveIdentity != null);

                if (m_effectiveIdentity != null)
                {
                    changed = !m_effectiveIdentity.Equals(effectiveIdentity);
                }

                m_identityToken = identityToken;
                m_identity = identity;
                m_effectiveIdentity = effectiveIdentity;
            }

            lock (m_diagnostics) // UpdateUserIdentity
            {
                m_diagnostics.SessionSecurityDiagnostics.ClientUserIdOfSession = identity.DisplayName;
                m_diagnostics.SessionSecurityDiagnostics.AuthenticationMechanism = identity.TokenType.ToString();
                List<String> history = new List<String>(m_diagnostics.SessionSecurityDiagnostics.ClientUserIdHistory);
                history.Add(identity.DisplayName);
                m_diagnostics.SessionSecurityDiagnostics.ClientUserIdHistory = history.ToArray();
            }

            return changed;
        }

        /// <summary>
        /// Every call adds to the total. Errors also add to the error count, and to the
        /// unauthorized count when flagged. Only accepted requests refresh contact time, so
        /// rejected ones do not keep a session alive. Service types without a case, such as
        /// ActivateSession and CloseSession, touch only the totals.
        /// </summary>
        private void UpdateDiagnosticCounters(ServiceType requestType, bool error, bool authorizationError)
        {
            lock (m_diagnostics)
            {
                // update diagnostic counters.
                if (!error)
                {
                    m_diagnostics.SessionDiagnostics.ClientLastContactTime = DateTime.UtcNow;
                    m_lastContactTime = Utils.GetTickCount();
                }

                m_diagnostics.SessionDiagnostics.TotalRequestCount.TotalCount++;

                if (error)
                {
                    m_diagnostics.SessionDiagnostics.TotalRequestCount.ErrorCount++;

                    if (authorizationError)
                    {
                        m_diagnostics.SessionDiagnostics.UnauthorizedRequestCount++;
                    }
                }

                ServiceCounterDataType diagnostic = null;

                switch (requestType)
                {
                    case ServiceType.Read: { diagnostic = m_diagnostics.SessionDiagnostics.ReadCount; break; }
                    case ServiceType.HistoryRead: { diagnostic = m_diagnostics.SessionDiagnostics.HistoryReadCount; break; }
                    case ServiceType.Write: { diagnostic = m_diagnostics.SessionDiagnostics.WriteCount; break; }
                    case ServiceType.HistoryUpdate: { diagnostic = m_diagnostics.SessionDiagnostics.HistoryUpdateCount; break; }
                    case ServiceType.Call: { diagnostic = m_diagnostics.SessionDiagnostics.CallCount; break; }

                    case ServiceType.CreateMonitoredItems: { diagnostic = m_diagnostics.SessionDiagnostics.CreateMonitoredItemsCount; break; }
                    case ServiceType.ModifyMonitoredItems: { diagnostic = m_diagnostics.SessionDiagnostics.ModifyMonitoredItemsCount; break; }
                    case ServiceType.SetMonitoringMode: { diagnostic = m_diagnostics.SessionDiagnostics.SetMonitoringModeCount; break; }
                    case ServiceType.SetTriggering: { diagnostic = m_diagnostics.SessionDiagnostics.SetTriggeringCount; break; }
                    case ServiceType.DeleteMonitoredItems: { diagnostic = m_diagnostics.SessionDiagnostics.DeleteMonitoredItemsCount; break; }

                    case ServiceType.CreateSubscription: { diagnostic = m_diagnostics.SessionDiagnostics.CreateSubscriptionCount; break; }
                    case ServiceType.ModifySubscription: { diagnostic = m_diagnostics.SessionDiagnostics.ModifySubscriptionCount; break; }
                    case ServiceType.SetPublishingMode: { diagnostic = m_diagnostics.SessionDiagnostics.SetPublishingModeCount; break; }
                    case ServiceType.Publish: { diagnostic = m_diagnostics.SessionDiagnostics.PublishCount; break; }
                    case ServiceType.Republish: { diagnostic = m_diagnostics.SessionDiagnostics.RepublishCount; break; }
                    case ServiceType.TransferSubscriptions: { diagnostic = m_diagnostics.SessionDiagnostics.TransferSubscriptionsCount; break; }
                    case ServiceType.DeleteSubscriptions: { diagnostic = m_diagnostics.SessionDiagnostics.DeleteSubscriptionsCount; break; }

                    case ServiceType.AddNodes: { diagnostic = m_diagnostics.SessionDiagnostics.AddNodesCount; break; }
                    case ServiceType.AddReferences: { diagnostic = m_diagnostics.SessionDiagnostics.AddReferencesCount; break; }
                    case ServiceType.DeleteNodes: { diagnostic = m_diagnostics.SessionDiagnostics.DeleteNodesCount; break; }
                    case ServiceType.DeleteReferences: { diagnostic = m_diagnostics.SessionDiagnostics.DeleteReferencesCount; break; }

                    case ServiceType.Browse: { diagnostic = m_diagnostics.SessionDiagnostics.BrowseCount; break; }
                    case ServiceType.BrowseNext: { diagnostic = m_diagnostics.SessionDiagnostics.BrowseNextCount; break; }
                    case ServiceType.TranslateBrowsePathsToNodeIds: { diagnostic = m_diagnostics.SessionDiagnostics.TranslateBrowsePathsToNodeIdsCount; break; }

                    case ServiceType.QueryFirst: { diagnostic = m_diagnostics.SessionDiagnostics.QueryFirstCount; break; }
                    case ServiceType.QueryNext: { diagnostic = m_diagnostics.SessionDiagnostics.QueryNextCount; break; }

                    case ServiceType.RegisterNodes: { diagnostic = m_diagnostics.SessionDiagnostics.RegisterNodesCount; break; }
                    case ServiceType.UnregisterNodes: { diagnostic = m_diagnostics.SessionDiagnostics.UnregisterNodesCount; break; }
                }

                if (diagnostic != null)
                {
                    diagnostic.TotalCount++;

                    if (error)
                    {
                        diagnostic.ErrorCount++;
                    }
                }
            }
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Guards session state, continuation point lists, registered nodes and the request list;
        /// when both locks are needed, it is taken before the diagnostics model.
        /// </summary>
        private object m_lock = new object();
        private NodeId m_sessionId;
        private UInt32 m_sessionScopeId;
        private NodeId m_authenticationToken;
        private RequestContext m_context;
        private ServerManager m_server;
        private UserIdentityToken m_identityToken;
        private UserIdentity m_identity;
        private UserIdentity m_effectiveIdentity;
        /// <summary>
        /// Set by the first Activate; ValidateRequest, CheckIfExpired and token validation branch
        /// on it.
        /// </summary>
        private bool m_activated;
        private bool m_closed;
        /// <summary>
        /// Tick value of the last contact, read and written under the diagnostics lock.
        /// </summary>
        private long m_lastContactTime;
        private ICertificate m_clientCertificate;
        /// <summary>
        /// Nonce of the current activation, replaced by each Activate and read by the signature and
        /// decryption checks.
        /// </summary>
        private byte[] m_serverNonce;
        private String m_sessionName;
        /// <summary>
        /// Channel the session is bound to; set at creation and changed only by reactivation.
        /// </summary>
        private String m_secureChannelId;
        /// <summary>
        /// Endpoint of the creating channel. Activation must match its security policy and mode,
        /// and its token policies decide identity handling.
        /// </summary>
        private EndpointDescription m_endpoint;
        /// <summary>
        /// May be null at creation; ValidateUserIdentityToken loads it from the endpoint when
        /// needed.
        /// </summary>
        private ICertificate m_serverCertificate;
        private String[] m_localeIds;
        private UInt32	m_maxResponseMessageSize;
        private double	m_maxRequestAge;
        /// <summary>
        /// Browse, history and query limits read by the matching Save methods when deciding how
        /// many old points to evict.
        /// </summary>
        private UInt32	m_maxBrowseContinuationPoints;
        private UInt32	m_maxHistoryContinuationPoints;
        private UInt32 	m_maxQueryContinuationPoints;
        private SessionDiagnosticsObjectModel m_diagnostics;
        private NodeId m_subscriptionDiagnosticsArrayNodeId;
        /// <summary>
        /// The continuation point lists are created on first save and set to null by Dispose.
        /// </summary>
        private List<ContinuationPoint> m_browseContinuationPoints;
        private List<HistoryContinuationPoint> m_historyContinuationPoints;
        private List<QueryContinuationPoint> m_queryContinuationPoints;
        /// <summary>
        /// Keyed by alias NodeId and created on first RegisterNode.
        /// </summary>
        private Dictionary<NodeId, RegisteredNode> m_registeredNodes;
        /// <summary>
        /// Last alias number handed out; it only grows, so aliases are not reused within a session.
        /// </summary>
        private UInt32 m_lastRegisteredNodeId;
        private LinkedList<RequestContext> m_requests;
        #endregion
    }
}
