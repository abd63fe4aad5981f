/*
 * Builds and tears down the server side of an OPC UA application and serves the
 * trace-configuration and aggregate-registration calls. OnServerStarting loads settings and
 * session limits, creates the managers, and starts the root node, session and subscription
 * managers in that order. It then links the Server, diagnostics, ServerConfiguration and
 * certificate group models into the address space, and writes capability and operation-limit
 * values through the internal client. Dispose stops the timers first and then releases the
 * managers, clearing each field as it goes. Configure and SetTraceLevel share one flow: check
 * access, change the stored TraceSettings, save them, then push them to the core node manager and
 * the global trace.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using NormeTra.UaBase;
using NormeTra.UaSchema;
using NormeTra.UaServer.Model;
using ObjectIds = NormeTra.UaBase.ObjectIds; using VariableIds = NormeTra.UaBase.VariableIds; using NodeAccessInfo = NormeTra.UaBase.NodeAccessInfo;
#line 1 "ServerManager.common.cs"
namespace NormeTra.UaServer
{
    public partial class ServerManager : SessionServerBase,
		IServerMethods,
		IServerConfigurationMethods,
		ITraceObjectMethods
	{	
	    #region Private Fields
	    /// <summary>
	    /// Set to true in OnServerStarting only after the address space, configuration object and
	    /// certificate groups have been set up.
	    /// </summary>
	    bool m_running;
	    ResourceManager m_resourceManager;
        SessionManager m_sessionManager;
        SubscriptionManager m_subscriptionManager;
        AggregateManager m_aggregateManager;
        RootNodeManager m_rootNodeManager;
        TypeManager m_typeManager;
        FilterManager m_filterManager;
        IScopeMapper m_scopeMapper;
        ServerModel m_serverObject;
        ServerDiagnosticsModel m_diagnostics;
        /// <summary>
        /// Certificate group models keyed by the node id of their group object: the default
        /// application group id for index 0, and the created "CertificateGroupN" ids for the rest.
        /// </summary>
        Dictionary<NodeId, CertificateGroupModel> m_certificateGroups;		
        /// <summary>
        /// Built once at startup with a single empty locale, a new UserIdentity and
        /// ServiceType.Unknown; every internal write and node creation during startup runs under
        /// it.
        /// </summary>
        RequestContext m_defaultRequestContext;
        long m_nextId;
        /// <summary>
        /// Both objects are read from the application in OnServerStarting, before any manager is
        /// built, because the session manager and the capability writes depend on them.
        /// </summary>
        ServerSettings m_settings;
        SessionLimits m_sessionLimits;
        /// <summary>
        /// Only created when registration is enabled, so it may stay null; Dispose checks each
        /// timer for null for that reason.
        /// </summary>
        System.Threading.Timer m_registrationTimer;
        System.Threading.Timer m_shutdownTimer;
        System.Threading.Timer m_secondsTillShutDownTimer;
        ServerInternalClient m_internalClient;
        ServerConfigurationModel m_configuration;
        ICertificate m_newCertificate;
        #endregion

		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Frees any unmanaged resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Managed members are released only on an explicit dispose; the base class is called
			// in either case.
			if (disposing)
			{									
				// Timers go first so that no new callback is scheduled while the managers below
				// are being torn down.
				if (m_registrationTimer != null)
				{
					m_registrationTimer.Dispose();
					m_registrationTimer = null;
				}

				if (m_shutdownTimer != null)
				{
				    m_shutdownTimer.Dispose();
					m_shutdownTimer = null;
				}

				if (m_secondsTillShutDownTimer != null)
				{
				    m_secondsTillShutDownTimer.Dispose();
				    m_secondsTillShutDownTimer = null;
				}

				// Each manager is disposed and its field set to null, so a second Dispose call
				// skips members that are already released.
				if (m_subscriptionManager != null)
				{
					m_subscriptionManager.Dispose();
					m_subscriptionManager = null;
				}

				if (m_sessionManager != null)
				{
					m_sessionManager.Dispose();
					m_sessionManager = null;
				}
				
		        if (m_rootNodeManager != null)
		        {
		            m_rootNodeManager.Dispose();
		            m_rootNodeManager = null;
		        }
				    
		        if (m_resourceManager != null)
		        {
		            m_resourceManager.Dispose();
		            m_resourceManager = null;
		        }

		        if (m_aggregateManager != null)
		        {
		            m_aggregateManager.Dispose();
		            m_aggregateManager = null;
		        }
			}

			// Base disposal runs last, after every manager this class owns has been released.
			base.Dispose(disposing);
		}

		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Performs initialization when the server is starting.
		/// </summary>
		protected override void OnServerStarting(ApplicationInstance application)
		{
		    // Entry and exit traces are written only when program-flow tracing is on; the finally
		    // block writes the exit trace even when startup throws.
		    if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
		    {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerManager.OnServerStarting");
		    }

		    // Nothing is caught here, so a failure at any step propagates to the caller with every
		    // earlier step already done.
		    try
		    {
                // load settings.
                m_settings = new ServerSettings(application);
                // The managers below receive this instance and the limits, so the settings must
                // exist before any of them is constructed.
                m_sessionLimits = new SessionLimits(application);
                    
                // Managers are only constructed here; none of them is started until the strings,
                // default context and scope mapper are ready.
                m_resourceManager = new ResourceManager(application);	
                m_aggregateManager = new AggregateManager(this);
                m_sessionManager = new SessionManager(this, m_sessionLimits);
                m_subscriptionManager = new SubscriptionManager(this);
                m_rootNodeManager = new RootNodeManager(this);
                m_typeManager = new TypeManager(this);
                m_filterManager = new FilterManager(this);
                m_internalClient = new ServerInternalClient(this);

                // load the default strings.
                LoadDefaultStrings();
                        
                // create default context.
                m_defaultRequestContext = new RequestContext(this, new string[] { String.Empty }, new UserIdentity(), ServiceType.Unknown);

                // create the scope mapper.
                m_scopeMapper = CreateScopeMapper();

                // start the root node manager.
                m_rootNodeManager.Startup();
                // Each On…Started hook runs right after its manager's Startup, so an override sees
                // root nodes before sessions, and sessions before subscriptions.
                OnRootNodeManagerStarted(m_rootNodeManager);

                // start the session manager.
                m_sessionManager.Startup();
                OnSessionManagerStarted(m_sessionManager);

                // start the subscription manager.
                m_subscriptionManager.Startup();
                OnSubscriptionManagerStarted(m_subscriptionManager);

                // create server object.
                m_serverObject = new ServerModel(this);
                // The server object is filled in before it is linked, so its first state in the
                // address space already reads Running with the configured build info.
                m_serverObject.Auditing = m_settings.IsAuditActivated;
                m_serverObject.ServiceLevel = 255;
                m_serverObject.EstimatedReturnTime = DateTime.MinValue;
                m_serverObject.ServerStatus.CurrentTime = DateTime.UtcNow;
                m_serverObject.ServerStatus.StartTime = DateTime.UtcNow;		            
                m_serverObject.ServerStatus.State = ServerState.Running;
                m_serverObject.ServerStatus.ShutdownReason = LocalizedText.Null;
                m_serverObject.ServerStatus.SecondsTillShutdown = 0;

                // create build info.
                m_serverObject.ServerStatus.BuildInfo.ProductUri = m_settings.ProductUri;
                m_serverObject.ServerStatus.BuildInfo.ProductName = m_settings.ProductName;
                m_serverObject.ServerStatus.BuildInfo.ManufacturerName = m_settings.ManufacturerName;
                m_serverObject.ServerStatus.BuildInfo.SoftwareVersion = m_settings.SoftwareVersion;
                m_serverObject.ServerStatus.BuildInfo.BuildNumber = m_settings.BuildNumber;
                m_serverObject.ServerStatus.BuildInfo.BuildDate = m_settings.BuildDate;

		        // enable server methods.
		        m_serverObject.ServerMethods = this;

                // add server object to address space.
                m_serverObject.ModelHandle = m_rootNodeManager.LinkModelToNode(
                    ObjectIds.Server,
                    m_serverObject);
                
                // create diagnostics object
                m_diagnostics = new ServerDiagnosticsModel(this);
                // The diagnostics model is linked the same way as the server object, to the
                // standard ServerDiagnostics node.
                m_diagnostics.EnabledFlag = true;
                m_diagnostics.ModelHandle = m_rootNodeManager.LinkModelToNode(
                    ObjectIds.Server_ServerDiagnostics,
                    m_diagnostics);

                // create registration timer.
                if (m_settings.RegistrationEnabled)
                {
                    // With a due time of 1000 ms and a period of Timeout.Infinite,
                    // OnRegisterServer fires once, one second after startup; any later call has to
                    // be scheduled again elsewhere.
                    m_registrationTimer = new System.Threading.Timer(OnRegisterServer, null, 1000, System.Threading.Timeout.Infinite);
                }

                // make the server configuration private
                uint accessRights = 15u;
                // The same 4-bit value 15 is packed twice, ten bits apart, and then shifted ten
                // more: ((15<<10)+15)<<10 is 15360+15=15375, times 1024 gives 15744000, and the OR
                // sets the top bit.
                NodeAccessInfo permissions = new NodeAccessInfo(
                    ((accessRights << 10) + accessRights) << 10 | 0x80000000u,
                    1u,
                    2u);
                // These permissions are applied to ServerConfiguration here and, later, to the
                // session security diagnostics array.
                CoreNodeManager.SetNodePermissions(ObjectIds.ServerConfiguration, permissions, true);

                // create the configuration object.
                m_configuration = new ServerConfigurationModel();
                m_configuration.ServerCapabilities = m_settings.Capabilities;
                // The configuration object reports only the capabilities from settings, the PFX
                // key format, a trust list size of 0 and multicast DNS off.
                m_configuration.SupportedPrivateKeyFormats = new String[] { "PFX" };
                m_configuration.MaxTrustListSize = 0;
                m_configuration.MulticastDnsEnabled = false;
                    
                // add server configuration object to address space.																					
                m_configuration.ModelHandle = RootNodeManager.LinkModelToNode(
                    ObjectIds.ServerConfiguration,
                    m_configuration);
            
                // This is attached after linking, so ServerConfiguration method calls are
                // dispatched back to this class.
                m_configuration.ServerConfigurationMethods = this;        

                // create default trust lists.
                m_certificateGroups = new Dictionary<NodeId,CertificateGroupModel>();

                // create the default application group.
                CertificateGroupModel group = new CertificateGroupModel();
                // Index 0 of the application's certificate groups becomes the default application
                // group, so the list and its first group's certificate types must be non-empty, or
                // the indexing throws. Only the first certificate type of a group is recorded.
                group.CertificateTypes = new NodeId[] { Application.CertificateGroups[0].CertificateTypes[0].Id };
                group.Group = Application.CertificateGroups[0];
                group.ModelHandle = RootNodeManager.LinkModelToNode(
                    ObjectIds.ServerConfiguration_CertificateGroups_DefaultApplicationGroup, 
                    group);
                    
                // The trust list belongs to the group; its UserData points back to the group so
                // the handlers can find the owning group.
                TrustListModel trustList = group.TrustList;
                trustList.Writable = true;
                trustList.UserWritable = true;
                trustList.FileMethods = group.TrustList;
                // The default group's trust list gets all four handlers: read, write, add
                // certificate and remove certificate.
                trustList.ReadTrustListRequested += new EventHandler<ReadTrustListEventArgs>(OnTrustListRead);
                trustList.WriteTrustListRequested += new EventHandler<WriteTrustListEventArgs>(OnTrustListWrite);
                trustList.AddCertificateRequested += new EventHandler<CertificateAddedEventArgs>(OnTrustListAddCertificate);
                trustList.RemoveCertificateRequested += new EventHandler<RemoveCertificateEventArgs>(OnTrustListRemoveCertificate);
                trustList.UserData = group;
                    
                // Linking comes after the handlers are attached, so the trust list node is live
                // only once its requests can be served.
                trustList.ModelHandle = RootNodeManager.LinkModelToNode(
                    ObjectIds.ServerConfiguration_CertificateGroups_DefaultApplicationGroup_TrustList, 
                    trustList, 
                    null, 
                    null, 
                    1000);
                    
                // Stored under its well-known node id so the group can be looked up by the node a
                // client addresses.
                m_certificateGroups[ObjectIds.ServerConfiguration_CertificateGroups_DefaultApplicationGroup] = group;

                // create the other trust lists.
                for (int ii = 1; ii < Application.CertificateGroups.Count; ii++)
                {
                    // Each remaining group gets a new object under ServerConfiguration. For ii =
                    // 2, the node id is "CertificateGroup2" in namespace 1, and the browse name is
                    // the group's own name.
                    CertificateGroup certificateGroup = Application.CertificateGroups[ii];

                    CreateObjectSettings settings = new CreateObjectSettings();
                    settings.ParentNodeId = UaBase.ObjectIds.ServerConfiguration;
                    settings.ReferenceTypeId = UaBase.ReferenceTypeIds.HasComponent;
                    settings.RequestedNodeId = new NodeId("CertificateGroup" + ii.ToString(), 1);
                    settings.BrowseName = new QualifiedName(certificateGroup.Name, 1);
                    settings.TypeDefinitionId = ObjectTypeIds.CertificateGroupType;

                    // The object is created from CertificateGroupType first, so that its TrustList
                    // child exists before it is searched for below.
                    CoreNodeManager.CreateObject(this.DefaultRequestContext, settings);

                    group = new CertificateGroupModel();
                    group.CertificateTypes = new NodeId[] { certificateGroup.CertificateTypes[0].Id };
                    // Unlike the default group, these groups are linked to the id requested for
                    // the new object.
                    group.ModelHandle = RootNodeManager.LinkModelToNode(settings.RequestedNodeId, group);
                    group.Group = certificateGroup;
                    
                    trustList = group.TrustList;
                    trustList.Writable = true;
                    trustList.UserWritable = true;
                    trustList.FileMethods = group.TrustList;
                    // Only the read and write handlers are attached to these trust lists; no add
                    // or remove certificate handler is attached.
                    trustList.ReadTrustListRequested += new EventHandler<ReadTrustListEventArgs>(OnTrustListRead);
                    trustList.WriteTrustListRequested += new EventHandler<WriteTrustListEventArgs>(OnTrustListWrite);
                    trustList.UserData = group;
                        
                    // The trust list of this group, created with the group from its type.
                    trustList.ModelHandle = RootNodeManager.LinkModelToNode(
                        CoreNodeManager.FindInMemoryNode(settings.RequestedNodeId, ReferenceTypeIds.HasComponent, false, new QualifiedName(UaBase.BrowseNames.TrustList)).NodeId, 
                        trustList, null, null, 1000);

                    // Keyed by the requested node id, so each created group is found by the id of
                    // its object.
                    m_certificateGroups[settings.RequestedNodeId] = group;
                }

                // restrict access to the session security diagnostics array
                CoreNodeManager.SetNodePermissions(VariableIds.Server_ServerDiagnostics_SessionsDiagnosticsSummary_SessionSecurityDiagnosticsArray, permissions, false);

                // update server capabilities
                m_running = true;

                // All capability and limit values are written through the internal client under
                // the default context, after the server object and configuration exist.
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_LocaleIdArray, (uint)AttributeId.Value, m_settings.AvailableLocaleIds);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_ServerProfileArray, (uint)AttributeId.Value, m_settings.AvailableServerProfiles);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_MaxArrayLength, (uint)AttributeId.Value, (uint)MessageContext.MaxArrayLength);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_MaxStringLength, (uint)AttributeId.Value, (uint)MessageContext.MaxStringLength);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_MaxByteStringLength, (uint)AttributeId.Value, (uint)MessageContext.MaxByteStringLength);

                // setup operation limits.
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_MaxBrowseContinuationPoints, (uint)AttributeId.Value, (ushort)m_sessionLimits.MaxBrowseContinuationPoints);
                // If these values are held in a wider integer type, the ushort cast keeps only the
                // low 16 bits when the value is outside checked context. For example, 70000
                // becomes 4464.
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_MaxHistoryContinuationPoints, (uint)AttributeId.Value, (ushort)m_sessionLimits.MaxHistoryContinuationPoints);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_MaxQueryContinuationPoints, (uint)AttributeId.Value, (ushort)m_sessionLimits.MaxQueryContinuationPoints);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxMonitoredItemsPerCall, (uint)AttributeId.Value, m_sessionLimits.MaxMonitoredItemsPerCall);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerBrowse, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerBrowse);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryReadData, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerHistoryDataRead);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryReadEvents, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerHistoryEventRead);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryUpdateData, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerHistoryDataUpdate);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryUpdateEvents, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerHistoryEventUpdate);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerMethodCall, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerMethodCall);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerNodeManagement, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerNodeManagement);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerRead, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerRead);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerRegisterNodes, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerRegisterNodes);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerTranslateBrowsePathsToNodeIds, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerTranslateBrowsePathsToNodeIds);
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerCapabilities_OperationLimits_MaxNodesPerWrite, (uint)AttributeId.Value, m_sessionLimits.MaxNodesPerWrite);

                // delete boilerplate sampling intervals.
                m_rootNodeManager.DeleteNode(DefaultRequestContext, VariableIds.Server_ServerDiagnostics_SamplingIntervalDiagnosticsArray, true);

                // update server diagnostics.
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerDiagnostics_EnabledFlag, (uint)AttributeId.AccessLevel, new Variant(AccessLevels.CurrentRead));
                // AccessLevel and UserAccessLevel are set to CurrentRead before the value is
                // written true, so clients can read EnabledFlag but not write it.
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerDiagnostics_EnabledFlag, (uint)AttributeId.UserAccessLevel, new Variant(AccessLevels.CurrentRead));
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.Server_ServerDiagnostics_EnabledFlag, (uint)AttributeId.Value, true);

                // update array dimensions
                foreach (ExtensionObject extensionObject in InternalClient.ReadAttribute<ExtensionObject[]>(DefaultRequestContext, VariableIds.Server_GetMonitoredItems_OutputArguments, (uint)AttributeId.Value))
                {
                    // Each output argument of GetMonitoredItems gets an ArrayDimensions list
                    // holding the single entry 0.
                    Argument argument = ExtensionObject.GetObject<Argument>(extensionObject);
                    argument.ArrayDimensions = new UInt32Collection();
                    argument.ArrayDimensions.Add(0);
                }

                // Sets this type's variable browse name to "EventQueueOverflowCount", with a
                // lower-case f.
                InternalClient.WriteAttribute(DefaultRequestContext, VariableIds.SubscriptionDiagnosticsType_EventQueueOverFlowCount, (uint)AttributeId.BrowseName, new Variant(new QualifiedName("EventQueueOverflowCount")));            

                // register aggregates
                OnRegisterAggregates();
            
		    }
			finally
			{
				// Runs whether startup succeeds or throws, so the exit trace always matches the
				// entry trace.
				if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
				{
					TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnServerStarting");
				}
			}
		}
		#region ITraceObjectMethods Members

		/// <summary>
		/// Configures the tracing for the specified model.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="model">The model.</param>
		/// <param name="traceFilePath">The trace file path.</param>
		/// <param name="maxEntriesPerLog">The max entries per log.</param>
		/// <param name="maxLogFileBackups">The max log file backups.</param>
		/// <param name="fastTrace">if set to <c>true</c> [fast trace].</param>
		public virtual StatusCode Configure(RequestContext context, TraceObjectModel model, string traceFilePath, uint maxEntriesPerLog, byte maxLogFileBackups, bool fastTrace)
		{
            // check if client is the local server.
		    if (!context.IsDefaultServerContext)
		    {
                // A request from outside the default server context needs a non-null administrator
                // identity; otherwise the method returns BadUserAccessDenied and changes nothing.
                if (context.UserIdentity == null || !context.UserIdentity.IsAdministrator)
                {
                    return StatusCodes.BadUserAccessDenied;
                }
            }

			// update the settings.
			TraceSettings settings = Application.ApplicationSettings.Get<TraceSettings>();
			// The four trace values are copied into the stored TraceSettings. Set comes before
			// SaveConfiguration so that the saved file holds the new values.
			settings.FastTrace = fastTrace;
			settings.MaxLogFileBackups = maxLogFileBackups;
			settings.MaxEntriesPerLog = maxEntriesPerLog;
			settings.TraceFile = traceFilePath;
		    
			Application.ApplicationSettings.Set<TraceSettings>(settings);
		    Application.SaveConfiguration(true);
			((CoreNodeManager)CoreNodeManager).UpdateTraceSettings(context, settings);
			// The core node manager must be a CoreNodeManager, or the cast above throws; by then
			// the settings are already saved, before the global trace picks them up.
			TraceBase.ApplyGlobalSettings(settings, false);

			return StatusCodes.Good;
		}

		/// <summary>
		/// Sets the current trace level.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="model">The model whose method was called.</param>
		/// <param name="masterTraceEnabled">if set to <c>true</c> the master trace will be enabled.</param>
		/// <param name="defaultTraceLevel">Default level of the trace.</param>
		public virtual StatusCode SetTraceLevel(RequestContext context, TraceObjectModel model, bool masterTraceEnabled, NormeTra.UaServer.Model.TraceLevel defaultTraceLevel)
		{
            // check if client is the local server.
            if (!context.IsDefaultServerContext)
            {
                // The same administrator check as in Configure guards the trace level change.
                if (context.UserIdentity == null || !context.UserIdentity.IsAdministrator)
                {
                    return StatusCodes.BadUserAccessDenied;
                }
            }

			// update the settings.
			TraceSettings settings = Application.ApplicationSettings.Get<TraceSettings>();
			settings.MasterTraceEnabled = masterTraceEnabled;
			// Maps the model enum onto the schema enum one case at a time. A value outside these
			// nine cases leaves DefaultTraceLevel as stored, while MasterTraceEnabled is still
			// updated and saved.
			switch (defaultTraceLevel)
			{
			    case NormeTra.UaServer.Model.TraceLevel.None:	settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.None; break;
				case NormeTra.UaServer.Model.TraceLevel.Error:	settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.Error; break;
				case NormeTra.UaServer.Model.TraceLevel.Warning: settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.Warning; break;
				case NormeTra.UaServer.Model.TraceLevel.System: settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.System; break;
				case NormeTra.UaServer.Model.TraceLevel.Info: settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.Info; break;
				case NormeTra.UaServer.Model.TraceLevel.InterfaceCall: settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.InterfaceCall; break;
				case NormeTra.UaServer.Model.TraceLevel.Constructor: settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.Constructor; break;
				case NormeTra.UaServer.Model.TraceLevel.ProgramFlow: settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.ProgramFlow; break;
				case NormeTra.UaServer.Model.TraceLevel.Data: settings.DefaultTraceLevel = NormeTra.UaSchema.TraceLevel.Data; break;
			}				
		    
			// Saving, updating the node manager and applying the global settings follow the same
			// order as in Configure.
			Application.ApplicationSettings.Set<TraceSettings>(settings);
		    Application.SaveConfiguration(true);
			((CoreNodeManager)CoreNodeManager).UpdateTraceSettings(context, settings);
			TraceBase.ApplyGlobalSettings(settings, false);

			return StatusCodes.Good;
		}

		#endregion

        /// <summary>
        /// Registers the aggregate.
        /// </summary>
        /// <param name="aggregateId">The aggregate id.</param>
        /// <param name="aggregateName">Name of the aggregate.</param>
        /// <param name="factory">The factory.</param>
        protected virtual void RegisterAggregate(
            NodeId aggregateId,
            QualifiedName aggregateName,
            AggregatorFactory factory)
        {
            // save as a referenced node so it will be deleted with the address space.
            AddNodeSettings settings = new AddNodeSettings();

            // The aggregate node is created under the server's AggregateFunctions folder as a
            // HasComponent child of type AggregateFunctionType.
            settings.ParentNodeId = UaBase.ObjectIds.Server_ServerCapabilities_AggregateFunctions;
            settings.ReferenceTypeId = UaBase.ReferenceTypeIds.HasComponent;
            settings.RequestedNodeId = aggregateId;
            settings.BrowseName = aggregateName;
            settings.TypeDefinitionId = ObjectTypeIds.AggregateFunctionType;
            settings.Attributes = new ObjectAttributes();
            
            NodeId nodeToReturn = null;

            // AddNode returns the created id in nodeToReturn; on a status other than good or
            // BadNodeIdExists, the history step below is skipped.
            StatusCode result = m_rootNodeManager.AddNode(this.DefaultRequestContext, settings, out nodeToReturn);

            // the node already exists.
            if (result == StatusCodes.BadNodeIdExists)
            {
                // need to add component reference instead.
                result = m_rootNodeManager.AddReference(
                    this.DefaultRequestContext,
                    UaBase.ObjectIds.Server_ServerCapabilities_AggregateFunctions,
                    UaBase.ReferenceTypeIds.HasComponent,
                    false,
                    aggregateId,
                    true);

                // When the node already existed, the reference is added to the existing node and
                // its id is used for the history step.
                nodeToReturn = aggregateId;
            }

            // Only a good result reaches the second reference, which also lists the same aggregate
            // under HistoryServerCapabilities.
            if (result.IsGood())
            {
                // add references to history.
                result = m_rootNodeManager.AddReference(
                    this.DefaultRequestContext,
                    UaBase.ObjectIds.HistoryServerCapabilities_AggregateFunctions,
                    UaBase.ReferenceTypeIds.HasComponent,
                    false,
                    nodeToReturn,
                    true);
            }

            // A bad result from any of the address-space steps is only traced. The method does not
            // stop, and the factory below is registered anyway.
            if (result.IsBad())
            {
                TraceBase<TraceServerModuleInfo>.Error(result);
            }
            
            // register the factory that creates the aggregate.
            m_aggregateManager.RegisterFactory(aggregateId, factory);
        }
	}
}
