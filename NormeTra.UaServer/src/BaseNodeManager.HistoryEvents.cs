using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// A global manager that implements the common services.
    /// </summary>
    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    {
        #region Private Methods

        /// <summary>
        /// Copies a node and any direct references or children from a node in the hierarchy.
        /// </summary>
        /// <param name="root">The root.</param>
        /// <param name="type">The type.</param>
        /// <param name="optionalBrowsePaths">The optional browse paths.</param>
        /// <returns></returns>
        private List<Node> CopyNodesFromHierarchy(Node root, FullyInstantiatedType type, IList<string> optionalBrowsePaths)
        {
            // Keys are hierarchy browse paths relative to the type; the empty key maps to the root
            // so that top-level children, and references whose path is empty, resolve to the new
            // instance itself.
            Dictionary<string, Node> nodes = new Dictionary<string, Node>();
            nodes.Add(String.Empty, root);

            // Parents must appear in the hierarchy before their children, because each child looks
            // up its parent's copy in this dictionary by path prefix.
            foreach (KeyValuePair<string, FullyInstantiatedInstance> current in type.Hierarchy)
            {
                // check if instance can be added based on modelling rule.
                InstanceNode instance = current.Value.Node as InstanceNode;

                // Nodes rejected by the modelling rule are never stored, so their descendants find
                // no parent entry and fall back to the root at the parent lookup below.
                if (!AddNodeBecauseOfModellingRule(instance))
                {
                    continue;
                }

                // check if optional node.
                if (instance.ModellingRuleId == ObjectIds.ModellingRule_Optional)
                {
                    // exclude if browse path is not in the optional list.
                    bool found = false;

                    // A null or empty optional list excludes every optional node; only mandatory
                    // and other non-optional children are copied.
                    if (optionalBrowsePaths != null)
                    {
                        for (int ii = 0; ii < optionalBrowsePaths.Count; ii++)
                        {
                            if (optionalBrowsePaths[ii] != null && optionalBrowsePaths[ii].Length > 0)
                            {
                                // A path matches when it ends with the optional entry and the
                                // entry is at most one character shorter than the key. For
                                // example, key "/Foo" matches entry "Foo" (length 3 vs 4), but key
                                // "/Bar/Foo" does not, so nested optional children need their full
                                // relative path listed.
                                if (current.Key.EndsWith(optionalBrowsePaths[ii]) && optionalBrowsePaths[ii].Length >= current.Key.Length - 1)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!found)
                    {
                        continue;
                    }
                }

                // create a copy with a new id.
                Node copy = CopyNode(current.Value.Node, true);
                // The id is cleared so that the copy never keeps the declaration's id; a new one
                // is assigned either as a semantic string below or by CreateNodeId.
                copy.NodeId = null;

                if (root.NodeId.IdType == IdType.String)
                {
                    NodeIdGenerationSettings settings = NodeIdGenerationSettings;

                    // build a semantic identifier.
                    StringBuilder identifier = new StringBuilder();
                    identifier.Append(root.NodeId.Identifier);

                    QualifiedName[] names = AbsoluteName.ToQualifiedNames(current.Key);

                    for (int ii = 0; ii < names.Length; ii++)
                    {
                        // A zero FirstComponentDelimiter means none is configured, so
                        // ComponentDelimiter is used instead. FirstComponentDelimiter applies only
                        // to the first path segment. For example, with root "Pump" and '.',
                        // path "/Motor/Speed" gives "Pump.Motor.Speed".
                        if (ii == 0 && settings.FirstComponentDelimiter != '\0')
                        {
                            identifier.Append(settings.FirstComponentDelimiter);
                        }
                        else
                        {
                            identifier.Append(settings.ComponentDelimiter);
                        }

                        identifier.Append(names[ii].Name);
                    }

                    // The semantic id always uses the root's namespace index, whatever namespace
                    // the browse names have.
                    copy.NodeId = new NodeId(identifier.ToString(), root.NodeId.NamespaceIndex);
                }

                // find parent.
                InstanceNode copyInstance = copy as InstanceNode;

                if (copyInstance != null)
                {
                    Node parent = root;

                    // The text before the last '/' is the parent's path. For "/Motor/Speed" this
                    // is "/Motor", and for "/Motor" it is the empty key, which maps to the root.
                    int index = current.Key.LastIndexOf('/');

                    if (index >= 0)
                    {
                        // If the parent path was not copied, because it was optional or excluded,
                        // the child is attached directly to the root.
                        if (!nodes.TryGetValue(current.Key.Substring(0, index), out parent))
                        {
                            parent = root;
                        }
                    }

                    copyInstance.ParentNodeId = parent.NodeId;
                }

                // create new id if required.
                if (copy.NodeId == null)
                {
                    // Only instance nodes reach this point with a null id, because string ids are
                    // always set above. copyInstance is therefore expected to be non-null here.
                    copy.NodeId = CreateNodeId(copyInstance.ParentNodeId, copyInstance.BrowseName, copyInstance.NodeClass, root.NodeId.NamespaceIndex);
                }

                // method nodes need the node id of the corresponding delaration node.
                MethodNode method = copy as MethodNode;

                if (method != null && NodeId.IsNull(method.MethodDeclarationId))
                {
                    // The declaration id comes from the type's node, not the copy, so calls on the
                    // instance can be traced back to the type's method.
                    method.MethodDeclarationId = current.Value.Node.NodeId;
                }

                // store copy in dictionary.
                nodes[current.Key] = copy;
            }

            // References are processed only after every node has been copied, so both endpoints
            // already carry their new ids.
            foreach (FullyInstantiatedReference current in type.References)
            {
                Node source = null;

                if (current.SourcePath == null)
                {
                    continue;
                }

                // References whose source was not copied are dropped along with that source.
                if (!nodes.TryGetValue(current.SourcePath, out source))
                {
                    continue;
                }

                if (current.TargetPath != null)
                {
                    Node target = null;

                    // A target path that was not copied is skipped silently. The reference is
                    // stored on the target with its direction flipped, so only one side records
                    // it.
                    if (nodes.TryGetValue(current.TargetPath, out target))
                    {
                        // some references were instantiated because they were the product of a reference type that are being extended.
                        // these references must be removed if their targets are optional.
                        if (!AddNodeBecauseOfModellingRule(target as InstanceNode))
                        {
                            continue;
                        }

                        // The direction is inverted because the reference is added from the
                        // target's side and points back to the source.
                        target.AddReference(current.ReferenceTypeId, !current.IsInverse, source.NodeId, false);
                    }
                }
                else
                {
                    // check for optional modelling rule that must be removed.
                    Node target = FindInMemoryNode(current.TargetId);

                    // An external target is checked against its modelling rule only if it is held
                    // in memory; targets that cannot be found are still referenced.
                    if (target != null && !AddNodeBecauseOfModellingRule(target as InstanceNode))
                    {
                        continue;
                    }

                    source.AddReference(current.ReferenceTypeId, current.IsInverse, current.TargetId, false);
                }
            }

            // The result includes the root and has no guaranteed order, because dictionary
            // ordering is not specified.
            return new List<Node>(nodes.Values);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Creates a new node id.
        /// </summary>
        /// <param name="persistent">if set to <c>true</c> [persistent].</param>
        /// <param name="namespaceIndex">Index of the namespace.</param>
        /// <returns></returns>
        protected NodeId CreateNodeId(bool persistent, ushort namespaceIndex)
        {
            // Numeric ids come from a counter that is incremented here without a lock, so
            // concurrent callers could receive the same value.
            NodeIdGenerationSettings settings = NodeIdGenerationSettings;

            switch (settings.AutogeneratedIdType)
            {
                // The persistent flag has no effect on the id produced in this method.
                case IdType.Numeric: { return new NodeId(settings.NextNumericId++, namespaceIndex); }
                case IdType.String: { return new NodeId(Guid.NewGuid().ToString(), namespaceIndex); }
                case IdType.Opaque: { return new NodeId(Guid.NewGuid(), namespaceIndex); }
            }

            // assume guid.
            return new NodeId(Guid.NewGuid(), namespaceIndex);
        }

        /// <summary>
        /// Creates a node id from the parent node and browse name.
        /// </summary>
        /// <param name="parentNodeId">The parent node id.</param>
        /// <param name="browseName">The browse name to use for the child.</param>
        /// <param name="nodeClass">The node class.</param>
        /// <param name="namespaceIndex">Index of the namespace.</param>
        protected virtual NodeId CreateNodeId(NodeId parentNodeId, QualifiedName browseName, NodeClass nodeClass, ushort namespaceIndex)
        {
            // The default ignores the parent, browse name and node class; overrides can use them
            // to build deterministic ids.
            return CreateNodeId(false, namespaceIndex);
        }
        #endregion

        #region IHistoryReadEventManager Members

        /// <summary>
        /// Called to allocate a transaction handle for a HistoryRead service operation.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total item count hint.</param>
        /// <param name="transactionType">Type of the transaction.</param>
        /// <param name="details">The details.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="callbackData">The callback data.</param>
        /// <param name="handle">The handle.</param>
        /// <returns></returns>
        public StatusCode BeginHistoryReadEventTransaction(
            RequestContext context,
            uint totalItemCountHint,
            TransactionType transactionType,
            ReadEventDetails details,
            Delegate callback,
            object callbackData,
            out HistoryEventTransactionHandle handle)
        {
            if (Trace.IncludeProgramFlow) Trace.ProgramFlow("=> BaseNodeManager.BeginHistoryReadEventTransaction()");

            try
            {
                // The details are stored on the transaction so that both the per-item read and the
                // deferred batch read use the same request filter.
                handle = new HistoryEventTransactionHandle(context, transactionType, callback, callbackData)
                {
                    ExpectedItemCount = totalItemCountHint,
                    Details = details
                };

                return StatusCodes.Good;
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.BeginHistoryReadEventTransaction()");
            }
        }

        /// <summary>
        /// Called when the HistoryRead service operation has been completed.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public void FinishHistoryReadEventTransaction(HistoryEventTransactionHandle transaction)
        {
            if (Trace.IncludeProgramFlow) Trace.ProgramFlow("=> BaseNodeManager.FinishHistoryReadEventTransaction()");

            try
            {
                // The deferred batch runs only if at least one item was queued because the
                // per-item read returned null.
                if (transaction.HistoryEventHandles.Count > 0)
                {
                    HistoryReadEvent(
                        transaction.Context,
                        transaction,
                        transaction.Details,
                        transaction.HistoryEventHandles,
                        transaction.GetList<HistoryReadValueId>(),
                        transaction.GetList<HistoryContinuationPoint>());
                }
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.FinishHistoryReadEventTransaction()");
            }
        }

        /// <summary>
        /// Called to start the HistoryReadValue operation.
        /// </summary>
        /// <param name="operationHandle">The handle allocated for the operation at the defined history location.</param>
        /// <param name="notifierToRead">The value id parameters for the operation provided by the caller.</param>
        /// <returns></returns>
        public StatusCode BeginHistoryReadEvent(
            HistoryEventOperationHandle operationHandle,
            HistoryReadValueId notifierToRead)
        {
            // This trace call dereferences operationHandle before the null check below runs.
            if (Trace.IncludeProgramFlow) Trace.ProgramFlow("=> BaseNodeManager.BeginHistoryReadEvent(NodeId={0})", operationHandle.NodeId);

            try
            {
                if (operationHandle == null) throw new ArgumentNullException("operationHandle");
                if (notifierToRead == null) throw new ArgumentNullException("parameters");

                // check the operation handle was generated by this manager.
                if (!Object.ReferenceEquals(operationHandle.ReadManager, this))
                {
                    throw new ArgumentException("HistoryEventOperationHandle passed to wrong IHistoryReadEventManager", "operationHandle");
                }

                // check that the transaction handle is present and valid.
                HistoryEventTransactionHandle transaction = operationHandle.Transaction as HistoryEventTransactionHandle;

                // A completed transaction is rejected, so handles cannot be queued after the batch
                // has been finished.
                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for HistoryEventOperationHandle is not valid.", "operationHandle");
                }

                // check that user has permission to read history.
                if (operationHandle.NodeHandle.UserAccessManager != null)
                {
                    if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.ReadDataHistory))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }

                // restore previous state.
                HistoryContinuationPoint continuationPoint = null;

                // A null continuation point starts a new read; a non-null one that cannot be
                // loaded fails the item instead of restarting it.
                if (!ByteString.IsNull(notifierToRead.ContinuationPoint))
                {
                    continuationPoint = LoadContinuationPoint(transaction.Context, notifierToRead.ContinuationPoint);

                    if (continuationPoint == null)
                    {
                        return StatusCodes.BadContinuationPointInvalid;
                    }
                }

                // call overridden read method.
                HistoryReadResult result = HistoryReadEvent(transaction.Context, transaction.Details, operationHandle.NodeHandle, ref continuationPoint);

                // check if there is more processing to do.
                if (result == null)
                {
                    // The handle, the notifier and the continuation point are added at the same
                    // time, so the three lists stay aligned by index for the batch call.
                    transaction.HistoryEventHandles.Add(operationHandle);
                    transaction.Add(notifierToRead);
                    transaction.Add(continuationPoint);
                    return StatusCodes.Good;
                }

                // save the continuation point if specified.
                if (continuationPoint != null)
                {
                    // The continuation point is saved only when the override leaves one set,
                    // meaning more data remains to be read.
                    result.ContinuationPoint = SaveContinuationPoint(transaction.Context, continuationPoint);
                }

                // return result.
                ((HistoryReadEventCompleteEventHandler)transaction.Callback)(operationHandle, transaction.CallbackData, result, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.BeginHistoryReadEvent()");
            }
        }

        /// <summary>
        /// This must be overridden by a subclass that implements history read events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="details">The details.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="continuationPoint">The continuation point.</param>
        /// <returns></returns>
        protected virtual HistoryReadResult HistoryReadEvent(
            RequestContext context,
            ReadEventDetails details,
            HistoryEventHandle nodeHandle,
            ref HistoryContinuationPoint continuationPoint)
        {
            if (Trace.IncludeData) Trace.Data("=> BaseNodeManager.HistoryReadEvent(NodeId={0})", nodeHandle.NodeId);

            try
            {
                // Returning null defers every item to the batch overload.
                return null;
            }
            catch (Exception e)
            {
                return new HistoryReadResult()
                {
                    StatusCode = new StatusCode(e)
                };
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.HistoryReadEvent()");
            }
        }

        /// <summary>
        /// If HistoryReadEvents() returns null for one or more requests then this will called for all
        /// unprocessed requests. The default implmentation returns an error for each request.
        /// </summary>
        protected virtual void HistoryReadEvent(
            RequestContext context,
            HistoryEventTransactionHandle transaction,
            ReadEventDetails details,
            IList<HistoryEventOperationHandle> operationHandles,
            IList<HistoryReadValueId> notifiersToRead,
            IList<HistoryContinuationPoint> continuationPoints)
        {
            // return each item unprocessed.
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                ((HistoryReadEventCompleteEventHandler)transaction.Callback)(
                    transaction.HistoryEventHandles[ii],
                    transaction.CallbackData,
                    new HistoryReadResult() { StatusCode = StatusCodes.BadNotSupported },
                    false);
            }
        }
        #endregion

        #region IHistoryUpdateEventManager Members

        /// <summary>
        /// Called to allocate a transaction handle for a HistoryUpdate service operation.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="totalItemCountHint">The total item count hint.</param>
        /// <param name="transactionType">Type of the transaction.</param>
        /// <param name="callback">The callback.</param>
        /// <param name="callbackData">The callback data.</param>
        /// <param name="handle">The handle.</param>
        /// <returns></returns>
        public StatusCode BeginHistoryUpdateEventTransaction(
            RequestContext context,
            uint totalItemCountHint,
            TransactionType transactionType,
            Delegate callback,
            object callbackData,
            out HistoryEventTransactionHandle handle)
        {
            if (Trace.IncludeProgramFlow) Trace.ProgramFlow("=> BaseNodeManager.BeginHistoryUpdateEventTransaction()");

            try
            {
                // Unlike the read transaction, no details are stored here; each item's details are
                // queued individually.
                handle = new HistoryEventTransactionHandle(context, transactionType, callback, callbackData)
                {
                    ExpectedItemCount = totalItemCountHint
                };

                return StatusCodes.Good;
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.BeginHistoryUpdateEventTransaction()");
            }
        }

        /// <summary>
        /// Called when the HistoryUpdate service operation has been completed.
        /// </summary>
        /// <param name="transaction">The transaction.</param>
        public void FinishHistoryUpdateEventTransaction(HistoryEventTransactionHandle transaction)
        {
            if (Trace.IncludeProgramFlow) Trace.ProgramFlow("=> BaseNodeManager.FinishHistoryUpdateEventTransaction()");

            try
            {
                // The batch runs only if at least one update or delete returned null and was
                // queued.
                if (transaction.HistoryEventHandles.Count > 0)
                {
                    // Each transaction holds one kind of operation, so deletes go to
                    // HistoryDeleteEvents with their DeleteEventDetails.
                    if (transaction.TransactionType == TransactionType.HistoryDeleteEvents)
                    {
                        HistoryDeleteEvents(
                            transaction.Context,
                            transaction,
                            transaction.HistoryEventHandles,
                            transaction.GetList<DeleteEventDetails>());
                    }
                    else
                    {
                        HistoryUpdateEvents(
                            transaction.Context,
                            transaction,
                            transaction.HistoryEventHandles,
                            transaction.GetList<UpdateEventDetails>());
                    }
                }
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.FinishHistoryUpdateEventTransaction()");
            }
        }

        /// <summary>
        /// Called to start the HistoryUpdateValue operation.
        /// </summary>
        /// <param name="operationHandle">The handle allocated for the operation at the defined history location.</param>
        /// <param name="details">The details describing the updates to perform.</param>
        /// <returns></returns>
        public StatusCode BeginHistoryUpdateEvent(
            HistoryEventOperationHandle operationHandle,
            UpdateEventDetails details)
        {
            // This trace call dereferences operationHandle before its null check runs.
            if (Trace.IncludeProgramFlow) Trace.ProgramFlow("=> BaseNodeManager.BeginHistoryUpdateEvent(NodeId={0})", operationHandle.NodeId);

            try
            {
                if (operationHandle == null) throw new ArgumentNullException("operationHandle");
                if (details == null) throw new ArgumentNullException("details");

                // check the operation handle was generated by this manager.
                if (!Object.ReferenceEquals(operationHandle.UpdateManager, this))
                {
                    throw new ArgumentException("HistoryEventOperationHandle passed to wrong IHistoryUpdateEventManager", "operationHandle");
                }

                // check that the transaction handle is present and valid.
                HistoryEventTransactionHandle transaction = operationHandle.Transaction as HistoryEventTransactionHandle;

                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for HistoryEventOperationHandle is not valid.", "operationHandle");
                }

                // check that user has permission to update history.
                if (operationHandle.NodeHandle.UserAccessManager != null)
                {
                    // check if insert.
                    if (details.PerformInsertReplace == PerformUpdateType.Insert)
                    {
                        if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.InsertDataHistory))
                        {
                            return StatusCodes.BadUserAccessDenied;
                        }
                    }

                    // check if update.
                    else
                    {
                        if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.UpdateDataHistory))
                        {
                            return StatusCodes.BadUserAccessDenied;
                        }
                    }
                }

                // call overridden update method.
                HistoryUpdateResult result = HistoryUpdateEvent(transaction.Context, operationHandle.NodeHandle, details);

                // check if there is more processing to do.
                if (result == null)
                {
                    // The handle and its details are added at the same time so that they stay
                    // aligned by index.
                    transaction.HistoryEventHandles.Add(operationHandle);
                    transaction.Add(details);
                    return StatusCodes.Good;
                }

                // return result.
                ((HistoryUpdateEventCompleteEventHandler)transaction.Callback)(operationHandle, transaction.CallbackData, result, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.BeginHistoryUpdateEvent()");
            }
        }

        /// <summary>
        /// This must be overridden by a subclass that implements history update events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="details">The details.</param>
        /// <returns></returns>
        protected virtual HistoryUpdateResult HistoryUpdateEvent(
            RequestContext context,
            HistoryEventHandle nodeHandle,
            UpdateEventDetails details)
        {
            if (Trace.IncludeData) Trace.Data("=> BaseNodeManager.HistoryUpdateEvent(NodeId={0})", nodeHandle.NodeId);

            try
            {
                return null;
            }
            catch (Exception e)
            {
                return new HistoryUpdateResult()
                {
                    StatusCode = new StatusCode(e)
                };
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= HistoryUpdateEvent.HistoryUpdateEvent()");
            }
        }

        /// <summary>
        /// If HistoryUpdateEvents() returns null for one or more requests then this will called for all
        /// unprocessed requests. The default implmentation returns an error for each request.
        /// </summary>
        protected virtual void HistoryUpdateEvents(
            RequestContext context,
            HistoryEventTransactionHandle transaction,
            IList<HistoryEventOperationHandle> operationHandles,
            IList<UpdateEventDetails> details)
        {
            // return each item unprocessed.
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                ((HistoryUpdateEventCompleteEventHandler)transaction.Callback)(
                    transaction.HistoryEventHandles[ii],
                    transaction.CallbackData,
                    new HistoryUpdateResult() { StatusCode = StatusCodes.BadNotSupported },
                    false);
            }
        }
        #endregion

        #region IHistoryDeleteEventManager Members

        /// <summary>
        /// Called to start the HistoryDeleteValue operation.
        /// </summary>
        /// <param name="operationHandle">The handle allocated for the operation at the defined history location.</param>
        /// <param name="details">The details describing the deletes to perform.</param>
        /// <returns></returns>
        public StatusCode BeginHistoryDeleteEvent(
            HistoryEventOperationHandle operationHandle,
            DeleteEventDetails details)
        {
            // This trace call dereferences operationHandle before its null check runs.
            if (Trace.IncludeProgramFlow) Trace.ProgramFlow("=> BaseNodeManager.BeginHistoryDeleteEvent(NodeId={0})", operationHandle.NodeId);

            try
            {
                if (operationHandle == null) throw new ArgumentNullException("operationHandle");
                if (details == null) throw new ArgumentNullException("details");

                // check the operation handle was generated by this manager.
                if (!Object.ReferenceEquals(operationHandle.UpdateManager, this))
                {
                    throw new ArgumentException("HistoryEventOperationHandle passed to wrong IHistoryUpdateEventManager", "operationHandle");
                }

                // check that the transaction handle is present and valid.
                HistoryEventTransactionHandle transaction = operationHandle.Transaction as HistoryEventTransactionHandle;

                if (transaction == null || transaction.Done)
                {
                    throw new ArgumentException("Transaction for HistoryEventOperationHandle is not valid.", "operationHandle");
                }

                // check that user has permission to delete history.
                if (operationHandle.NodeHandle.UserAccessManager != null)
                {
                    if (!operationHandle.NodeHandle.UserAccessManager.HasAccess(transaction.Context, operationHandle.NodeHandle, UserAccessMask.DeleteDataHistory))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }

                // call overridden delete method.
                HistoryUpdateResult result = HistoryDeleteEvent(transaction.Context, operationHandle.NodeHandle, details);

                // check if there is more processing to do.
                if (result == null)
                {
                    // DeleteEventDetails are queued the same way as update details.
                    transaction.HistoryEventHandles.Add(operationHandle);
                    transaction.Add(details);
                    return StatusCodes.Good;
                }

                // return result.
                ((HistoryUpdateEventCompleteEventHandler)transaction.Callback)(operationHandle, transaction.CallbackData, result, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= BaseNodeManager.BeginHistoryDeleteEvent()");
            }
        }

        /// <summary>
        /// This must be overridden by a subclass that implements history delete events.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="details">The details.</param>
        /// <returns></returns>
        protected virtual HistoryUpdateResult HistoryDeleteEvent(
            RequestContext context,
            HistoryEventHandle nodeHandle,
            DeleteEventDetails details)
        {
            if (Trace.IncludeData) Trace.Data("=> BaseNodeManager.HistoryDeleteEvent(NodeId={0})", nodeHandle.NodeId);

            try
            {
                return null;
            }
            catch (Exception e)
            {
                return new HistoryUpdateResult()
                {
                    StatusCode = new StatusCode(e)
                };
            }
            finally
            {
                if (Trace.IncludeProgramFlow) Trace.ProgramFlow("<= HistoryDeleteEvent.HistoryUpdateEvent()");
            }
        }

        /// <summary>
        /// If HistoryDeleteEvents() returns null for one or more requests then this will called for all
        /// unprocessed requests. The default implmentation returns an error for each request.
        /// </summary>
        protected virtual void HistoryDeleteEvents(
            RequestContext context,
            HistoryEventTransactionHandle transaction,
            IList<HistoryEventOperationHandle> operationHandles,
            IList<DeleteEventDetails> details)
        {
            // return each item unprocessed.
            for (int ii = 0; ii < operationHandles.Count; ii++)
            {
                ((HistoryUpdateEventCompleteEventHandler)transaction.Callback)(
                    transaction.HistoryEventHandles[ii],
                    transaction.CallbackData,
                    new HistoryUpdateResult() { StatusCode = StatusCodes.BadNotSupported },
                    false);
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// This lock guards the in-memory nodes and the namespace arrays.
        /// </summary>
        private object m_lock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseNodeManager"/> class.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="namespaceUris">The namespace uris managed by this instance.</param>
        public BaseNodeManager(ServerManager server, params string[] namespaceUris)
        {
            if (server == null) throw new ArgumentNullException("server");

            m_server = server;
            m_nodes = new Dictionary<NodeId, Node>();
            m_crossReferences = new CrossReferenceManager(server, this);
            m_samplingManager = new DataSamplingManager(server);
            m_configuredNodes = new Dictionary<NodeAttributeId, NodeAttributeConfiguration>();
            m_dataMonitoredItems = new Dictionary<NodeAttributeId, List<DataMonitoredItem>>();
            m_eventMonitoredItems = new Dictionary<NodeId, List<EventMonitoredItem>>();
            m_notifiers = new NotifierManager(server, this, new NotifierCallback(this));
            m_methodDispatchers = new Dictionary<NodeId, IMethodDispatcher>();
            // The caller's array is kept as given, not copied.
            m_namespaceUris = namespaceUris;

            // register the namespaces with the root manager.
            if (namespaceUris != null)
            {
                // Indexes are stored in the same order as the uris, so position i in one array
                // corresponds to position i in the other.
                m_namespaceIndexes = new ushort[namespaceUris.Length];

                for (int ii = 0; ii < namespaceUris.Length; ii++)
                {
                    // A null uri array leaves both arrays null, and DefaultNamespaceIndex then
                    // returns 0.
                    m_namespaceIndexes[ii] = server.RootNodeManager.AddNodeManager(namespaceUris[ii], this);
                }
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Frees any unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// An overrideable version of the Dispose.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_samplingManager != null)
                {
                    // The field is set to null so that a repeated Dispose call does nothing.
                    m_samplingManager.Dispose();
                    m_samplingManager = null;
                }
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the default permissions.
        /// </summary>
        public INodeAccessInfo DefaultPermissions { get; set; }

        /// <summary>
        /// Gets the namespace indexes managed by this instance.
        /// </summary>
        public ushort[] NamespaceIndexes
        {
            get { return m_namespaceIndexes; }
        }

        /// <summary>
        /// Gets the namespace uris managed by this instance.
        /// </summary>
        public string[] NamespaceUris
        {
            get { return m_namespaceUris; }
        }

        /// <summary>
        /// Gets or sets the default namespace index.
        /// </summary>
        public ushort DefaultNamespaceIndex
        {
            get
            {
                // m_defaultNamespaceIndex is a position within the array, not a namespace index;
                // an out-of-range position yields 0.
                if (m_namespaceIndexes != null && m_namespaceIndexes.Length > m_defaultNamespaceIndex)
                {
                    return m_namespaceIndexes[m_defaultNamespaceIndex];
                }

                return 0;
            }

            set
            {
                if (m_namespaceIndexes != null)
                {
                    for (int ii = 0; ii < m_namespaceIndexes.Length; ii++)
                    {
                        // A value that is not managed by this instance resets the default to the
                        // first managed namespace.
                        if (m_namespaceIndexes[ii] == value)
                        {
                            m_defaultNamespaceIndex = ii;
                            return;
                        }
                    }
                }

                m_defaultNamespaceIndex = 0;
            }
        }

        /// <summary>
        /// Gets the server.
        /// </summary>
        public ServerManager Server
        {
            get { return m_server; }
        }

        /// <summary>
        /// Gets the lock used to synchronize access to the in memory nodes.
        /// </summary>
        public object InMemoryNodeLock
        {
            get { return m_lock; }
        }

        /// <summary>
        /// Gets the in memory nodes.
        /// </summary>
        protected IEnumerable<Node> InMemoryNodes
        {
            get { return m_nodes.Values; }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a namespace uri to the set managed by this instance.
        /// </summary>
        /// <param name="namespaceUri">The namespace uri.</param>
        /// <returns>The namespace index.</returns>
        public ushort AddNamespaceUri(string namespaceUri)
        {
            if (String.IsNullOrEmpty(namespaceUri)) throw new ArgumentNullException("namespaceUri");

            // check if already managed.
            lock (m_lock)
            {
                // An already managed uri returns the server-wide index without registering it
                // again.
                if (NamespaceUris != null && NamespaceUris.Contains(namespaceUri))
                {
                    return (ushort)((StringTable)Server.NamespaceUris).IndexOf(namespaceUri);
                }
            }

            // This registers the uri before the arrays are rebuilt; it is registered again below,
            // outside any lock.
            Server.RootNodeManager.AddNodeManager(namespaceUri, this);

            // build the new list of uris.
            List<string> namespaceUris = new List<string>();

            lock (m_lock)
            {
                if (m_namespaceUris != null)
                {
                    for (int ii = 0; ii < m_namespaceUris.Length; ii++)
                    {
                        // A concurrent caller may have added the uri in the meantime; in that case
                        // this returns the position in the array, not the namespace index.
                        if (m_namespaceUris[ii] == namespaceUri)
                        {
                            return (ushort)ii;
                        }
                    }

                    namespaceUris.AddRange(m_namespaceUris);
                }
            }

            namespaceUris.Add(namespaceUri);

            // build the new list of indexes.
            ushort[] namespaceIndexes = new ushort[namespaceUris.Count];

            lock (m_lock)
            {
                if (m_namespaceIndexes != null)
                {
                    for (int ii = 0; ii < m_namespaceIndexes.Length; ii++)
                    {
                        namespaceIndexes[ii] = m_namespaceIndexes[ii];
                    }
                }
            }

            // The last slot receives the index for the new uri; the other slots are copied from
            // the old array.
            namespaceIndexes[namespaceIndexes.Length - 1] = Server.RootNodeManager.AddNodeManager(namespaceUri, this);

            lock (m_lock)
            {
                // Both arrays are replaced together under the lock, so readers never see them with
                // different lengths.
                m_namespaceIndexes = namespaceIndexes;
                m_namespaceUris = namespaceUris.ToArray();
            }

            return namespaceIndexes[namespaceIndexes.Length - 1];
        }
        #endregion
    }
}
