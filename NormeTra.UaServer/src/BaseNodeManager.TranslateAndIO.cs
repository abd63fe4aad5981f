/*
 * Answers browse, browse-path translation and data I/O requests for nodes held in memory by this
 * node manager. GetReferences lists a node's stored references in the requested directions under
 * m_lock, then adds type-definition, modelling-rule and supertype references built from node
 * fields. Translate walks a RelativePath one element at a time. It pages through the current
 * node's references with continuation points and keeps those whose BrowseName matches. It records
 * final or absolute targets in the BrowsePathResult and recurses into the rest, either locally or
 * through the server's internal client. The I/O methods follow a begin/finish protocol:
 * BeginDataTransaction creates a DataTransactionHandle, each Begin call validates one operation
 * and either completes it at once through the transaction callback or queues it on that handle,
 * and FinishDataTransaction later processes the queued operations by transaction type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    {
        #region Browse

        /// <summary>
        /// Gets the references that match the browse criteria.
        /// </summary>
        private List<ReferenceNode> GetReferences(RequestContext context, BrowseHandle handle, BrowseDescription settings)
        {
            // The result is never null; it stays empty when the handle carries no Node.
            List<ReferenceNode> references = new List<ReferenceNode>();

            // The browse handle's UserData must hold the in-memory Node; any other object, or
            // null, produces no references.
            Node inode = handle.UserData as Node;

            if (inode == null)
            {
                return references;
            }

            // The lock keeps the node's references and fields stable while they are enumerated and
            // copied into the result list.
            lock (m_lock)
            {
                // Both and Forward share this branch, so a Both browse lists forward references
                // first and inverse ones after, in that order.
                if (settings.BrowseDirection == BrowseDirection.Both || settings.BrowseDirection == BrowseDirection.Forward)
                {
                    // The false argument selects forward references; the reference type filter and
                    // subtype flag come straight from the browse settings and are resolved against
                    // the context's type table.
                    foreach (ReferenceNode reference in inode.FindReferences(settings.ReferenceTypeId, false, settings.IncludeSubtypes, context.TypeTable))
                    {
                        references.Add(reference);
                    }
                }

                if (settings.BrowseDirection == BrowseDirection.Both || settings.BrowseDirection == BrowseDirection.Inverse)
                {
                    foreach (ReferenceNode reference in inode.FindReferences(settings.ReferenceTypeId, true, settings.IncludeSubtypes, context.TypeTable))
                    {
                        references.Add(reference);
                    }
                }

                // Type definition and modelling rule are held as InstanceNode fields, so Forward
                // and Both browses build these references from the fields instead of the node's
                // reference list.
                if (settings.BrowseDirection != BrowseDirection.Inverse)
                {
                    InstanceNode instance = inode as InstanceNode;
                    if (instance != null)
                    {
                        // Methods get no HasTypeDefinition reference even when they carry a
                        // TypeDefinitionId; IsReferenceSelected is asked whether the settings
                        // admit a forward HasTypeDefinition before one is built.
                        if (!NodeId.IsNull(instance.TypeDefinitionId) && instance.NodeClass != NodeClass.Method && BrowseHandle.IsReferenceSelected(context, ReferenceTypeIds.HasTypeDefinition, false, settings))
                        {
                            ReferenceNode reference = new ReferenceNode();
                            reference.ReferenceTypeId = ReferenceTypeIds.HasTypeDefinition;
                            reference.IsInverse = false;
                            reference.TargetId = instance.TypeDefinitionId;
                            references.Add(reference);
                        }

                        // A null ModellingRuleId produces no HasModellingRule reference.
                        if (!NodeId.IsNull(instance.ModellingRuleId) && BrowseHandle.IsReferenceSelected(context, ReferenceTypeIds.HasModellingRule, false, settings))
                        {
                            ReferenceNode reference = new ReferenceNode();
                            reference.ReferenceTypeId = ReferenceTypeIds.HasModellingRule;
                            reference.IsInverse = false;
                            reference.TargetId = instance.ModellingRuleId;
                            references.Add(reference);
                        }
                    }
                }

                // The supertype is stored on TypeNode as SuperTypeId, so Inverse and Both browses
                // get an inverse HasSubtype pointing at it; a type whose SuperTypeId is null gets
                // none.
                if (settings.BrowseDirection != BrowseDirection.Forward)
                {
                    TypeNode type = inode as TypeNode;
                    if (type != null && !NodeId.IsNull(type.SuperTypeId))
                    {
                        if (BrowseHandle.IsReferenceSelected(context, ReferenceTypeIds.HasSubtype, true, settings))
                        {
                            ReferenceNode reference = new ReferenceNode();
                            reference.ReferenceTypeId = ReferenceTypeIds.HasSubtype;
                            reference.IsInverse = true;
                            reference.TargetId = type.SuperTypeId;
                            references.Add(reference);
                        }
                    }
                }
            }

            return references;
        }
        #endregion
        
        #region Translate

        /// <summary>
        /// Reports a translate request through its TranslateCompletedEventHandler. request must be
        /// a TranslateAsyncData. When error is bad, the callback receives a new BrowsePathResult
        /// holding only that status. When error is good, this method makes no callback. Exceptions
        /// are logged, not thrown to the caller.
        /// </summary>
        private void DoTranslate(object request, StatusCode error)
        {
            try
            {
                TranslateAsyncData arguments = request as TranslateAsyncData;
                TranslateCompletedEventHandler callback = arguments.Callback as TranslateCompletedEventHandler;

                BrowsePathResult result = new BrowsePathResult();       

                if (StatusCode.IsBad(error))
                {                   
                    result.StatusCode = error;
                    callback(arguments.NodeToBrowse, arguments.UserData, result, false);                    
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error processing translate request.");
            }
        }

        /// <summary>
        /// Translates a browse path relative to the specified node.
        /// </summary>
        /// <param name="context">The context for the request.</param>
        /// <param name="startingNodeId">The starting node id.</param>
        /// <param name="path">The relative path.</param>
        /// <param name="index">The current index in the path.</param>
        /// <param name="result">A result object to update when a target is found.</param>
        /// <returns>A status code indicating if the context has expired.</returns>
        private StatusCode Translate(RequestContext context, NodeId startingNodeId, RelativePath path, uint index, BrowsePathResult result)
        {
            // A null starting node returns Good with no targets added, so the caller treats the
            // branch as finished rather than failed.
            if (NodeId.IsNull(startingNodeId))
            {
                return StatusCodes.Good;
            }

            BrowseHandle handle = null;

            // If no browse handle can be obtained for the node, the branch is dropped and Good is
            // returned, so one unreachable intermediate node does not fail the whole path.
            StatusCode error = GetBrowseHandle(context, null, startingNodeId, out handle);

            if (StatusCode.IsBad(error))
            {
                return StatusCodes.Good;
            }

            return Translate(context, handle, path, index, result);
        }

        /// <summary>
        /// Translate the browse path.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="browseHandle">The browse handle of the starting node.</param>
        /// <param name="path">The path.</param>
        /// <param name="index">The index.</param>
        /// <param name="result">The result.</param>
        /// <returns>A status code indicating if the translation has expired.</returns>
        private StatusCode Translate(RequestContext context, BrowseHandle browseHandle, RelativePath path, uint index, BrowsePathResult result)
        {
            // Entry and exit traces are written only when data tracing is enabled; the finally
            // block writes the exit trace on every return, including the timeout and access-denied
            // returns.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeData)
            {
                TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.Translate(NodeId={0},Index={1})", browseHandle.NodeId, index);
            }

            try
            {
                // get the next element to follow.
                RelativePathElement element = path.Elements[(int)index];
                // After the current element is read, index is reused as a marker. It keeps its
                // value while later elements remain, and becomes uint.MaxValue (all bits set) on
                // the last element. For a three-element path, index 0 and 1 stay as they are,
                // while index 2 becomes uint.MaxValue. The match-recording step below tests for
                // that value.
                index = ((path.Elements.Count-1) > index)?index:unchecked((uint)-1);

                // Access is checked on the node being browsed from, not on the targets; the
                // default server context skips the check.
                if (browseHandle.UserAccessManager != null && !context.IsDefaultServerContext)
                {
                    if (!browseHandle.UserAccessManager.HasAccess(context, browseHandle))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }

                // The browse is limited to the element's reference type and direction. Only
                // BrowseName is requested in the result mask because matching uses nothing else. A
                // NodeClassMask of zero leaves node classes unfiltered.
                BrowseDescription settings = new BrowseDescription();

                settings.NodeId = browseHandle.NodeId;
                settings.ReferenceTypeId = element.ReferenceTypeId;
                settings.BrowseDirection = (element.IsInverse)?BrowseDirection.Inverse:BrowseDirection.Forward;
                settings.IncludeSubtypes = element.IncludeSubtypes;
                settings.ResultMask = (uint)BrowseResultMask.BrowseName;
                settings.NodeClassMask = 0;

                // The continuation point carries the node, settings and target name into Browse so
                // repeated calls can page through all references.
                ContinuationPoint cp = new ContinuationPoint();

                cp.NodeManager = browseHandle.NodeManager;
                cp.NodeToBrowse = browseHandle;
                cp.Settings = settings;
                cp.TargetName = element.TargetName;

                // Holds matched targets that still need later path elements; the set keeps a node
                // reached by several matching references from being followed more than once.
                HashSet<NodeId> foreignTargets = new HashSet<NodeId>();

                do
                {
                    // The deadline is checked before each page of references; BadTimeout is
                    // returned even if some targets have already been written into result.
                    if (!context.IsDefaultServerContext && context.OperationDeadline < Utils.GetTickCount())
                    {
                        return StatusCodes.BadTimeout;
                    }

                    List<ReferenceDescription> references = new List<ReferenceDescription>();

                    ContinuationPoint next = null;

                    // Browse fills references with one page and returns the point to continue
                    // from, or null when no pages remain, which ends the loop.
                    next = Browse(context, cp, references);

                    // When Browse hands back a different continuation point, the old one is
                    // disposed before being replaced; when the same object comes back it is kept
                    // for the next page.
                    if (next != cp)
                    {
                        cp.Dispose();
                        cp = next;
                    }

                    for (int ii = 0; ii < references.Count; ii++)
                    {
                        ReferenceDescription reference = references[ii];

                        // Only references whose BrowseName equals the element's TargetName are
                        // considered; all others are skipped.
                        if (reference.BrowseName != element.TargetName)
                        {
                            continue;
                        }

                        // check for foreign node.
                        if (index == unchecked((uint)-1) || reference.NodeId.IsAbsolute)
                        {
                            bool found = false;

                            // check for duplicates.
                            for (int jj = 0; jj < result.Targets.Count; jj++)
                            {
                                BrowsePathTarget target = result.Targets[jj];

                                if (target.TargetId == reference.NodeId)
                                {
                                    if (index > target.RemainingPathIndex)
                                    {
                                        target.RemainingPathIndex = index;
                                    }

                                    found = true;
                                    break;
                                }
                            }

                            // add target.
                            if (!found)
                            {
                                // New targets store index as RemainingPathIndex: uint.MaxValue for
                                // the last element, or the current element's index for an absolute
                                // NodeId found earlier in the path.
                                BrowsePathTarget target = new BrowsePathTarget();

                                target.TargetId = reference.NodeId;
                                target.RemainingPathIndex = index;

                                result.Targets.Add(target);
                            }

                            // Recorded targets are never also queued for further traversal.
                            continue;
                        }

                        // save targets on other nodes for processing later.
                        NodeId nodeId = (NodeId)reference.NodeId;

                        // Absolute ids were handled above, so the reference target is cast to a
                        // NodeId; the Contains test only avoids adding a node the set already
                        // holds.
                        if (!foreignTargets.Contains(nodeId))
                        {
                            foreignTargets.Add(nodeId);
                        }
                    }                
                }
                while (cp != null);

                // Saved targets are followed only after every page of the current node has been
                // read. Each uses index+1 so the recursion starts at the next path element; for
                // example, index 0 on a three-element path continues at element 1. The deadline is
                // checked again before each branch.
                foreach (NodeId nodeId in foreignTargets)
                {
                    if (!context.IsDefaultServerContext && context.OperationDeadline < Utils.GetTickCount())
                    {
                        return StatusCodes.BadTimeout;
                    }

                    StatusCode error = StatusCodes.Good;

                    try
                    {
                        // not a local node - forward request to other server.
                        if (!NamespaceIndexes.Contains(nodeId.NamespaceIndex))
                        {
                            error = m_server.InternalClient.Translate(context, nodeId, path, index+1, result);
                        }

                        // local node.
                        else
                        {
                            error = Translate(context, nodeId, path, index+1, result);
                        }

                        // A timeout from any branch ends the whole translation at once; any other
                        // returned status is ignored so sibling branches are still followed.
                        if (error == StatusCodes.BadTimeout)
                        {
                            return error;
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are handled per branch. A StatusException carrying BadTimeout
                        // becomes a BadTimeout return. Anything else is logged with the element's
                        // target name, and the loop moves to the next saved target.
                        StatusException se = e as StatusException;

                        if (se != null && se.StatusCode == StatusCodes.BadTimeout)
                        {
                            return StatusCodes.BadTimeout;
                        }

                        TraceBase<TraceServerInternalModuleInfo>.Error(e, "Unexpected error following browse path: " + element.TargetName);
                        continue;
                    }
                }

                // all done.
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeData)
                {
                    TraceBase<TraceServerInternalModuleInfo>.Data("<= BaseNodeManager.Translate()");
                }
            }
        }
        #endregion

        #region IOManager Members
        /// <summary>
        /// Starts a transaction to read, write or subscribe to multiple nodes and attributes. 
        /// </summary>
        /// <param name="context">The context to use for the transaction.</param>
        /// <param name="totalItemCountHint">The total number of items in the transaction.</param> 
        /// <param name="maxAge">The maximum age of any cached values to return (only used for read operations).</param>
        /// <param name="timestampsToReturn">The timestamps to return (only used for read operations).</param>
        /// <param name="transactionType">The type of transaction.</param>
        /// <param name="callback">The callback to invoke when the transaction is completed.</param>
        /// <param name="callbackData">The callback data.</param>
        /// <param name="handle">The transaction handle.</param>
        public virtual StatusCode BeginDataTransaction(
            RequestContext context,
            uint totalItemCountHint,
            double maxAge,
            TimestampsToReturn timestampsToReturn,
            TransactionType transactionType,
            Delegate callback,
            object callbackData,
            out TransactionHandle handle)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginDataTransaction()");
            }

            try
            {
                // The handle keeps context, transaction type, callback and callback data, plus
                // MaxAge and TimestampsToReturn for reads. Creation always returns Good, and
                // operations are then attached through the Begin methods that take this handle.
                handle = new DataTransactionHandle(context, transactionType, callback, callbackData)
                {
                    MaxAge = maxAge,
                    TimestampsToReturn = timestampsToReturn
                };

                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginDataTransaction()");
                }
            }
        }

        /// <summary>
        /// Completes a transactions. 
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public virtual void FinishDataTransaction(TransactionHandle transaction)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.FinishDataTransaction()");
            }

            try
            {
                // The transaction type chosen at BeginDataTransaction selects the finish routine
                // for operations queued by the matching Begin method, so this call belongs after
                // the last Begin call of the transaction; a type not listed here completes with no
                // action.
                switch (transaction.TransactionType)
                {
                    case TransactionType.Read:                         
                    {
                        FinishReadTransaction(transaction);
                        break;
                    }

                    case TransactionType.Write:  
                    {
                        FinishWriteTransaction(transaction);
                        break;
                    }

                    case TransactionType.CreateMonitoredItems:   
                    {
                        FinishStartDataMonitoringTransaction(transaction);
                        break;
                    }

                    case TransactionType.ModifyMonitoredItems:       
                    {
                        FinishModifyDataMonitoringTransaction(transaction);
                        break;
                    }

                    case TransactionType.DeleteMonitoredItems:   
                    {
                        FinishStopDataMonitoringTransaction(transaction);
                        break;
                    }

                    case TransactionType.SetMonitoringMode:
                    {
                        FinishSetDataMonitoringModeTransaction(transaction);
                        break;
                    }
                }              
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.FinishDataTransaction()");
                }
            }
        }

        /// <summary>
        /// Starts the read operation.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The read settings.</param>
        /// <returns>A status code indicating if the operation completed.</returns>
        public StatusCode BeginRead(
            NodeAttributeOperationHandle operationHandle,
            ReadValueId settings)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginRead(NodeId={0},AttributeId={1})", operationHandle.NodeId, operationHandle.AttributeId);
            }

            try
            {
                // A null handle or settings, a handle meant for another manager, or a missing or
                // finished transaction is a caller error and throws. Problems with the requested
                // attribute are returned as a Bad status instead.
                if (operationHandle == null)
                {
                    throw new ArgumentNullException("nodeHandle");
                }

                if (settings == null)
                {
                    throw new ArgumentNullException(nameof(settings));
                }

                // The operation handle must belong to this manager, since its NodeHandle is passed
                // to this manager's own Read.
                if (operationHandle.IOManager != this)
                {
                    throw new ArgumentException("NodeAttributeOperationHandle passed to wrong IOManager", "nodeHandle");
                }

                DataTransactionHandle transaction = operationHandle.Transaction as DataTransactionHandle;

                // A transaction already marked Done takes no new operations.
                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for NodeAttributeOperationHandle is not valid.", "nodeHandle");
                }

                if (!Attributes.IsValid(settings.AttributeId))
                {
                    return StatusCodes.BadAttributeIdInvalid;
                }

                // An IndexRange is accepted only for the Value attribute; reading DisplayName with
                // IndexRange "1:2" returns BadIndexRangeInvalid.
                if (settings.AttributeId != Attributes.Value && !String.IsNullOrEmpty(settings.IndexRange))
                {
                    return StatusCodes.BadIndexRangeInvalid;
                }

                // validate data encoding - should only be used for event nodes which require special validation.
                StatusCode encodingError = ValidateDataEncoding(operationHandle.Transaction.Context, operationHandle.NodeHandle, settings.DataEncoding);

                // Encoding validation runs before Read, so an unsupported encoding fails without
                // reading the node.
                if (StatusCode.IsBad(encodingError))
                {
                    return encodingError;
                }

                // do the synchronous part of the operation.
                DataValue value = Read(transaction.Context, operationHandle.NodeHandle, settings.IndexRange, settings.DataEncoding);

                // Read returns null when the value is not available now. The handle and its
                // ReadValueId are then appended to the transaction in step, so
                // FinishReadTransaction receives them as matching lists in call order.
                if (value == null)
                {
                    transaction.NodeHandles.Add(operationHandle);
                    transaction.Add(settings);
                    return StatusCodes.Good;
                }

                // invoke callback.
                ReadCompleteEventHandler callback = (ReadCompleteEventHandler)transaction.Callback;
                // An immediate value goes straight to the transaction's callback, which must be a
                // ReadCompleteEventHandler for the cast to succeed. Good is returned either way,
                // since the outcome travels in the callback or in the later finish step.
                callback(operationHandle, transaction.CallbackData, value, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginRead()");
                }
            }
        }

        /// <summary>
        /// Starts the write operation.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The write settings.</param>
        /// <returns>A status code indicating if the operation completed.</returns>
        public StatusCode BeginWrite(
            NodeAttributeOperationHandle operationHandle,
            WriteValue settings)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeData)
            {
                TraceBase<TraceServerInternalModuleInfo>.Data("=> BaseNodeManager.BeginWrite(NodeId={0},AttributeId={1})", operationHandle.NodeId, operationHandle.AttributeId);
            }

            try
            {
                if (operationHandle == null)
                {
                    throw new ArgumentNullException("nodeHandle");
                }

                if (settings == null)
                {
                    throw new ArgumentNullException(nameof(settings));
                }

                if (operationHandle.IOManager != this)
                {
                    throw new ArgumentException("NodeAttributeOperationHandle passed to wrong IOManager", "nodeHandle");
                }

                // Unlike BeginRead, the attribute id is checked before the transaction, and this
                // method applies no IndexRange or encoding check.
                if (!Attributes.IsValid(settings.AttributeId))
                {
                    return StatusCodes.BadAttributeIdInvalid;
                }

                DataTransactionHandle transaction = operationHandle.Transaction as DataTransactionHandle;

                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for NodeAttributeOperationHandle is not valid.", "nodeHandle");
                }

                // Write returns null when the write waits for the finish step, or a status when it
                // completed now.
                StatusCode? error = Write(transaction.Context, operationHandle.NodeHandle, settings.IndexRange, settings.Value);

                if (error == null)
                {
                    // Deferred writes keep the handle and its WriteValue side by side in the
                    // transaction, in call order.
                    transaction.NodeHandles.Add(operationHandle);
                    transaction.Add(settings);
                    return StatusCodes.Good;
                }

                // invoke callback.
                WriteCompleteEventHandler callback = (WriteCompleteEventHandler)transaction.Callback;
                // A completed write reports its status through the WriteCompleteEventHandler; the
                // Good return only means the operation was accepted.
                callback(operationHandle, transaction.CallbackData, error.Value, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeData)
                {
                    TraceBase<TraceServerInternalModuleInfo>.Data("<= BaseNodeManager.BeginWrite()");
                }
            }
        }

        /// <summary>
        /// Starts the subscribe operation.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="monitoredItemId">The monitored item id.</param>
        /// <param name="settings">The monitoring settings.</param>
        /// <param name="callback">The callback to invoke when a data change is reported.</param>
        /// <returns>A status code indicating if the operation completed.</returns>
        public StatusCode BeginStartDataMonitoring(
            NodeAttributeOperationHandle operationHandle,
            uint monitoredItemId,
            MonitoredItemCreateRequest settings,
            DataChangeEventHandler callback)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginStartMonitoring(NodeId={0})", operationHandle.NodeId);
            }

            try
            {
                if (operationHandle == null)
                {
                    throw new ArgumentNullException("nodeHandle");
                }

                if (settings == null)
                {
                    throw new ArgumentNullException(nameof(settings));
                }

                if (operationHandle.IOManager != this)
                {
                    throw new ArgumentException("NodeAttributeOperationHandle passed to wrong IOManager", "nodeHandle");
                }

                DataTransactionHandle transaction = operationHandle.Transaction as DataTransactionHandle;

                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for NodeAttributeOperationHandle is not valid.", "nodeHandle");
                }

                // The monitored item follows the same attribute, IndexRange and encoding rules as
                // a read.
                if (!Attributes.IsValid(settings.ItemToMonitor.AttributeId))
                {
                    return StatusCodes.BadAttributeIdInvalid;
                }

                if (settings.ItemToMonitor.AttributeId != Attributes.Value && !String.IsNullOrEmpty(settings.ItemToMonitor.IndexRange))
                {
                    return StatusCodes.BadIndexRangeInvalid;
                }

                // validate data encoding - should only be used for event nodes which require special validation.
                StatusCode encodingError = ValidateDataEncoding(operationHandle.Transaction.Context, operationHandle.NodeHandle, settings.ItemToMonitor.DataEncoding);

                if (StatusCode.IsBad(encodingError))
                {
                    return encodingError;
                }

                // create handle.
                MonitoredItemHandle itemHandle = new MonitoredItemHandle(
                    operationHandle.NodeHandle,
                    monitoredItemId);

                // do the synchronous part of the operation.
                DataMonitoringResult result = StartDataMonitoring(transaction.Context, itemHandle, settings, callback);

                // A null result means the start is deferred. The item id, create request and data
                // change callback are appended after the handle, so one item's values sit together
                // in the transaction in this order.
                if (result == null)
                {
                    transaction.NodeHandles.Add(operationHandle);
                    transaction.Add(monitoredItemId);
                    transaction.Add(settings);
                    transaction.Add(callback);
                    return StatusCodes.Good;
                }

                // invoke callback.
                StartDataMonitoringCompleteEventHandler completeCallback = (StartDataMonitoringCompleteEventHandler)transaction.Callback;
                // On immediate completion the MonitoredItemHandle built above is passed with the
                // result to the StartDataMonitoringCompleteEventHandler.
                completeCallback(operationHandle, transaction.CallbackData, itemHandle, result, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginStartMonitoring()");
                }
            }
        }

        /// <summary>
        /// Validates the data encoding requested for an attribute.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle for the node containing the attribute.</param>
        /// <param name="dataEncoding">The encoding used to return the value.</param>
        /// <returns>A status code indicating if the data encoding is valid.</returns>
        protected virtual StatusCode ValidateDataEncoding(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            QualifiedName dataEncoding)
        {
            // A null encoding is always accepted.
            if (QualifiedName.IsNull(dataEncoding))
            {
                return StatusCodes.Good;
            }
 
            // check for valid request.
            if (nodeHandle.AttributeId != Attributes.Value)
            {
                return StatusCodes.BadDataEncodingInvalid;
            }

            // check data type.
            if (nodeHandle.BrowseHandle != null && nodeHandle.BrowseHandle.UserData is VariableNode)
            {
                if (!context.Server.TypeManager.IsTypeOf((nodeHandle.BrowseHandle.UserData as VariableNode).DataType, DataTypeIds.Structure))
                {
                    return StatusCodes.BadDataEncodingInvalid;
                }
            }

            // check for invalid identifer.
            if (dataEncoding.NamespaceIndex != 0)
            {
                return StatusCodes.BadDataEncodingUnsupported;
            }

            if (dataEncoding.Name != "Default Binary" && dataEncoding.Name != "Default XML")
            {
                return StatusCodes.BadDataEncodingUnsupported;
            }

            // all good.
            return StatusCodes.Good;
        }

        /// <summary>
        /// Starts the modify datachange subscription operation.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="settings">The subscription settings.</param>
        /// <returns>A status code indicating if the operation completed.</returns>
        public StatusCode BeginModifyDataMonitoring(
            MonitoredItemOperationHandle operationHandle,
            MonitoredItemModifyRequest settings)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginModifyDataMonitoring(NodeId={0})", operationHandle.NodeId);
            }

            try
            {
                if (operationHandle == null)
                {
                    throw new ArgumentNullException("itemHandle");
                }

                if (settings == null)
                {
                    throw new ArgumentNullException("settings");
                }

                if (operationHandle.IOManager != this)
                {
                    throw new ArgumentException("MonitoredItemOperationHandle passed to wrong IOManager", "itemHandle");
                }

                DataTransactionHandle transaction = operationHandle.Transaction as DataTransactionHandle;

                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for MonitoredItemOperationHandle is not valid.", "itemHandle");
                }

                // do the synchronous part of the operation.
                DataMonitoringResult result = ModifyDataMonitoring(transaction.Context, operationHandle.ItemHandle, settings);

                // Deferred modifies are queued in ItemHandles rather than NodeHandles, with the
                // modify request kept alongside.
                if (result == null)
                {
                    transaction.ItemHandles.Add(operationHandle);
                    transaction.Add(settings);
                    return StatusCodes.Good;
                }

                // invoke callback.
                ModifyDataMonitoringCompleteEventHandler callback = (ModifyDataMonitoringCompleteEventHandler)transaction.Callback;
                callback(operationHandle, transaction.CallbackData, result, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginModifyDataMonitoring()");
                }
            }
        }

        /// <summary>
        /// Stops monitoring for item value changes.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <returns>A status code indicating if the operation completed.</returns>
        public StatusCode BeginStopDataMonitoring(MonitoredItemOperationHandle operationHandle)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginStartMonitoring(NodeId={0})", operationHandle.NodeId);
            }

            try
            {
                if (operationHandle == null)
                {
                    throw new ArgumentNullException("itemHandle");
                }

                if (operationHandle.IOManager != this)
                {
                    throw new ArgumentException("NodeAttributeOperationHandle passed to wrong IOManager", "itemHandle");
                }

                DataTransactionHandle transaction = operationHandle.Transaction as DataTransactionHandle;

                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for MonitoredItemOperationHandle is not valid.", "itemHandle");
                }

                // do the synchronous part of the operation.
                StatusCode? error = StopDataMonitoring(transaction.Context, operationHandle.ItemHandle);

                // A deferred stop stores only the item handle, with no extra values.
                if (error == null)
                {
                    transaction.ItemHandles.Add(operationHandle);
                    return StatusCodes.Good;
                }

                // invoke callback.
                StopMonitoringCompleteEventHandler callback = (StopMonitoringCompleteEventHandler)transaction.Callback;
                // An immediate stop result goes to the StopMonitoringCompleteEventHandler while
                // the method itself still returns Good.
                callback(operationHandle, transaction.CallbackData, error.Value, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginStartMonitoring()");
                }
            }
        }

        /// <summary>
        /// Sets the monitoring mode for an item.
        /// </summary>
        /// <param name="operationHandle">The operation handle.</param>
        /// <param name="monitoringMode">The monitoring mode.</param>
        /// <param name="parameters">The monitoring parameters.</param>
        /// <returns>A status code indicating if the operation completed.</returns>
        public StatusCode BeginSetDataMonitoringMode(
            MonitoredItemOperationHandle operationHandle,
            MonitoringMode monitoringMode,
            MonitoringParameters parameters)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginSetDataMonitoringMode(NodeId={0})", operationHandle.NodeId);
            }

            try
            {
                if (operationHandle == null)
                {
                    throw new ArgumentNullException("itemHandle");
                }

                // The mode must lie between Disabled and Reporting in enum order; a value outside
                // that range throws instead of returning a status.
                if (monitoringMode < MonitoringMode.Disabled || monitoringMode > MonitoringMode.Reporting)
                {
                    throw new ArgumentNullException("monitoringMode");
                }

                if (operationHandle.IOManager != this)
                {
                    throw new ArgumentException("MonitoredItemOperationHandle passed to wrong IOManager", "itemHandle");
                }

                DataTransactionHandle transaction = operationHandle.Transaction as DataTransactionHandle;

                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for MonitoredItemOperationHandle is not valid.", "itemHandle");
                }

                // do the synchronous part of the operation.
                StatusCode? error = SetDataMonitoringMode(transaction.Context, operationHandle.ItemHandle, monitoringMode, parameters);

                // Deferred mode changes queue the mode and then the parameters after the item
                // handle.
                if (error == null)
                {
                    transaction.ItemHandles.Add(operationHandle);
                    transaction.Add(monitoringMode);
                    transaction.Add(parameters);
                    return StatusCodes.Good;
                }

                // invoke callback.
                SetMonitoringModeCompleteEventHandler callback = (SetMonitoringModeCompleteEventHandler)transaction.Callback;
                // A completed mode change reports its status through the
                // SetMonitoringModeCompleteEventHandler.
                callback(operationHandle, transaction.CallbackData, error.Value, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginSetDataMonitoringMode()");
                }
            }
        }

        /// <summary>
        /// Finishes an asynchronous read operation.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        protected virtual void FinishReadTransaction(TransactionHandle transaction)
        {
            // The cast requires a DataTransactionHandle, as created by BeginDataTransaction; any
            // other TransactionHandle type throws InvalidCastException.
            DataTransactionHandle transactionEx = (DataTransactionHandle)transaction;
            
            // invoke the read complete using the previously saved handles.
            Read(
                transaction.Context,
                transaction,
                transactionEx.NodeHandles,
                transactionEx.GetList<ReadValueId>());
        }
        #endregion

    }
}
