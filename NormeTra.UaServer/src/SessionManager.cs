using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Keeps the sessions of the server: creates, activates and closes them, finds the session of
    /// a request by its authentication token and closes sessions whose timeout has passed.
    /// </summary>
    public class SessionManager : IDisposable
    {
        #region Constructors
        public SessionManager(ServerManager server, SessionLimits sessionLimits)
        {
            if (server == null) throw new ArgumentNullException("server");
            if (sessionLimits == null) throw new ArgumentNullException("sessionLimits");

            m_server = server;
            m_sessionLimits = sessionLimits;
            m_sessions = new Dictionary<NodeId, Session>();
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Timer timer = Interlocked.Exchange(ref m_timeoutTimer, null);

                if (timer != null)
                {
                    timer.Dispose();
                }
            }
        }
        #endregion

        #region Public Events
        /// <summary>
        /// Raised when a session has been created.
        /// </summary>
        public event SessionEventHandler SessionCreated;

        /// <summary>
        /// Raised when a session has been activated.
        /// </summary>
        public event SessionEventHandler SessionActivated;

        /// <summary>
        /// Raised before a session is closed.
        /// </summary>
        public event SessionEventHandler SessionClosing;
        #endregion

        #region Public Members
        /// <summary>
        /// The limits the sessions are created with.
        /// </summary>
        public SessionLimits SessionLimits
        {
            get { return m_sessionLimits; }
        }

        /// <summary>
        /// Starts checking the sessions for their timeouts.
        /// </summary>
        public void Startup()
        {
            // the check runs every second, well below the smallest session timeout (1000 ms).
            m_timeoutTimer = new Timer(OnCheckTimeouts, null, 1000, 1000);
        }

        /// <summary>
        /// Stops the timeout checks and closes every session.
        /// </summary>
        public void Shutdown()
        {
            Timer timer = Interlocked.Exchange(ref m_timeoutTimer, null);

            if (timer != null)
            {
                timer.Dispose();
            }

            List<Session> sessions;

            lock (m_lock)
            {
                sessions = new List<Session>(m_sessions.Values);
                m_sessions.Clear();
            }

            foreach (Session session in sessions)
            {
                CloseSession(session);
            }
        }

        /// <summary>
        /// Creates a session; it must be activated before it may be used for other services.
        /// </summary>
        public Session CreateSession(
            RequestContext context,
            ICertificate serverCertificate,
            string sessionName,
            byte[] clientNonce,
            ApplicationDescription clientDescription,
            string endpointUrl,
            ICertificate clientCertificate,
            double requestedSessionTimeout,
            uint maxResponseMessageSize,
            out NodeId sessionId,
            out NodeId authenticationToken,
            out byte[] serverNonce,
            out double revisedSessionTimeout)
        {
            lock (m_lock)
            {
                if (m_sessions.Count >= m_sessionLimits.MaxSessionCount)
                {
                    throw new StatusException(StatusCodes.BadTooManySessions);
                }
            }

            revisedSessionTimeout = Math.Min(Math.Max(requestedSessionTimeout, m_sessionLimits.MinSessionTimeout), m_sessionLimits.MaxSessionTimeout);

            // the token is the secret that binds later requests to the session, so it is random.
            authenticationToken = new NodeId(Guid.NewGuid(), 0);
            serverNonce = CreateNonce();

            Session session = new Session(
                context,
                serverCertificate,
                authenticationToken,
                serverNonce,
                sessionName,
                clientDescription,
                endpointUrl,
                clientCertificate,
                revisedSessionTimeout,
                maxResponseMessageSize,
                m_sessionLimits.MaxRequestAge,
                m_sessionLimits.MaxBrowseContinuationPoints,
                m_sessionLimits.MaxHistoryContinuationPoints,
                m_sessionLimits.MaxQueryContinuationPoints);

            lock (m_lock)
            {
                m_sessions.Add(authenticationToken, session);
            }

            sessionId = session.Id;
            RaiseSessionEvent(SessionCreated, session, SessionEventReason.Created);
            return session;
        }

        /// <summary>
        /// Activates the session of the authentication token with the user identity given.
        /// </summary>
        /// <returns>True if the identity or the locales of the session changed.</returns>
        public bool ActivateSession(
            RequestContext context,
            NodeId authenticationToken,
            SignatureData clientSignature,
            List<SoftwareCertificate> clientSoftwareCertificates,
            ExtensionObject userIdentityToken,
            SignatureData userTokenSignature,
            StringCollection localeIds,
            out byte[] serverNonce)
        {
            Session session = FindSession(authenticationToken);

            if (session == null)
            {
                throw new StatusException(StatusCodes.BadSessionIdInvalid);
            }

            serverNonce = CreateNonce();

            UserIdentityToken identityToken;
            UserTokenPolicy userTokenPolicy;

            session.ValidateBeforeActivate(
                context,
                clientSignature,
                clientSoftwareCertificates,
                userIdentityToken,
                userTokenSignature,
                localeIds,
                serverNonce,
                out identityToken,
                out userTokenPolicy);

            // a null token keeps the identity the session already has.
            UserIdentity identity = (identityToken != null) ? new UserIdentity(identityToken) : null;

            bool changed = session.Activate(
                context,
                clientSoftwareCertificates,
                identityToken,
                identity,
                identity,
                localeIds ?? new StringCollection(),
                serverNonce);

            RaiseSessionEvent(SessionActivated, session, SessionEventReason.Activated);
            return changed;
        }

        /// <summary>
        /// Closes the session with the id given (raising SessionClosing first).
        /// </summary>
        public void CloseSession(NodeId sessionId)
        {
            Session session = null;

            lock (m_lock)
            {
                foreach (KeyValuePair<NodeId, Session> entry in m_sessions)
                {
                    if (entry.Value.Id == sessionId)
                    {
                        session = entry.Value;
                        m_sessions.Remove(entry.Key);
                        break;
                    }
                }

                if (session == null && m_expiredSessions != null)
                {
                    for (int ii = 0; ii < m_expiredSessions.Count; ii++)
                    {
                        if (m_expiredSessions[ii].Id == sessionId)
                        {
                            session = m_expiredSessions[ii];
                            m_expiredSessions.RemoveAt(ii);
                            break;
                        }
                    }
                }
            }

            if (session != null)
            {
                CloseSession(session);
            }
        }

        /// <summary>
        /// Finds the session of the request and checks that it may make the request.
        /// </summary>
        public RequestContext ValidateRequest(RequestHeader requestHeader, ServiceType requestType)
        {
            if (requestHeader == null) throw new ArgumentNullException("requestHeader");

            // a session is being created: there is none yet.
            if (requestType == ServiceType.CreateSession)
            {
                return new RequestContext(m_server, requestHeader, null, requestType, m_sessionLimits.MaxRequestAge);
            }

            Session session = FindSession(requestHeader.AuthenticationToken);

            if (session == null || session.IsClosed)
            {
                throw new StatusException(StatusCodes.BadSessionIdInvalid);
            }

            session.ValidateRequest(requestHeader, requestType);

            RequestContext context = new RequestContext(m_server, requestHeader, session, requestType, m_sessionLimits.MaxRequestAge);
            session.RequestStarted(context);
            return context;
        }

        /// <summary>
        /// Returns the sessions the context may see: all for the server itself and for
        /// administrators, else only the session of the request.
        /// </summary>
        public List<Session> GetSessions(RequestContext context)
        {
            lock (m_lock)
            {
                if (context == null || context.IsDefaultServerContext || (context.UserIdentity != null && context.UserIdentity.IsAdministrator))
                {
                    return new List<Session>(m_sessions.Values);
                }

                List<Session> sessions = new List<Session>();

                foreach (Session session in m_sessions.Values)
                {
                    if (Object.ReferenceEquals(session, context.Session))
                    {
                        sessions.Add(session);
                    }
                }

                return sessions;
            }
        }
        #endregion

        #region Private Methods
        private Session FindSession(NodeId authenticationToken)
        {
            if (NodeId.IsNull(authenticationToken))
            {
                return null;
            }

            lock (m_lock)
            {
                Session session = null;
                m_sessions.TryGetValue(authenticationToken, out session);
                return session;
            }
        }

        private void CloseSession(Session session)
        {
            RaiseSessionEvent(SessionClosing, session, SessionEventReason.Closing);

            try
            {
                session.Close();
            }
            finally
            {
                session.Dispose();
            }
        }

        /// <summary>
        /// Hands the sessions whose timeout has passed to the server, which closes them.
        /// </summary>
        private void OnCheckTimeouts(object state)
        {
            List<Session> expired = new List<Session>();

            lock (m_lock)
            {
                List<NodeId> tokens = new List<NodeId>();

                foreach (KeyValuePair<NodeId, Session> entry in m_sessions)
                {
                    // a session never activated expires after the minimum timeout.
                    if (entry.Value.CheckIfExpired(m_sessionLimits.MinSessionTimeout))
                    {
                        tokens.Add(entry.Key);
                        expired.Add(entry.Value);
                    }
                }

                // requests with the token are refused from now on; the session stays findable by
                // its id until the server closes it.
                foreach (NodeId token in tokens)
                {
                    m_sessions.Remove(token);
                }

                if (expired.Count > 0)
                {
                    if (m_expiredSessions == null)
                    {
                        m_expiredSessions = new List<Session>();
                    }

                    m_expiredSessions.AddRange(expired);
                }
            }

            foreach (Session session in expired)
            {
                TraceBase<TraceServerModuleInfo>.Info("Session {0} timed out.", session.SessionName);
                m_server.SessionExpired(session);
            }
        }

        private static void RaiseSessionEvent(SessionEventHandler handler, Session session, SessionEventReason reason)
        {
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(session, reason);
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error raising session event {0}.", reason);
            }
        }

        private static byte[] CreateNonce()
        {
            byte[] nonce = new byte[32];

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(nonce);
            }

            return nonce;
        }
        #endregion

        #region Private Fields
        private readonly object m_lock = new object();
        private readonly ServerManager m_server;
        private readonly SessionLimits m_sessionLimits;
        private readonly Dictionary<NodeId, Session> m_sessions;
        private List<Session> m_expiredSessions;
        private Timer m_timeoutTimer;
        #endregion
    }
}
