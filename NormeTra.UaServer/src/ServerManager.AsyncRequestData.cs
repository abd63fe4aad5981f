using System;
using System.Collections.Generic;
using NormeTra.UaBase;
using NormeTra.UaServer;
using NormeTra.UaSchema;
using NormeTra.UaServer.Model;

namespace NormeTra.UaServer
{
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        #region Event Handlers

	private object m_lock = new object();

        #endregion

        #region IServerConfigurationMethods Members

	public virtual void OnTrustListRemoveCertificate(Object sender, RemoveCertificateEventArgs e)
		{
            // only administrators may change the trust list
            if (!HasAdminAccess(e.Context))
            {
                // The request is refused before the store is touched, so a denied caller changes
                // nothing.
                e.StatusCode = StatusCodes.BadUserAccessDenied;
                return;
            }

            // Requires the sender to be a TrustListModel whose UserData is a
            // CertificateGroupModel; any other sender makes this cast throw InvalidCastException.
            CertificateGroupModel groupModel = (CertificateGroupModel)((TrustListModel)sender).UserData;

            // remove the certificate from the trusted store
            if (e.IsTrusted && groupModel.Group.TrustedStoreLocation != null)
            {
                using (ICertificateStore store = SecurityUtils.CreateStore(groupModel.Group.TrustedStoreLocation))
                {
                    // The certificate is looked up before the store removal below, so the same
                    // instance can be withdrawn from every validator while it can still be found
                    // by thumbprint.
                    ICertificate certificate = store.Find(e.Thumbprint);

                    // remove acceptance.
                    Application.CertificateValidator.RemoveAcceptance(certificate);

                    // update all endpoints
                    if (Application.Endpoints != null)
                    {
                        // Each endpoint's UserData must be an EndpointConfiguration, because its
                        // own validator keeps acceptances apart from the application-wide one.
                        // When Endpoints is null, only the application-wide validator is updated.
                        foreach (EndpointDescription endpoint in Application.Endpoints)
                        {
                            (endpoint.UserData as EndpointConfiguration).CertificateValidator.RemoveAcceptance(certificate);
                        }
                    }

                    // Removal comes last, after acceptance has been withdrawn from the application
                    // validator and from each endpoint validator.
                    store.Remove(e.Thumbprint);
            	}
            }

            // remove the certificate from the issuers store
            else if (!e.IsTrusted && groupModel.Group.IssuersStoreLocation != null)
            {
                // Issuer certificates are only removed from the store here; no validator
                // acceptance is withdrawn for them. When the store location for the requested kind
                // is null, neither branch runs, nothing is removed and StatusCode is left as it
                // was.
                using (ICertificateStore store = SecurityUtils.CreateStore(groupModel.Group.IssuersStoreLocation))
                {
                        store.Remove(e.Thumbprint);
            	}
            }
        }

        #endregion



        #region Helper Functions        
        
	/// <summary>
        /// Called to check whether the current session has admin access.
        /// </summary>
        protected virtual bool HasAdminAccess(RequestContext context)
        {
            // all session created by the server have admin access.
            if (!context.IsDefaultServerContext)
            {
                // Outside the default server context, a missing identity counts the same as a
                // non-administrator.
                if (context.UserIdentity == null || context.UserIdentity != null && !context.UserIdentity.IsAdministrator)
                {
                    return false;
                }
            }

            // Reached either for the server's own default context, which skips the identity check,
            // or for an administrator identity.
            return true;
        }

        #endregion

        #region Asynchronous Request Data Classes
        /// <summary>
        /// Stores the state shared by all asynchronous operations.
        /// </summary>
        abstract class AsyncRequestData
        {
            // the request context.
            public RequestContext Context { get; set; }

            // the asynchronous incoming request.
            public IEndpointIncomingRequest Incoming { get; set; }

            // The number of operations remaining.
            public int OperationCount { get; set; }

            // Called when an operation is completes.
            public bool OperationComplete() { OperationCount--; if (OperationCount <= 0) { return true; } return false; }
        }

        /// <summary>
        /// Stores the parameters for closing a session.
        /// </summary>
        class CloseSessionAsyncRequestData
        {
            // the request context.
            public RequestContext Context { get; set; }

            // the session to close.
            public Session Session { get; set; }

