using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The context of one request: who asks (session, user, scopes), over which channel, and how
    /// the answer is to be given (locales, diagnostics, deadline).
    /// </summary>
    /// <remarks>
    /// A context without a session is one of the server's own (the default context, sampling,
    /// CreateSession): it passes the access checks of the node managers.
    /// </remarks>
    public class RequestContext : ServerContext, IMapperContext
    {
        #region Constructors
        /// <summary>
        /// Creates a context for a request the server makes itself.
        /// </summary>
        public RequestContext(ServerManager server, string[] preferredLocales, UserIdentity userIdentity, ServiceType requestType)
            : base(server)
        {
            PreferredLocales = preferredLocales;
            UserIdentity = userIdentity;
            RequestType = requestType;
            ChannelContext = SecureChannelContext.Current;
            DiagnosticsStrings = new StringCollection();
            OperationStatus = StatusCodes.Good;
        }

        /// <summary>
        /// Creates the context for a client request; session is null only for CreateSession.
        /// </summary>
        internal RequestContext(ServerManager server, RequestHeader requestHeader, Session session, ServiceType requestType, uint maxRequestAge)
            : this(server, (session != null) ? session.PreferredLocales : null, (session != null) ? (session.EffectiveIdentity ?? session.Identity) : new UserIdentity(), requestType)
        {
            Session = session;
            ClientHandle = requestHeader.RequestHandle;
            AuditEntryId = requestHeader.AuditEntryId;
            DiagnosticsMasks = (DiagnosticsMasks)requestHeader.ReturnDiagnostics;

            // a TimeoutHint of 0 means no hint: the request may then take up to the maximum request age.
            OperationDeadline = Utils.GetTickCount() + ((requestHeader.TimeoutHint != 0) ? requestHeader.TimeoutHint : maxRequestAge);
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The session the request was sent on (null for the server's own requests).
        /// </summary>
        public Session Session { get; private set; }

        /// <summary>
        /// The id of the session (null without a session).
        /// </summary>
        public NodeId SessionId
        {
            get { return (Session != null) ? Session.Id : null; }
        }

        /// <summary>
        /// True for the server's own requests.
        /// </summary>
        public bool IsDefaultServerContext
        {
            get { return Session == null; }
        }

        public UserIdentity UserIdentity { get; private set; }

        public string[] PreferredLocales { get; private set; }

        public ServiceType RequestType { get; private set; }

        /// <summary>
        /// The request handle the client gave (echoed in the response).
        /// </summary>
        public uint ClientHandle { get; private set; }

        public string AuditEntryId { get; private set; }

        public DiagnosticsMasks DiagnosticsMasks { get; private set; }

        /// <summary>
        /// The string table the diagnostics of the response refer to.
        /// </summary>
        public StringCollection DiagnosticsStrings { get; private set; }

        /// <summary>
        /// The tick count (Utils.GetTickCount) by which the request must be done; 0 for none.
        /// </summary>
        public long OperationDeadline { get; private set; }

        /// <summary>
        /// Set to BadRequestCancelledByClient when the client cancels the request.
        /// </summary>
        public StatusCode OperationStatus { get; set; }

        /// <summary>
        /// The incoming message of an asynchronous request.
        /// </summary>
        public IEndpointIncomingRequest Incoming { get; set; }

        /// <summary>
        /// The secure channel the request came through (null for the server's own requests).
        /// </summary>
        public SecureChannelContext ChannelContext { get; private set; }

        public MessageSecurityMode SecurityMode
        {
            get { return (ChannelContext != null && ChannelContext.EndpointDescription != null) ? ChannelContext.EndpointDescription.SecurityMode : MessageSecurityMode.None; }
        }

        public string SecurityPolicyUri
        {
            get { return (ChannelContext != null && ChannelContext.EndpointDescription != null) ? ChannelContext.EndpointDescription.SecurityPolicyUri : "http://opcfoundation.org/UA/SecurityPolicy#None"; }
        }

        /// <summary>
        /// The scopes the permissions of nodes are checked against: those of the user and the
        /// session's own scope.
        /// </summary>
        public List<uint> ScopeIds
        {
            get
            {
                List<uint> scopeIds = new List<uint>();

                if (UserIdentity != null)
                {
                    scopeIds.AddRange(UserIdentity.ScopeIds);
                }

                if (Session != null)
                {
                    scopeIds.Add(Session.SessionScopeId);
                }

                return scopeIds;
            }
        }
        #endregion
    }
}
