/*
 * Loads the standard core nodeset into this node manager, trying a resource in a server-configured
 * assembly first and falling back to an embedded copy. It then loads a second nodeset of trace
 * configuration nodes, binds two of its methods to a handler and fills its variables from saved
 * settings. Startup also organizes the modelling rule objects under the server capabilities and
 * publishes two read-only string properties describing license owner and status. The HasAccess
 * overrides gate browsing and attribute access on node permissions, and GetMethodDispatcher routes
 * the two condition refresh methods to the subscription manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using NormeTra.UaBase;
using NormeTra.UaSchema;
using UaServer = NormeTra.UaServer;

namespace NormeTra.UaServer
{
    /// <summary>
    /// A class that provides access to the Core nodes defined in the core nodeset.
    /// </summary>
    class CoreNodeManager : BaseNodeManager
    {
        /// <summary>
        /// Every node this class creates or addresses by string id uses this index;
        /// InitializeTraceObject rewrites the loaded model's namespace list to
        /// Server.NamespaceUris[1] so the model's nodes land here.
        /// </summary>
        private const ushort ServerNamespaceIndex = 1;

        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="namespaceUris">The namespace URIs.</param>
        public CoreNodeManager(ServerManager server, params string[] namespaceUris)
        :
            base(server, namespaceUris)
        {
            
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Loads the core nodeset and sets server properties.
        /// </summary>
        public override void Startup()
        {
            // Any exception from here on is logged by the outer catch and swallowed, so a failure
            // part way through leaves the later steps (modelling rules, license properties) undone
            // and the caller is not told.
            try
            {
                #region Import the Core NodeSet
                // check if the core node set should be loaded from a resource in another assembly.
                var assembly = Server.OpcUaNodeSetAssembly;

                // A failure loading from the configured assembly is only a warning; the variable
                // is nulled so the embedded resource below is used instead.
                if (assembly != null)
                {
                    try
                    {
                        ImportUaNodeset(assembly, "Opc.Ua.NodeSet2.xml");
                    }
                    catch (Exception e)
                    {
                        TraceBase<TraceServerModuleInfo>.Warning(e, "Could not load NodeSet from the OpcUaNodeSetAssembly ({0})", assembly.GetName().Name);
                        assembly = null;
                    }
                }

                // use the version embedded in the assembly.
                if (assembly == null)
                {
                    // The nodeset resource embedded in the assembly that defines NodeId; this path
                    // runs when no assembly was configured or loading from it failed.
                    var assemblyForUaBase = typeof(NodeId).Assembly;
                    ImportUaNodeset(assemblyForUaBase, "NormeTra.UaBase.Schema.Opc.Ua.NodeSet2.xml");
                }
                #endregion
                // Failures inside this method other than the model import itself (for example a
                // missing resource stream) propagate to the outer catch and skip the remaining
                // startup steps.
                InitializeTraceObject();
                
                #region Setup Notification Forwarding
                // core objects automatically forwards notifications to the server object.
                AddNotifier(ObjectIds.Server);
                #endregion

                #region Setup Modelling Rules
                // Each call adds a forward (isInverse false) Organizes reference from the
                // ModellingRules folder to one standard modelling rule object; six rules are
                // linked in all.
                AddReference(Server.DefaultRequestContext, ObjectIds.Server_ServerCapabilities_ModellingRules, ReferenceTypeIds.Organizes, false, ObjectIds.ModellingRule_Mandatory);
                AddReference(Server.DefaultRequestContext, ObjectIds.Server_ServerCapabilities_ModellingRules, ReferenceTypeIds.Organizes, false, ObjectIds.ModellingRule_Optional);
                AddReference(Server.DefaultRequestContext, ObjectIds.Server_ServerCapabilities_ModellingRules, ReferenceTypeIds.Organizes, false, ObjectIds.ModellingRule_MandatoryShared);
                AddReference(Server.DefaultRequestContext, ObjectIds.Server_ServerCapabilities_ModellingRules, ReferenceTypeIds.Organizes, false, ObjectIds.ModellingRule_ExposesItsArray);
                AddReference(Server.DefaultRequestContext, ObjectIds.Server_ServerCapabilities_ModellingRules, ReferenceTypeIds.Organizes, false, ObjectIds.ModellingRule_MandatoryPlaceholder);
                AddReference(Server.DefaultRequestContext, ObjectIds.Server_ServerCapabilities_ModellingRules, ReferenceTypeIds.Organizes, false, ObjectIds.ModellingRule_OptionalPlaceholder);
                #endregion

                #region Diagnostic Information
                // Defaults kept when GetProductLicense returns null.
                var owner = "None";
                var status = "Evaluation - Expires After 1 Hour";

                var license = Server.GetProductLicense();

                if (license != null)
                {
                    owner = license.OwnerCompanyName;

                    // DateTime.MinValue means no expiry date is set, and then the trial flag picks
                    // the text; otherwise the expiry is converted to local time and formatted
                    // year-month-day after "Expires on ".
                    if (license.ExpiryDate == DateTime.MinValue)
                    {
                        if (license.IsTrial)
                        {
                            status = "Trial - Expires After 1 Hour";
                        }
                        else
                        {
                            status = "Licensed";
                        }
                    }
                    else
                    {
                        status = String.Format("Expires on {0}", license.ExpiryDate.ToLocalTime().ToString("yyyy-MM-dd"));
                    }
                }

                // A property under VendorServerInfo with a string id in namespace 1, readable
                // current value, scalar String of PropertyType; its value is fixed at creation and
                // this class never updates it.
                var settings = new CreateVariableSettings()
                {
                    ParentNodeId = ObjectIds.Server_VendorServerInfo,
                    ReferenceTypeId = ReferenceTypeIds.HasProperty,
                    RequestedNodeId = new NodeId("SdkLicenseOwner", ServerNamespaceIndex),
                    BrowseName = new QualifiedName("SdkLicenseOwner", ServerNamespaceIndex),
                    AccessLevel = AccessLevels.CurrentRead,
                    DataType = DataTypeIds.String,
                    ValueRank = ValueRanks.Scalar,
                    MinimumSamplingInterval = 0,
                    Historizing = false,
                    TypeDefinitionId = VariableTypeIds.PropertyType,
                    Value = owner
                };

                CreateVariable(Server.DefaultRequestContext, settings);

                // Same shape as the owner property; only the id, browse name and value differ.
                settings = new CreateVariableSettings()
                {
                    ParentNodeId = ObjectIds.Server_VendorServerInfo,
                    ReferenceTypeId = ReferenceTypeIds.HasProperty,
                    RequestedNodeId = new NodeId("SdkLicenseStatus", ServerNamespaceIndex),
                    BrowseName = new QualifiedName("SdkLicenseStatus", ServerNamespaceIndex),
                    AccessLevel = AccessLevels.CurrentRead,
                    DataType = DataTypeIds.String,
                    ValueRank = ValueRanks.Scalar,
                    MinimumSamplingInterval = 0,
                    Historizing = false,
                    TypeDefinitionId = VariableTypeIds.PropertyType,
                    Value = status
                };

                CreateVariable(Server.DefaultRequestContext, settings);
                #endregion
            }
            catch (Exception e)
            {
                // The concrete type name is included so subclasses can be told apart in the log.
                TraceBase<TraceServerInternalModuleInfo>.Error(e, "Failed to start node manager: " + GetType().Name);
            }
        }

        /// <summary>
        /// Loads the trace model from an embedded resource, binds its Configure and SetTraceLevel
        /// methods to a handler that calls back into the server, and seeds the trace variables from
        /// stored settings.
        /// </summary>
        private void InitializeTraceObject()
        {
            var doc = new XmlDocument();

            using (var payloadStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("NormeTra.UaServer.ServerModel.servermodel.xml"))
            {
                doc.Load(payloadStream);

                // Only the first NamespaceUris child of the root element is rewritten; its
                // contents become a single Uri entry holding the server's namespace URI at index
                // 1, matching ServerNamespaceIndex.
                for (var child = doc.DocumentElement.FirstChild; child != null; child = child.NextSibling)
                {
                    if (child.LocalName == "NamespaceUris")
                    {
                        child.InnerXml = "<Uri>" + Server.NamespaceUris[1] + "</Uri>";
                        break;
                    }
                }
            }

            // The edited document is serialized to memory and rewound to position 0 so the import
            // reads from the start. An import failure is only a warning, so the method bindings
            // and variable updates below still run; UpdateVariable then finds no node and does
            // nothing.
            using (var stream = new MemoryStream())
            {
                doc.Save(stream);
                stream.Position = 0;

                try
                {
                    ImportUaNodeset(stream);
                }
                catch (Exception e)
                {
                    TraceBase<TraceServerModuleInfo>.Warning(e, "Could not load servermodel NodeSet");
                }
            }

            // One handler instance serves both methods and reaches the server through
            // TraceObjectMethods.
            var methodHandler = new UaServer.Model.TraceObjectModel();
            methodHandler.TraceObjectMethods = this.Server;

            SetMethodDispatcher(new NodeId("Server.Trace.Configure", ServerNamespaceIndex), methodHandler);
            SetMethodDispatcher(new NodeId("Server.Trace.SetTraceLevel", ServerNamespaceIndex), methodHandler);

            // Null means no trace settings were stored, and the variables keep the values from the
            // model.
            var settings = Server.Application.ApplicationSettings.Get<TraceSettings>();

            if (settings != null)
            {
                UpdateTraceSettings(Server.DefaultRequestContext, settings);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Looks up the node's Value attribute handle; if the lookup is not good or the user data
        /// is not a VariableNode it returns without error. Otherwise it replaces the value, stamps
        /// the current UTC time and Good status, and reports the change to subscribers.
        /// </summary>
        private void UpdateVariable(RequestContext context, NodeId nodeId, Variant value)
        {
            NodeAttributeHandle handle = null;

            if (GetNodeHandle(context, nodeId, Attributes.Value, out handle).IsGood())
            {
                var variable = handle.UserData as VariableNode;

                if (variable != null)
                {
                    variable.Value = value;
                    variable.Timestamp = DateTime.UtcNow;
                    variable.StatusCode = StatusCodes.Good;

                    ReportDataChanges(context, handle);
                }
            }
        }

        /// <summary>
        /// Holds InMemoryNodeLock across all six writes so they are not interleaved with other code
        /// holding the same lock.
        /// </summary>
        public void UpdateTraceSettings(RequestContext context, TraceSettings settings)
        {
            lock (InMemoryNodeLock)
            {
                // Maps the enum to integers 0 to 8 in the order listed, for example Warning
                // becomes 2; any value not listed keeps 0, the same as None.
                var traceLevel = 0;
                switch (settings.DefaultTraceLevel)
                {
                    case TraceLevel.None: traceLevel = 0; break;
                    case TraceLevel.Error: traceLevel = 1; break;
                    case TraceLevel.Warning: traceLevel = 2; break;
                    case TraceLevel.System: traceLevel = 3; break;
                    case TraceLevel.Info: traceLevel = 4; break;
                    case TraceLevel.InterfaceCall: traceLevel = 5; break;
                    case TraceLevel.Constructor: traceLevel = 6; break;
                    case TraceLevel.ProgramFlow: traceLevel = 7; break;
                    case TraceLevel.Data: traceLevel = 8; break;
                }

                UpdateVariable(context, new NodeId("Server.Trace.DefaultTraceLevel", ServerNamespaceIndex), traceLevel);
                UpdateVariable(context, new NodeId("Server.Trace.MasterTraceEnabled", ServerNamespaceIndex), settings.MasterTraceEnabled);
                UpdateVariable(context, new NodeId("Server.Trace.TraceFilePath", ServerNamespaceIndex), settings.TraceFile);
                UpdateVariable(context, new NodeId("Server.Trace.MaxLogFileBackups", ServerNamespaceIndex), settings.MaxLogFileBackups);
                UpdateVariable(context, new NodeId("Server.Trace.MaxEntriesPerLog", ServerNamespaceIndex), settings.MaxEntriesPerLog);
                UpdateVariable(context, new NodeId("Server.Trace.FastTrace", ServerNamespaceIndex), settings.FastTrace);
            }
        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// Determines whether a node should be visible to a client.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <returns>
        /// 	<c>true</c> if the client should see a node; otherwise, <c>false</c>.
        /// </returns>
        public override bool HasAccess(RequestContext context, BrowseHandle nodeHandle)
        {
            // A handle without Node user data, the default server context, or a node without
            // Permissions are each granted access unconditionally.
            var node = nodeHandle.UserData as Node;

            if (node == null)
            {
                return true;
            }

            if (context.IsDefaultServerContext)
            {
                return true;
            }

            if (node.Permissions == null)
            {
                return true;
            }

            // Administrators are checked only against the session's security mode; all other users
            // need Browse permission for their session's scope id.
            if (context.UserIdentity.IsAdministrator)
            {
                return node.Permissions.HasAccess(context.SecurityMode);
            }

            return node.Permissions.HasAccess(
                PermissionType.Browse,
                new List<uint>() { context.Session.SessionScopeId },
                context.SecurityMode);
        }

        /// <summary>
        /// Determines whether the node attribute is accessible for the given access masks.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node attribute handle.</param>
        /// <param name="accessMasks">The access masks which has to be fulfilled.</param>
        /// <returns>
        ///     <c>true</c> if the node attribute has the defined access masks; otherwise, <c>false</c>.
        /// </returns>
        public override bool HasAccess(RequestContext context, NodeAttributeHandle nodeHandle, UserAccessMask accessMasks)
        {
            // Same rules as the browse overload, except that non-administrators are checked
            // against the requested access mask reinterpreted bit for bit as PermissionType.
            var node = nodeHandle.BrowseHandle.UserData as Node;

            if (node == null)
            {
                return true;
            }

            if (context.IsDefaultServerContext)
            {
                return true;
            }

            if (node.Permissions == null)
            {
                return true;
            }

            if (context.UserIdentity.IsAdministrator)
            {
                return node.Permissions.HasAccess(context.SecurityMode);
            }

            return node.Permissions.HasAccess(
                (PermissionType)accessMasks,
                new List<uint>() { context.Session.SessionScopeId },
                context.SecurityMode);
        }

        /// <summary>
        /// Gets the method dispatcher for a method handle.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">The method handle.</param>
        /// <returns>The event handler which should be called to execute the method.</returns>
        protected override CallMethodEventHandler GetMethodDispatcher(RequestContext context, MethodHandle methodHandle)
        {
            // Only the two refresh methods called on the ConditionType node are dispatched here;
            // any other method yields null from this override.
            if (methodHandle.ObjectId == ObjectTypeIds.ConditionType)
            {
                if (methodHandle.MethodId == MethodIds.ConditionType_ConditionRefresh)
                {
                    return OnConditionRefresh;
                }
                else if (methodHandle.MethodId == MethodIds.ConditionType_ConditionRefresh2)
                {
                    return OnConditionRefresh2;
                }
            }

            return null;
        }

        StatusCode OnConditionRefresh(
            RequestContext context,
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            List<StatusCode> inputArgumentResults,
            List<Variant> outputArguments)
        {
            try
            {
                // The first input argument is read as a uint and passed as the subscription id; a
                // missing or unconvertible argument throws and is turned into a bad status below.
                Server.SubscriptionManager.ConditionRefresh(context, inputArguments[0].ToUInt32());
                return StatusCodes.Good;
            }
            catch (Exception e)
            {
                // Exceptions from argument access or the refresh itself become the method's status
                // code instead of propagating to the caller.
                return new StatusCode(e);
            }
        }

        StatusCode OnConditionRefresh2(
            RequestContext context,
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            List<StatusCode> inputArgumentResults,
            List<Variant> outputArguments)
        {
            try
            {
                // ConditionRefresh2 takes two arguments, read in order as uint: the subscription
                // id, then the monitored item id.
                Server.SubscriptionManager.ConditionRefresh2(context, inputArguments[0].ToUInt32(), inputArguments[1].ToUInt32());
                return StatusCodes.Good;
            }
            catch (Exception e)
            {
                return new StatusCode(e);
            }
        }

        /// <summary>
        /// Optional replacement for the base GetHistoryEventHandle; while it is null the base
        /// behaviour applies.
        /// </summary>
        private GetHistoryEventHandleEventHandler m_GetHistoryEventHandleOverride;

         /// <summary>
         /// Sets the handler that overrides GetHistoryEventHandle.
         /// </summary>
         /// <param name="handler"></param>
        public void SetGetHistoryEventHandleOverride(GetHistoryEventHandleEventHandler handler)
        {
            // Passing null restores the base lookup; a non-null handler takes over every later
            // call.
            m_GetHistoryEventHandleOverride = handler;
        }

        /// <summary>
        /// Gets the RequestContext and the notifier NodeId and returns the GetHistoryEventHandler
        /// </summary>
        public override StatusCode GetHistoryEventHandle(
            RequestContext context,
            NodeId notifierId,
            out HistoryEventHandle handle)
        {
            // When set, the override replaces the base lookup entirely and is responsible for
            // assigning the out handle.
            if (m_GetHistoryEventHandleOverride != null)
                return m_GetHistoryEventHandleOverride(context, notifierId, out handle);
            else
                    return base.GetHistoryEventHandle(context, notifierId, out handle);

        }

        #endregion
    }
}
