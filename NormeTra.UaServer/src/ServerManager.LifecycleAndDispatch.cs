/*
 * Registers the standard history aggregates, runs the server's start and stop sequences, and
 * routes each incoming service request to its handler. Start and Stop call the base class first,
 * then raise ServerStarted or ServerStopped; when the server stops, OnServerStopping cancels its
 * timers and shuts down the subscription, session and root node managers in that order.
 * DispatchRequest starts the listed services through their Begin handlers and runs every other
 * request type synchronously. ValidateDataMonitoringRequest checks a monitored item's attribute,
 * index range, encoding and filter before it is accepted. FindServers builds application
 * descriptions from the configured endpoints. The m_diagnostics object is both the diagnostics
 * model and the lock that guards its counters.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using NormeTra.UaBase;
using NormeTra.UaServer.Model;
using ObjectIds = NormeTra.UaBase.ObjectIds; using DataTypeIds = NormeTra.UaBase.DataTypeIds; using DataTypes = NormeTra.UaBase.DataTypes;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Manages the server.
    /// </summary>
    public partial class ServerManager : SessionServerBase, IServerMethods, IServerConfigurationMethods, ITraceObjectMethods
    {
        /// <summary>
        /// Registers the aggregates supported by the server.
        /// </summary>
        protected virtual void OnRegisterAggregates()
        {
            // Every aggregate uses the same factory, Aggregators.CreateStandardCalculator, and
            // each is keyed by its well-known aggregate function NodeId and a browse name. The
            // method is virtual, so a subclass can add or replace aggregates, and it keeps this
            // list only if it calls the base method.
            RegisterAggregate(ObjectIds.AggregateFunction_AnnotationCount, (QualifiedName)"AnnotationCount", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Average, (QualifiedName)"Average", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Count, (QualifiedName)"Count", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Delta, (QualifiedName)"Delta", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_DeltaBounds, (QualifiedName)"DeltaBounds", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_DurationBad, (QualifiedName)"DurationBad", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_DurationGood, (QualifiedName)"DurationGood", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_DurationInStateNonZero, (QualifiedName)"DurationInStateNonZero", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_DurationInStateZero, (QualifiedName)"DurationInStateZero", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_End, (QualifiedName)"End", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_EndBound, (QualifiedName)"EndBound", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Interpolative, (QualifiedName)"Interpolative", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Maximum, (QualifiedName)"Maximum", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Maximum2, (QualifiedName)"Maximum2", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_MaximumActualTime, (QualifiedName)"MaximumActualTime", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_MaximumActualTime2, (QualifiedName)"MaximumActualTime2", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Minimum, (QualifiedName)"Minimum", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Minimum2, (QualifiedName)"Minimum2", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_MinimumActualTime, (QualifiedName)"MinimumActualTime", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_MinimumActualTime2, (QualifiedName)"MinimumActualTime2", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_NumberOfTransitions, (QualifiedName)"NumberOfTransitions", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_PercentBad, (QualifiedName)"PercentBad", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_PercentGood, (QualifiedName)"PercentGood", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Range, (QualifiedName)"Range", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Range2, (QualifiedName)"Range2", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_StandardDeviationPopulation, (QualifiedName)"StandardDeviationPopulation", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_StandardDeviationSample, (QualifiedName)"StandardDeviationSample", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Start, (QualifiedName)"Start", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_StartBound, (QualifiedName)"StartBound", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_TimeAverage, (QualifiedName)"TimeAverage", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_TimeAverage2, (QualifiedName)"TimeAverage2", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Total, (QualifiedName)"Total", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_Total2, (QualifiedName)"Total2", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_VariancePopulation, (QualifiedName)"VariancePopulation", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_VarianceSample, (QualifiedName)"VarianceSample", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_WorstQuality, (QualifiedName)"WorstQuality", Aggregators.CreateStandardCalculator);
            RegisterAggregate(ObjectIds.AggregateFunction_WorstQuality2, (QualifiedName)"WorstQuality2", Aggregators.CreateStandardCalculator);
        }

        #region BaseServer Methods

        /// <summary>
        /// Called when the server is stopping.
        /// </summary>
        protected override void OnServerStopping()
        {
            // Cleared before any teardown, so IsRunning already reports false while the timers and
            // managers below are being shut down.
            m_running = false;

            // cancel a shutdown.
            if (m_shutdownTimer != null)
            {
                // Disposing the pending shutdown timer cancels a shutdown that was scheduled but
                // has not fired yet. Setting the field to null lets a repeated call skip this
                // block.
                m_shutdownTimer.Dispose();
                m_shutdownTimer = null;
            }

            // Unlike the other two timers, this one is disposed while holding the lock on
            // m_serverObject. Any code that uses the field under the same lock therefore sees
            // either a live timer or null.
            lock (m_serverObject)
            {
                if (m_secondsTillShutDownTimer != null)
                {
                    m_secondsTillShutDownTimer.Dispose();
                    m_secondsTillShutDownTimer = null;
                }
            }

            // The registration timer is stopped so no further periodic work from it runs after the
            // server has stopped.
            if (m_registrationTimer != null)
            {
                m_registrationTimer.Dispose();
                m_registrationTimer = null;
            }

            // The managers shut down in a fixed order: subscriptions first, then sessions, then
            // the node managers. Reordering these calls changes which managers are still running
            // while the others shut down.
            m_subscriptionManager.Shutdown();
            m_sessionManager.Shutdown();
            m_rootNodeManager.Shutdown();
        }
        #endregion

        #region IServerMethods Members
        /// <summary>
        /// Requests the server to shut down.
        /// </summary>
        /// <param name="secondsTillShutdown">The seconds till shutdown.</param>
        /// <param name="shutdownReason">Reason for shutdown.</param>
        /// <param name="restart">if set to <c>true</c> [restart].</param>
        public virtual void Stop(uint secondsTillShutdown, LocalizedText shutdownReason, bool restart)
        {
            // This call does not stop the server directly. It requests a change of the server
            // object's state to Shutdown through the default request context, and forwards the
            // delay in seconds, the reason and the restart flag. DateTime.MinValue is passed as
            // the time argument.
            RequestServerStateChange(
                 DefaultRequestContext,
                 m_serverObject,
                 ServerState.Shutdown,
                 DateTime.MinValue,
                 secondsTillShutdown,
                 shutdownReason,
                 restart);
        }

        #endregion

        #region IServerConfigurationMethods Members
        /// <summary>
        /// Starts the server and raises the ServerStarted event.
        /// </summary>
        /// <param name="application">The application.</param>
        public override void Start(ApplicationInstance application)
        {
            // The entry and exit trace lines are written only when interface-call tracing is on.
            // The exit line sits in the finally block, so it is written even if starting the
            // server throws.
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.Start");
            }

            try
            {
                // The base start runs first. If it throws, ServerStarted is not raised and the
                // exception reaches the caller once the finally block has run.
                base.Start(application);

                // An event field is null when no handler is subscribed, so the invocation is
                // skipped in that case.
                if (ServerStarted != null)
                {
                    try
                    {
                        // Handlers receive this server as the sender and null as the event
                        // arguments, so they must not dereference the arguments.
                        ServerStarted(this, null);
                    }
                    catch (Exception e)
                    {
                        // An exception from a handler is logged and swallowed, so Start still
                        // succeeds after the server has started. Because this is a multicast
                        // delegate, a handler that throws prevents any handlers after it from
                        // running.
                        TraceServerModuleInfo.Error(e, "Unexpected error raising ServerStarted event.");
                    }
                }
            }
            finally
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.Start");
                }
            }
        }

        /// <summary>
        /// Stops the server and raises the ServerStopped event.
        /// </summary>
        public override void Stop()
        {
            // This mirrors Start: the entry trace is written here and the exit trace in the
            // finally block.
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.Stop");
            }

            try
            {
                // The base stop runs before ServerStopped is raised. If it throws, the event is
                // not raised.
                base.Stop();

                if (ServerStopped != null)
                {
                    try
                    {
                        // As with ServerStarted, the sender is this server and the event arguments
                        // are null.
                        ServerStopped(this, null);
                    }
                    catch (Exception e)
                    {
                        // An exception from a handler is logged and not rethrown, so Stop
                        // completes normally.
                        TraceServerModuleInfo.Error(e, "Unexpected error raising ServerStopped event.");
                    }
                }
            }
            finally
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.Stop");
                }
            }
        }
        #endregion

        #region Public Events
        /// <see cref="IServerConfigurationMethods.ServerStopped"/>
        public event EventHandler ServerStopped;

        /// <see cref="IServerConfigurationMethods.ServerStarted"/>
        public event EventHandler ServerStarted;
        #endregion

        #region Properties
        /// <summary>
        /// Gets table of allowed namespace URIs.
        /// </summary>
        public NamespaceTable NamespaceUris
        {
            // Returns the message context's namespace table rather than a separate copy.
            // ValidateDataMonitoringRequest uses its Count as the upper bound for a data
            // encoding's namespace index.
            get { return MessageContext.NamespaceUris; }
        }

        /// <summary>
        /// Gets the type manager.
        /// </summary>
        public TypeManager TypeManager
        {
            get { return m_typeManager; }
        }

        /// <summary>
        /// Gets the filter manager.
        /// </summary>
        public FilterManager FilterManager
        {
            get { return m_filterManager; }
        }

        /// <summary>
        /// Gets the scope mapper.
        /// </summary>
        public IScopeMapper ScopeMapper
        {
            get { return m_scopeMapper; }
        }

        /// <summary>
        /// Gets the aggregate manager.
        /// </summary>
        public AggregateManager AggregateManager
        {
            get { return m_aggregateManager; }
        }

        /// <summary>
        /// Gets the subscription manager.
        /// </summary>
        public SubscriptionManager SubscriptionManager
        {
            get { return m_subscriptionManager; }
        }

        /// <summary>
        /// Gets the flag indicating the server is running.
        /// </summary>
        public bool IsRunning
        {
            // Reads m_running, which OnServerStopping sets to false at the start of shutdown.
            get { return m_running; }
        }

        /// <summary>
        /// Gets the flag indicating a restart has been requested.
        /// </summary>
        public bool IsRestartInProgress
        {
            // The setter is private, so only ServerManager can change this flag.
            get; private set;
        }

        /// <summary>
        /// Gets a flag indicating the server is configured for auditing.
        /// </summary>
        public bool IsAuditEnabled
        {
            // Read from the server object each time, so a change to its Auditing value shows up
            // here immediately.
            get { return m_serverObject.Auditing; }
        }

        /// <summary>
        /// Gets the default request context.
        /// </summary>
        public RequestContext DefaultRequestContext
        {
            get
            {
                return m_defaultRequestContext;
            }
        }

        /// <summary>
        /// Gets the object to lock whenever accessing diagnostic information.
        /// </summary>
        public object DiagnosticsLock
        {
            // Returns the same object as ServerDiagnostics. Callers lock this object before
            // touching diagnostic counters, and DispatchRequest does so when it counts rejected
            // requests.
            get { return m_diagnostics; }
        }

        /// <summary>
        /// Gets the diagnostics for the server.
        /// </summary>
        public ServerDiagnosticsModel ServerDiagnostics
        {
            get { return m_diagnostics; }
        }

        /// <summary>
        /// Gets the table of certificate groups supported by the server.
        /// </summary>
        public Dictionary<NodeId, CertificateGroupModel> CertificateGroups
        {
            // Returns the dictionary stored in the field, so a change a caller makes to it changes
            // the server's table.
            get
            {
                return m_certificateGroups;
            }
        }

        /// <summary>
        /// Gets or sets the assembly with the OPC UA nodeset.
        /// </summary>
        public System.Reflection.Assembly OpcUaNodeSetAssembly { get; set; }

        /// <summary>
        /// Dispatches a request to the appropriate handler.
        /// </summary>
        /// <param name="request">Request to dispatch.</param>
        protected override void DispatchRequest(IEndpointIncomingRequest request)
        {
            // Defaults to true, so any request type not named in the switch below falls through to
            // CallSynchronously at the end.
            bool synchronous = true;

            // A request that already carries a response is completed at once with Good and is not
            // dispatched to any handler.
            if (request.Response != null)
            {
                request.OperationCompleted(request.Response, StatusCodes.Good);
                return;
            }

            try
            {
                // The identifier is cast to uint, which assumes a numeric type id. A non-numeric
                // identifier throws InvalidCastException, and the catch block below rejects the
                // request.
                switch ((uint)request.Request.TypeId.Identifier)
                {
                    // Each listed service is started through its Begin handler, and synchronous is
                    // then cleared. This method neither completes these requests nor calls them
                    // synchronously, so completion is left to the handler.
                    case DataTypes.BrowseRequest:
                        {
                            BeginBrowse(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.BrowseNextRequest:
                        {
                            BeginBrowseNext(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.TranslateBrowsePathsToNodeIdsRequest:
                        {
                            BeginTranslate(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.ReadRequest:
                        {
                            BeginRead(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.WriteRequest:
                        {
                            BeginWrite(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.CallRequest:
                        {
                            BeginCall(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.HistoryReadRequest:
                        {
                            BeginHistoryRead(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.HistoryUpdateRequest:
                        {
                            BeginHistoryUpdate(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.PublishRequest:
                        {
                            BeginPublish(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.CreateMonitoredItemsRequest:
                        {
                            BeginCreateMonitoredItems(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.ModifyMonitoredItemsRequest:
                        {
                            BeginModifyMonitoredItems(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.DeleteMonitoredItemsRequest:
                        {
                            BeginDeleteMonitoredItems(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.SetMonitoringModeRequest:
                        {
                            BeginSetMonitoringMode(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.QueryFirstRequest:
                        {
                            BeginQueryFirst(request);
                            synchronous = false;
                            break;
                        }

                    case DataTypes.QueryNextRequest:
                        {
                            BeginQueryNext(request);
                            synchronous = false;
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                // Cleared so a request that failed during dispatch is not also run synchronously
                // after being completed with an error.
                synchronous = false;

                // The rejection counters are updated under the diagnostics lock, the same object
                // that DiagnosticsLock exposes.
                lock (m_diagnostics)
                {
                    m_diagnostics.ServerDiagnosticsSummary.RejectedRequestsCount++;

                    // A security error also increments SecurityRejectedRequestsCount, so it counts
                    // in both totals.
                    if (IsSecurityError(e))
                    {
                        m_diagnostics.ServerDiagnosticsSummary.SecurityRejectedRequestsCount++;
                    }
                }

                // The exception becomes a StatusCode shaped by the client's ReturnDiagnostics
                // mask. The string table passed in is created here and not kept.
                StatusCode error = TranslateException((DiagnosticsMasks)request.Request.RequestHeader.ReturnDiagnostics, new StringCollection(), e);
                // The request is completed with a null response and the error code.
                request.OperationCompleted(null, error);
            }

            if (synchronous)
            {
                // Runs every request type that the switch does not start asynchronously and that
                // did not fail during dispatch.
                request.CallSynchronously();
            }
        }

        /// <summary>
        /// Gets the session manager.
        /// </summary>
        public SessionManager SessionManager
        {
            get { return m_sessionManager; }
        }

        /// <summary>
        /// Gets the resource manager.
        /// </summary>
        /// <value>The resource manager.</value>
        public ResourceManager ResourceManager
        {
            get { return m_resourceManager; }
        }

        /// <summary>
        /// Gets the root node manager.
        /// </summary>
        /// <value>The root node manager.</value>
        public RootNodeManager RootNodeManager
        {
            get { return m_rootNodeManager; }
        }

        /// <summary>
        /// Gets the core node manager.
        /// </summary>
        public BaseNodeManager CoreNodeManager
        {
            // Read from the root node manager on each access, not cached.
            get { return m_rootNodeManager.CoreNodeManager; }
        }

        /// <summary>
        /// Sets an override to the handle when navigating a Node event source hierarchy.
        /// </summary>
        /// <param name="handler">The handler.</param>
        public void SetGetHistoryEventHandleOverride(
            GetHistoryEventHandleEventHandler handler)
        {
            ((CoreNodeManager)m_rootNodeManager.CoreNodeManager).SetGetHistoryEventHandleOverride(handler);
        }

        /// <summary>
        /// Gets the next unique id.
        /// </summary>
        /// <value>The next unique id.</value>
        public uint NextUniqueId
        {
            // Each read advances m_nextId through Utils.IncrementIdentifier by reference, so two
            // reads return two different values.
            get { return Utils.IncrementIdentifier(ref m_nextId); }
        }
        #endregion

        /// <summary>
        /// Gets the internal client interface.
        /// </summary>
        public ServerInternalClient InternalClient
        {
            get { return m_internalClient; }
        }

        #region Public Methods
        /// <summary>
        /// Validates the data monitoring request.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="itemToMonitor">The item to monitor.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="metadata">The metadata.</param>
        public DataMonitoringResult ValidateDataMonitoringRequest(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            ReadValueId itemToMonitor,
            MonitoringParameters parameters,
            NodeMetadata metadata)
        {
            // The result starts with the client's requested queue size, discard policy and
            // sampling interval copied unchanged as the revised values. SdkMustApplyFilter is set
            // to true.
            DataMonitoringResult results = new DataMonitoringResult();
            results.ClientHandle = parameters.ClientHandle;
            results.RevisedQueueSize = parameters.QueueSize;
            results.DiscardOldest = parameters.DiscardOldest;
            results.RevisedSamplingInterval = parameters.SamplingInterval;
            results.SdkMustApplyFilter = true;

            // When the caller passes no metadata, only NodeClass and DataType are fetched through
            // the internal client with the default request context.
            if (metadata == null)
            {
                metadata = InternalClient.GetNodeMetadata(DefaultRequestContext, nodeHandle, NodeMetadataMask.NodeClass | NodeMetadataMask.DataType, NodeClass.Unspecified);

                // A node whose metadata cannot be read is rejected with BadNodeIdUnknown before
                // any other check runs.
                if (metadata == null)
                {
                    results.StatusCode = StatusCodes.BadNodeIdUnknown;
                    return results;
                }
            }

            if (itemToMonitor != null)
            {
                // The requested attribute must be valid for the node's class. For example, asking
                // for the Value attribute of an Object node fails here.
                if (!Attributes.IsValid(metadata.NodeClass, itemToMonitor.AttributeId))
                {
                    results.StatusCode = StatusCodes.BadAttributeIdInvalid;
                    return results;
                }
            }

            // The data change filter is tried first, and an aggregate filter is decoded only if
            // that attempt fails. If the filter is absent or of another type, both stay null and
            // no filter checks run below.
            DataChangeFilter datachangeFilter = ExtensionObject.GetObject<DataChangeFilter>(parameters.Filter);

            AggregateFilter aggregateFilter = null;
            if (datachangeFilter == null)
            {
                aggregateFilter = ExtensionObject.GetObject<AggregateFilter>(parameters.Filter);
            }

            NumericRange indexRange = NumericRange.Empty;
            QualifiedName dataEncoding = null;

            if (itemToMonitor != null)
            {
                // An index range is accepted only on the Value attribute. A string that does not
                // parse is turned into a StatusCode built from the exception.
                if (!String.IsNullOrEmpty(itemToMonitor.IndexRange))
                {
                    if (itemToMonitor.AttributeId != Attributes.Value)
                    {
                        results.StatusCode = StatusCodes.BadIndexRangeInvalid;
                        return results;
                    }

                    try
                    {
                        indexRange = NumericRange.Parse(itemToMonitor.IndexRange);
                    }
                    catch (Exception e)
                    {
                        results.StatusCode = new StatusCode(e);
                        return results;
                    }
                }

                dataEncoding = itemToMonitor.DataEncoding;
            }

            // A non-empty index range on a scalar value is allowed only for String and ByteString.
            // For example, IndexRange "2:4" on a scalar Int32 returns BadIndexRangeNoData, while
            // on a String it passes.
            if (!indexRange.IsEmpty)
            {
                if (itemToMonitor.AttributeId != Attributes.Value
                    && itemToMonitor.AttributeId != Attributes.ArrayDimensions)
                {
                    results.StatusCode = StatusCodes.BadIndexRangeNoData;
                    return results;
                }

                if (metadata.ValueRank == ValueRanks.Scalar)
                {
                    switch (TypeUtils.GetBuiltInType(metadata.DataTypeId, TypeManager))
                    {
                        case BuiltInType.String:
                        case BuiltInType.ByteString:
                            {
                                break;
                            }

                        default:
                            {
                                results.StatusCode = StatusCodes.BadIndexRangeNoData;
                                return results;
                            }
                    }
                }
            }

            // A data encoding is allowed only on the Value attribute. Its namespace index must
            // exist in NamespaceUris; with three namespaces, index 3 fails with
            // BadDataEncodingUnsupported.
            if (!QualifiedName.IsNull(dataEncoding))
            {
                if (itemToMonitor.AttributeId != Attributes.Value)
                {
                    results.StatusCode = StatusCodes.BadDataEncodingInvalid;
                    return results;
                }

                if (dataEncoding.NamespaceIndex >= NamespaceUris.Count)
                {
                    results.StatusCode = StatusCodes.BadDataEncodingUnsupported;
                    return results;
                }

                // The value's data type must be a subtype of Structure or BaseDataType itself,
                // since an encoding only applies to those types.
                if (!TypeManager.IsTypeOf(metadata.DataTypeId, DataTypeIds.Structure) && metadata.DataTypeId != DataTypeIds.BaseDataType)
                {
                    results.StatusCode = StatusCodes.BadDataEncodingInvalid;
                    return results;
                }

            }
            Range euRange = null;

            if (datachangeFilter != null)
            {
                // The Value attribute is checked on nodeHandle here, not on itemToMonitor, which
                // may be null.
                if (nodeHandle.AttributeId != Attributes.Value)
                {
                    results.StatusCode = StatusCodes.BadFilterNotAllowed;
                    return results;
                }

                // The deadband type must lie in the range from None to Percent. Any value outside
                // that range is rejected as an unsupported filter.
                if (datachangeFilter.DeadbandType < (uint)DeadbandType.None || datachangeFilter.DeadbandType > (uint)DeadbandType.Percent)
                {
                    results.StatusCode = StatusCodes.BadMonitoredItemFilterUnsupported;
                    return results;
                }

                // Absolute and percent deadbands need a numeric built-in type. A deadband of None
                // is allowed on any type.
                if (datachangeFilter.DeadbandType != (uint)DeadbandType.None
                    && !TypeUtils.IsNumericType(TypeUtils.GetBuiltInType(metadata.DataTypeId, TypeManager)))
                {
                    results.StatusCode = StatusCodes.BadFilterNotAllowed;
                    return results;
                }

                if (datachangeFilter.DeadbandType == (uint)DeadbandType.Percent)
                {
                    // A percent deadband must lie between 0 and 100 inclusive, so 150 gives
                    // BadDeadbandFilterInvalid. The node's EURange property is then read; if it is
                    // missing, the filter is rejected, and if present it is returned as
                    // FilterData.
                    if (datachangeFilter.DeadbandValue < 0 || datachangeFilter.DeadbandValue > 100)
                    {
                        results.StatusCode = StatusCodes.BadDeadbandFilterInvalid;
                        return results;
                    }

                    euRange = InternalClient.ReadValue<Range>(context, nodeHandle.NodeId, (QualifiedName)"EURange", null);

                    if (euRange == null)
                    {
                        results.StatusCode = StatusCodes.BadMonitoredItemFilterUnsupported;
                        return results;
                    }

                    results.FilterData = euRange;
                }

                // The validated filter is returned so the caller applies exactly what passed these
                // checks.
                results.Filter = datachangeFilter;
            }

            if (aggregateFilter != null)
            {
                if (nodeHandle.AttributeId != Attributes.Value)
                {
                    results.StatusCode = StatusCodes.BadFilterNotAllowed;
                    return results;
                }

                // Aggregates are calculated only over numeric values, so a non-numeric data type
                // fails with BadMonitoredItemFilterInvalid.
                if (!TypeUtils.IsNumericType(TypeUtils.GetBuiltInType(metadata.DataTypeId, TypeManager)))
                {
                    results.StatusCode = StatusCodes.BadMonitoredItemFilterInvalid;
                    return results;
                }

                // The aggregate type must be reported as supported by AggregateManager.
                if (!AggregateManager.IsSupported(aggregateFilter.AggregateType))
                {
                    results.StatusCode = StatusCodes.BadAggregateNotSupported;
                    return results;
                }

                // The Stepped flag is read from the node's HA Configuration child and defaults to
                // false when absent. It is returned as FilterData together with the aggregate
                // filter.
                results.FilterData = InternalClient.ReadValue<bool>(context, nodeHandle.NodeId, new QualifiedName[] { (QualifiedName)"HA Configuration", (QualifiedName)"Stepped" }, false);

                results.Filter = aggregateFilter;
            }

            // When every check passes, the StatusCode is left as it was when the result was
            // constructed.
            return results;
        }
        #endregion

        #region SessionServerBase Members

        /// <summary>
        /// Returns the set of servers that are known to the server.
        /// </summary>
        /// <param name="requestHeader">The request header.</param>
        /// <param name="endpointUrl">The endpoint URL.</param>
        /// <param name="localeIds">The locale ids.</param>
        /// <param name="serverUris">The server uris.</param>
        /// <param name="servers">The servers.</param>
        /// <returns>
        /// The response header.
        /// </returns>
        public override ResponseHeader FindServers(
           RequestHeader requestHeader,
           string endpointUrl,
           StringCollection localeIds,
           StringCollection serverUris,
           out ApplicationDescriptionCollection servers)
        {
            // Interface-call tracing wraps the call: the entry and the arguments are written here,
            // and the exit is written in the finally block.
            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                TraceServerModuleInfo.InterfaceCall("=> ServerManager.FindServers");
            }

            if (TraceServerModuleInfo.IncludeInterfaceCall)
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall) TraceServerModuleInfo.InterfaceCall("EndpointUrl={0}", endpointUrl);
                if (TraceServerModuleInfo.IncludeInterfaceCall) TraceServerModuleInfo.InterfaceCall("LocaleIds={0}", new Variant(localeIds));
                if (TraceServerModuleInfo.IncludeInterfaceCall) TraceServerModuleInfo.InterfaceCall("ServerUris={0}", new Variant(serverUris));
            }

            // There is no catch block, so an exception from ValidateRequest reaches the caller.
            // The out parameter has already been set to an empty collection before validation
            // runs.
            try
            {
                // return the application descriptions.
                servers = new ApplicationDescriptionCollection();

                // validate the request header.
                ValidateRequest(requestHeader);

                // only return the application that was asked for.
                Uri url = null;
                // The URL is parsed only when it is a well-formed absolute URI. Otherwise null is
                // passed to GetApplicationDescription.
                if (Uri.IsWellFormedUriString(endpointUrl, UriKind.Absolute))
                {
                    url = new Uri(endpointUrl);
                }

                // make sure we don't return duplicates.
                Dictionary<string, ApplicationDescription> descriptions = new Dictionary<string, ApplicationDescription>();

                // Several endpoints can belong to the same application, so the results are keyed
                // by application URI and each application is returned only once.
                foreach (EndpointDescription endpoint in Application.Endpoints)
                {
                    if (!descriptions.ContainsKey(endpoint.Server.ApplicationUri))
                    {
                        // A null or empty serverUris list means every application is returned.
                        bool include = serverUris == null || serverUris.Count == 0;

                        // check whether the server was requested.
                        if (!include)
                        {
                            // The comparison is an exact, case-sensitive string match against each
                            // requested URI.
                            for (int ii = 0; ii < serverUris.Count; ii++)
                            {
                                if (serverUris[ii] == endpoint.Server.ApplicationUri)
                                {
                                    include = true;
                                    break;
                                }
                            }
                        }

                        if (include)
                        {
                            // The application name is translated to the requested locales before
                            // the description is built.
                            ApplicationDescription description = GetApplicationDescription(url, endpoint.Server, ResourceManager.Translate(localeIds, endpoint.Server.ApplicationName));
                            descriptions.Add(description.ApplicationUri, description);
                        }
                    }
                }

                // The descriptions are returned in the dictionary's enumeration order, not in
                // endpoint order.
                servers.AddRange(descriptions.Values);

                // return the response header.
                return CreateResponse(requestHeader, StatusCodes.Good);
            }
            finally
            {
                if (TraceServerModuleInfo.IncludeInterfaceCall)
                {
                    TraceServerModuleInfo.InterfaceCall("<= ServerManager.FindServers");
                }
            }
        }
        #endregion
    }
}
