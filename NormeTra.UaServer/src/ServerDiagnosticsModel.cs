/*
 * Exposes the server diagnostics object as a mapped model. Most of its members are stored
 * properties, but four mapped nodes are rebuilt on every read. GetModelHandle first builds the
 * default mappings for this instance through ModelMapper. It then installs getter delegates for
 * the session and session security arrays, the subscription array and the summary, so those reads
 * come from live server state. The array getters ask the ServerManager's SessionManager or
 * SubscriptionManager for current items and convert each one's diagnostics under that item's own
 * DiagnosticsLock. They dereference m_server, so an instance that serves those reads must be built
 * with the ServerManager constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Binds the class to the ServerDiagnosticsType object type in the OPC UA namespace; the
    /// properties marked UaInstanceDeclaration below stand for that type's children.
    /// </summary>
    [UaTypeDefinition(NodeId = ObjectTypes.ServerDiagnosticsType, NamespaceUri = Namespaces.OpcUa)]
    public class ServerDiagnosticsModel : BaseObjectModel
    {
        /// <summary>
        /// Assigned only in the ServerManager constructor; the template and parameterless
        /// constructors leave it null. The three array getters use it to reach the session and
        /// subscription managers.
        /// </summary>
        ServerManager m_server;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerDiagnosticsModel" /> class.
        /// </summary>
        public ServerDiagnosticsModel(ServerManager server) : this()
        {
            // The chained this() call runs first and creates the summary models, so they exist
            // before the server is stored.
            m_server = server;
        }

        /// <summary>
        /// Answers only for this exact object, compared by reference rather than Equals; any other
        /// instance gets null. For this object it keeps the mapper's handle and overwrites the
        /// MappingData of four mappings.
        /// </summary>
        public override ModelHandle GetModelHandle(StringTable namespaceUris, object instance)
        {
            if (object.ReferenceEquals(instance, this))
            {
                ModelHandle handle = ModelMapper.GetModelHandle(namespaceUris, instance);

                if (handle.Mappings.Count > 0)
                {
                    foreach (ModelMapping mapping in handle.Mappings)
                    {
                        // The session arrays are matched on a two-element browse path by its
                        // second element only. The first element is not checked, so any parent
                        // child with that name matches.
                        if (mapping.BrowsePath.Length == 2 && mapping.BrowsePath[1] == (QualifiedName)"SessionDiagnosticsArray")
                        {
                            // Assigning MappingData replaces whatever the mapper stored there with
                            // a one-element array holding a getter bound to this instance.
                            mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetSessionDiagnosticsArray) };
                        }
                        
                        if (mapping.BrowsePath.Length == 2 && mapping.BrowsePath[1] == (QualifiedName)"SessionSecurityDiagnosticsArray")
                        {
                            mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetSessionSecurityDiagnosticsArray) };
                        }
                        
                        // The subscription array and the summary are matched on one-element paths,
                        // i.e. direct children of this object. The checks are separate ifs, but a
                        // path can match only one of them because the names differ.
                        if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == (QualifiedName)"SubscriptionDiagnosticsArray")
                        {
                            mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetSubscriptionDiagnosticsArray) };
                        }

                        if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == (QualifiedName)"ServerDiagnosticsSummary")
                        {
                            mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetServerDiagnosticsSummary) };
                        }
                    }
                }

                return handle;
            }

            return null;
        }

        /// <summary>
        /// Gets the server diagnostics summary.
        /// </summary>
        /// <param name="diagnostics">The diagnostics.</param>
        /// <returns>The diagnostics summary.</returns>
        public static ServerDiagnosticsSummaryDataType GetServerDiagnosticsSummary(ServerDiagnosticsSummaryModel diagnostics)
        {
            // Always returns a non-null summary. With null input every counter keeps its default
            // value; otherwise the twelve counters are copied one by one from the model.
            var summary = new ServerDiagnosticsSummaryDataType();

            if (diagnostics != null)
            {
                summary.CumulatedSessionCount = diagnostics.CumulatedSessionCount;
                summary.CumulatedSubscriptionCount = diagnostics.CumulatedSubscriptionCount;
                summary.CurrentSessionCount = diagnostics.CurrentSessionCount;
                summary.CurrentSubscriptionCount = diagnostics.CurrentSubscriptionCount;
                summary.PublishingIntervalCount = diagnostics.PublishingIntervalCount;
                summary.RejectedRequestsCount = diagnostics.RejectedRequestsCount;
                summary.RejectedSessionCount = diagnostics.RejectedSessionCount;
                summary.SecurityRejectedRequestsCount = diagnostics.SecurityRejectedRequestsCount;
                summary.SecurityRejectedSessionCount = diagnostics.SecurityRejectedSessionCount;
                summary.ServerViewCount = diagnostics.ServerViewCount;
                summary.SessionAbortCount = diagnostics.SessionAbortCount;
                summary.SessionTimeoutCount = diagnostics.SessionTimeoutCount;
            }

            return summary;
        }

        /// <summary>
        /// Locks this instance while converting ServerDiagnosticsSummary, so the copy sees one
        /// consistent set of counters as long as writers lock the same object. Both timestamps are
        /// taken at read time, not when the counters last changed.
        /// </summary>
        private DataValue GetServerDiagnosticsSummary(IMapperContext context)
        {
            lock (this)
            {
                return new DataValue()
                {
                    WrappedValue = new Variant(new ExtensionObject(GetServerDiagnosticsSummary(ServerDiagnosticsSummary))),
                    SourceTimestamp = DateTime.UtcNow,
                    ServerTimestamp = DateTime.UtcNow
                };
            }
        }

        #region Custom Methods
        /// <summary>
        /// A context that is not a RequestContext is passed on as null; which sessions come back is
        /// decided by GetSessions. Each session is converted under its own DiagnosticsLock, but no
        /// lock spans the whole loop, so the array is not one atomic snapshot. No sessions gives an
        /// empty array, not null.
        /// </summary>
        private DataValue GetSessionDiagnosticsArray(IMapperContext context)
        {
            var result = new List<ExtensionObject>();
            IList<Session> sessions = m_server.SessionManager.GetSessions(context as RequestContext);
            
            foreach (Session session in sessions)
            {
                lock (session.DiagnosticsLock)
                {
                    result.Add(new ExtensionObject(SessionDiagnosticsObjectModel.GetSessionDiagnostics(session.SessionDiagnostics.SessionDiagnostics)));
                }
            }

            return new DataValue()
            {
                WrappedValue = new Variant(result.ToArray(), TypeInfo.Arrays.ExtensionObject),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }
        
        /// <summary>
        /// Same path as the session array, but converting each session's SessionSecurityDiagnostics
        /// instead.
        /// </summary>
        private DataValue GetSessionSecurityDiagnosticsArray(IMapperContext context)
        {
            var result = new List<ExtensionObject>();
            IList<Session> sessions = m_server.SessionManager.GetSessions(context as RequestContext);

            foreach (Session session in sessions)
            {
                lock (session.DiagnosticsLock)
                {
                    result.Add(new ExtensionObject(SessionDiagnosticsObjectModel.GetSessionSecurityDiagnostics(session.SessionDiagnostics.SessionSecurityDiagnostics)));
                }
            }

            return new DataValue()
            {
                WrappedValue = new Variant(result.ToArray(), TypeInfo.Arrays.ExtensionObject),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }
        
        private DataValue GetSubscriptionDiagnosticsArray(IMapperContext context)
        {
            var result = new List<ExtensionObject>();

            // only administrators and the current session are allowed to read diagnostics.
            NodeId sessionId = null;

            // The null check runs first and IsDefaultServerContext is tested before UserIdentity,
            // so UserIdentity is read only for a non-default RequestContext. For example, a plain
            // user in session S passes S's id and sees only S's subscriptions. An administrator,
            // the default server context, or a context that is not a RequestContext all leave
            // sessionId null.
            var reqContext = context as RequestContext;

            if (reqContext != null && !(reqContext.IsDefaultServerContext || reqContext.UserIdentity.IsAdministrator))
            {
                sessionId = reqContext.SessionId;
            }

            IList<Subscription> subscriptions = m_server.SubscriptionManager.GetSubscriptions(sessionId);
            
            foreach (Subscription subscription in subscriptions)
            {
                lock (subscription.DiagnosticsLock)
                {
                    result.Add(new ExtensionObject(SubscriptionDiagnosticsModel.GetSubscriptionDiagnostics(subscription.Diagnostics)));
                }
            }

            return new DataValue()
            {
                WrappedValue = new Variant(result.ToArray(), TypeInfo.Arrays.ExtensionObject),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerDiagnosticsModel" /> class.
        /// </summary>
        public ServerDiagnosticsModel() : this((ServerDiagnosticsModel)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerDiagnosticsModel" /> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public ServerDiagnosticsModel(ServerDiagnosticsModel template) : base(template)
        {
            // Without a template, EnabledFlag stays false and both arrays stay null; only the two
            // summary models are created. With a template, the arrays are copied by Array.Clone,
            // which is shallow, so the elements are shared with the template. The summaries are
            // copied through their copy constructors. m_server is never taken from the template.
            if (template == null)
            {
                ServerDiagnosticsSummary = new ServerDiagnosticsSummaryModel();
                SessionsDiagnosticsSummary = new SessionsDiagnosticsSummaryModel();
            }
            else
            {
                EnabledFlag = template.EnabledFlag;
                SamplingIntervalDiagnosticsArray = (template.SamplingIntervalDiagnosticsArray != null)?(SamplingIntervalDiagnosticsDataType[])template.SamplingIntervalDiagnosticsArray.Clone():null;
                ServerDiagnosticsSummary = new ServerDiagnosticsSummaryModel(template.ServerDiagnosticsSummary);
                SessionsDiagnosticsSummary = new SessionsDiagnosticsSummaryModel(template.SessionsDiagnosticsSummary);
                SubscriptionDiagnosticsArray = (template.SubscriptionDiagnosticsArray != null)?(SubscriptionDiagnosticsDataType[])template.SubscriptionDiagnosticsArray.Clone():null;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public bool EnabledFlag { get; set; }
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public SamplingIntervalDiagnosticsDataType[] SamplingIntervalDiagnosticsArray { get; set; }
        
        /// <summary>
        /// Reads of this node go through the locked summary getter, which converts this property at
        /// read time.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public ServerDiagnosticsSummaryModel ServerDiagnosticsSummary { get; set; }
                
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public SessionsDiagnosticsSummaryModel SessionsDiagnosticsSummary { get; set; }

        /// <summary>
        /// The value clients read for this node comes from the live subscription getter, not from
        /// this stored array.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public SubscriptionDiagnosticsDataType[] SubscriptionDiagnosticsArray { get; set; }

        #endregion
    }
}
