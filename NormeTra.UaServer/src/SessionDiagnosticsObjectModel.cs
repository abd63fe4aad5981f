/*
 * Models one session's diagnostics object and converts its variable models into the matching OPC
 * UA data types. Two static converters copy fields from SessionDiagnosticsVariableModel and
 * SessionSecurityDiagnosticsModel into newly created data type instances. ServerDiagnosticsModel
 * also calls these converters when it builds its per-session arrays. GetModelHandle attaches
 * getters for the three children, so each read converts the current properties at read time. The
 * subscription array is fetched from the server's SubscriptionManager and filtered by this
 * object's own SessionId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Binds the class to the SessionDiagnosticsObjectType object type in the OPC UA namespace; the
    /// marked properties below stand for its children.
    /// </summary>
    [UaTypeDefinition(NodeId = ObjectTypes.SessionDiagnosticsObjectType, NamespaceUri = Namespaces.OpcUa)]
    public class SessionDiagnosticsObjectModel : BaseObjectModel
    {
        /// <summary>
        /// Assigned only in the ServerManager constructor; only the subscription array getter uses
        /// it, and it is not copied by the template constructor.
        /// </summary>
        ServerManager m_server;

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionDiagnosticsObjectModel" /> class.
        /// </summary>
        public SessionDiagnosticsObjectModel(ServerManager server) : this()
        {
            m_server = server;
        }

        /// <summary>
        /// Always returns a new, non-null object; null input yields one with every field at its
        /// default. Each field is copied one-to-one, so any data type field not listed here keeps
        /// its default.
        /// </summary>
        public static SessionDiagnosticsDataType GetSessionDiagnostics(SessionDiagnosticsVariableModel diagnostics)
        {
            var result = new SessionDiagnosticsDataType();

            if (diagnostics != null)
            {
                result.SessionId = diagnostics.SessionId;
                result.SessionName = diagnostics.SessionName;
                result.ClientDescription = diagnostics.ClientDescription;
                result.ServerUri = diagnostics.ServerUri;
                result.EndpointUrl = diagnostics.EndpointUrl;
                // LocaleIds needs an explicit cast to StringCollection, while the other fields are
                // assigned directly.
                result.LocaleIds = (StringCollection)diagnostics.LocaleIds;
                result.ActualSessionTimeout = diagnostics.ActualSessionTimeout;
                result.MaxResponseMessageSize = diagnostics.MaxResponseMessageSize;
                result.ClientConnectionTime = diagnostics.ClientConnectionTime;
                result.ClientLastContactTime = diagnostics.ClientLastContactTime;
                result.CurrentSubscriptionsCount = diagnostics.CurrentSubscriptionsCount;
                result.CurrentMonitoredItemsCount = diagnostics.CurrentMonitoredItemsCount;
                result.CurrentPublishRequestsInQueue = diagnostics.CurrentPublishRequestsInQueue;
                result.TotalRequestCount = diagnostics.TotalRequestCount;
                result.UnauthorizedRequestCount = diagnostics.UnauthorizedRequestCount;
                result.ReadCount = diagnostics.ReadCount;
                result.HistoryReadCount = diagnostics.HistoryReadCount;
                result.WriteCount = diagnostics.WriteCount;
                result.HistoryUpdateCount = diagnostics.HistoryUpdateCount;
                result.CallCount = diagnostics.CallCount;
                result.CreateMonitoredItemsCount = diagnostics.CreateMonitoredItemsCount;
                result.ModifyMonitoredItemsCount = diagnostics.ModifyMonitoredItemsCount;
                result.SetMonitoringModeCount = diagnostics.SetMonitoringModeCount;
                result.SetTriggeringCount = diagnostics.SetTriggeringCount;
                result.DeleteMonitoredItemsCount = diagnostics.DeleteMonitoredItemsCount;
                result.CreateSubscriptionCount = diagnostics.CreateSubscriptionCount;
                result.ModifySubscriptionCount = diagnostics.ModifySubscriptionCount;
                result.SetPublishingModeCount = diagnostics.SetPublishingModeCount;
                result.PublishCount = diagnostics.PublishCount;
                result.RepublishCount = diagnostics.RepublishCount;
                result.TransferSubscriptionsCount = diagnostics.TransferSubscriptionsCount;
                result.DeleteSubscriptionsCount = diagnostics.DeleteSubscriptionsCount;
                result.AddNodesCount = diagnostics.AddNodesCount;
                result.AddReferencesCount = diagnostics.AddReferencesCount;
                result.DeleteNodesCount = diagnostics.DeleteNodesCount;
                result.DeleteReferencesCount = diagnostics.DeleteReferencesCount;
                result.BrowseCount = diagnostics.BrowseCount;
                result.BrowseNextCount = diagnostics.BrowseNextCount;
                result.TranslateBrowsePathsToNodeIdsCount = diagnostics.TranslateBrowsePathsToNodeIdsCount;
                result.QueryFirstCount = diagnostics.QueryFirstCount;
                result.QueryNextCount = diagnostics.QueryNextCount;
                result.RegisterNodesCount = diagnostics.RegisterNodesCount;
                result.UnregisterNodesCount = diagnostics.UnregisterNodesCount;
            }

            return result;
        }

        /// <summary>
        /// Follows the same rule as GetSessionDiagnostics: a non-null result, defaults on null
        /// input, and a field-by-field copy.
        /// </summary>
        public static SessionSecurityDiagnosticsDataType GetSessionSecurityDiagnostics(SessionSecurityDiagnosticsModel diagnostics)
        {
            var result = new SessionSecurityDiagnosticsDataType();

            if (diagnostics != null)
            {
                result.SessionId = diagnostics.SessionId;
                result.ClientUserIdOfSession = diagnostics.ClientUserIdOfSession;
                // ClientUserIdHistory needs an explicit cast to StringCollection, like LocaleIds
                // in the session converter.
                result.ClientUserIdHistory = (StringCollection)diagnostics.ClientUserIdHistory;
                result.AuthenticationMechanism = diagnostics.AuthenticationMechanism;
                result.Encoding = diagnostics.Encoding;
                result.TransportProtocol = diagnostics.TransportProtocol;
                result.SecurityMode = diagnostics.SecurityMode;
                result.SecurityPolicyUri = diagnostics.SecurityPolicyUri;
                result.ClientCertificate = diagnostics.ClientCertificate;
            }

            return result;
        }

        /// <summary>
        /// Uses the same pattern as the server diagnostics model: a handle only for this exact
        /// instance, null for any other. Here all three overridden children are matched on
        /// one-element paths, i.e. direct children of this object.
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
                        if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == (QualifiedName)"SessionDiagnostics")
                        {
                            // This getter replaces the mapper's MappingData, so reads convert the
                            // SessionDiagnostics property each time instead of returning a stored
                            // value.
                            mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetSessionDiagnostics) };
                        }
                        
                        if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == (QualifiedName)"SessionSecurityDiagnostics")
                        {
                            mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetSessionSecurityDiagnostics) };
                        }
                        
                        if (mapping.BrowsePath.Length == 1 && mapping.BrowsePath[0] == (QualifiedName)"SubscriptionDiagnosticsArray")
                        {
                            mapping.MappingData = new Delegate[] { new ModelMappingGetValueHandler(GetSubscriptionDiagnosticsArray) };
                        }
                    }
                }

                return handle;
            }

            return null;
        }

        #region Custom Methods
        /// <summary>
        /// The converter's result is passed to Variant with TypeInfo.Scalars.ExtensionObject rather
        /// than being wrapped in an ExtensionObject first. Both timestamps are taken at read time.
        /// </summary>
        private DataValue GetSessionDiagnostics(IMapperContext context)
        {
            var value = GetSessionDiagnostics(SessionDiagnostics);

            return new DataValue()
            {
                    WrappedValue = new Variant(value, TypeInfo.Scalars.ExtensionObject),
                    SourceTimestamp = DateTime.UtcNow,
                    ServerTimestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Works like the session getter, but converts the SessionSecurityDiagnostics property.
        /// </summary>
        private DataValue GetSessionSecurityDiagnostics(IMapperContext context)
        {
            var value = GetSessionSecurityDiagnostics(SessionSecurityDiagnostics);

            return new DataValue()
            {
                WrappedValue = new Variant(value, TypeInfo.Scalars.ExtensionObject),
                SourceTimestamp = DateTime.UtcNow,
                ServerTimestamp = DateTime.UtcNow
            };
        }

        private DataValue GetSubscriptionDiagnosticsArray(IMapperContext context)
        {
            var result = new List<ExtensionObject>();
            // The filter is the SessionId held in this object's SessionDiagnostics model. For
            // example, if that id is session S, only S's subscriptions are listed. Each
            // subscription is converted under its own DiagnosticsLock, and none found gives an
            // empty array.
            IList<Subscription> subscriptions = m_server.SubscriptionManager.GetSubscriptions(SessionDiagnostics.SessionId);
            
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
        /// Initializes a new instance of the <see cref="SessionDiagnosticsObjectModel" /> class.
        /// </summary>
        public SessionDiagnosticsObjectModel() : this((SessionDiagnosticsObjectModel)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionDiagnosticsObjectModel" /> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public SessionDiagnosticsObjectModel(SessionDiagnosticsObjectModel template) : base(template)
        {
            // Without a template, both diagnostics models are created and
            // SubscriptionDiagnosticsArray stays null. With a template, the models go through
            // their copy constructors and the array is cloned shallowly, so the elements are
            // shared. m_server is not copied.
            if (template == null)
            {
                SessionDiagnostics = new SessionDiagnosticsVariableModel();
                SessionSecurityDiagnostics = new SessionSecurityDiagnosticsModel();
            }
            else
            {
                SessionDiagnostics = new SessionDiagnosticsVariableModel(template.SessionDiagnostics);
                SessionSecurityDiagnostics = new SessionSecurityDiagnosticsModel(template.SessionSecurityDiagnostics);
                SubscriptionDiagnosticsArray = (template.SubscriptionDiagnosticsArray != null)?(SubscriptionDiagnosticsDataType[])template.SubscriptionDiagnosticsArray.Clone():null;
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Source for the SessionDiagnostics getter; its SessionId also selects the subscriptions
        /// listed for this object.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public SessionDiagnosticsVariableModel SessionDiagnostics { get; set; }
        
        /// <summary>
        /// Source for the SessionSecurityDiagnostics getter, converted at read time.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public SessionSecurityDiagnosticsModel SessionSecurityDiagnostics { get; set; }

        /// <summary>
        /// The value clients read for this node comes from the subscription getter, not from this
        /// stored array.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public SubscriptionDiagnosticsDataType[] SubscriptionDiagnosticsArray { get; set; }

        #endregion
    }
}