            // delete the session subscriptions.
            public bool DeleteSubscriptions { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous browse operation.
        /// </summary>
        class BrowseAsyncRequestData : AsyncRequestData
        {
            /// <summary>
            /// Request, Results and DiagnosticInfos together carry one asynchronous call from its
            /// incoming request through to its response.
            /// </summary>
            public BrowseRequest Request { get; set; }
            public BrowseResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }

            // the number of active contingation points.
            public int ContinuationPointCount { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous browse-next operation.
        /// </summary>
        class BrowseNextAsyncRequestData : AsyncRequestData
        {
            public BrowseNextRequest Request { get; set; }
            /// <summary>
            /// These are the continuation points named in the browse-next request, one per
            /// operation.
            /// </summary>
            public List<ContinuationPoint> ContinuationPoints { get; set; }
            public BrowseResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }

            // the number of active contingation points.
            public int ContinuationPointCount { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous translate operation.
        /// </summary>
        class TranslateAsyncRequestData : AsyncRequestData
        {
            public TranslateBrowsePathsToNodeIdsRequest Request { get; set; }
            public BrowsePathResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous read operation.
        /// </summary>
        class ReadAsyncRequestData : AsyncRequestData
        {
            public ReadRequest Request { get; set; }
            public DataValueCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous write operation.
        /// </summary>
        class WriteAsyncRequestData : AsyncRequestData
        {
            public WriteRequest Request { get; set; }
            public StatusCodeCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous call operation.
        /// </summary>
        class CallAsyncRequestData : AsyncRequestData
        {
            public CallRequest Request { get; set; }
            public CallMethodResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous history read operation.
        /// </summary>
        class HistoryReadAsyncRequestData : AsyncRequestData
        {
            public HistoryReadRequest Request { get; set; }
            public HistoryReadResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous history update operation.
        /// </summary>
        class HistoryUpdateAsyncRequestData : AsyncRequestData
        {
            public HistoryUpdateRequest Request { get; set; }
            public HistoryUpdateResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous create monitored items operation.
        /// </summary>
        class CreateMonitoredItemsAsyncRequestData : AsyncRequestData
        {
            public CreateMonitoredItemsRequest Request { get; set; }
            /// <summary>
            /// This is the subscription that owns the items being created; the modify, set-mode and
            /// delete records hold the same.
            /// </summary>
            public Subscription Subscription { get; set; }
            public MonitoredItemCreateResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous modify monitored items operation.
        /// </summary>
        class ModifyMonitoredItemsAsyncRequestData : AsyncRequestData
        {
            public ModifyMonitoredItemsRequest Request { get; set; }
            public Subscription Subscription { get; set; }
            public MonitoredItemModifyResultCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous set monitoring mode operation.
        /// </summary>
        class SetMonitoringModeAsyncRequestData : AsyncRequestData
        {
            public SetMonitoringModeRequest Request { get; set; }
            public Subscription Subscription { get; set; }
            public StatusCodeCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous delete monitored items operation.
        /// </summary>
        class DeleteMonitoredItemsAsyncRequestData : AsyncRequestData
        {
            public DeleteMonitoredItemsRequest Request { get; set; }
            public Subscription Subscription { get; set; }
            public StatusCodeCollection Results { get; set; }
            public DiagnosticInfoCollection DiagnosticInfos { get; set; }
        }

        /// <summary>
        /// Stores the parameters for an asynchronous query operation.
        /// </summary>
        class QueryAsyncRequestData : AsyncRequestData
        {
        }

        /// <summary>
        /// Stores the parameters for the server state request.
        /// </summary>
        class RequestServerStateChangeData
        {
            /// <summary>
            /// Restart, State and EstimatedReturnTime are held together so that one server state
            /// change request is applied as a whole.
            /// </summary>
            public bool Restart;
            public ServerState State;
            public DateTime EstimatedReturnTime;
        }
        #endregion
    }

    
        public class ServerContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerContext"/> class.
        /// </summary>
        /// <param name="server">The server.</param>
        public ServerContext(ServerManager server)
        {
            Server = server;
            // These tables are taken from the server's MessageContext once, at construction.
            NamespaceUris = ((ServerBase)server).MessageContext.NamespaceUris;
            ServerUris = ((ServerBase)server).MessageContext.ServerUris;
            // The server's TypeManager is exposed through the ITypeTable view.
            TypeTable = server.TypeManager;
        }

        /// <summary>
        /// Gets the server.
        /// </summary>
        public ServerManager Server { get; private set; }

        /// <summary>
        /// Gets the namespace uris.
        /// </summary>
        public NamespaceTable NamespaceUris { get; private set; }

        /// <summary>
        /// Gets the server uris.
        /// </summary>
        public StringTable ServerUris { get; private set; }

        /// <summary>
        /// Gets the type tree.
        /// </summary>
        public ITypeTable TypeTable { get; private set; }
    }
}
