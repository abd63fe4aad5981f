#region Using Directives
using System;
using System.Collections.Generic;

using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// A class which provides default implementations for most INodeManager methods.
    /// </summary>
    public partial class BaseNodeManager : INodeAccessInfoFactory, INodeManager, IIOManager, IMethodManager, IHistoryReadDataManager, IHistoryUpdateDataManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IAdvancedNodeManager, INodeManagementManager, IObjectMappingManager, IUserAccessManager, INotifierManagerCallback, INodeManagerEx, IEventManagerEx, IEventManager, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IDisposable
    {
        #region Public IIOManager Methods
        /// <summary>
        /// Returns a handle that can be used to operate on a node.
        /// </summary>
        /// <param name="context">The context that describes the request and handle allocation options.</param>
        /// <param name="nodeId">The id of the node.</param>
        /// <param name="attributeId">The attribute to be accessed.</param>
        /// <param name="handle">The handle.</param>
        /// <returns>A status code indicating whether the operation succeeded.</returns>
        public virtual StatusCode GetNodeHandle(RequestContext context, NodeId nodeId, UInt32 attributeId, out NodeAttributeHandle handle)
        {
            // The out parameter is cleared first, so every failing return leaves it null.
            handle = null;

            if (context == null) throw new ArgumentNullException("context");

            // validate node id.
            if (IsNodeIdInvalid(nodeId))
            {
                return StatusCodes.BadNodeIdInvalid;
            }

            // Both lookups run under the same lock, so a node cannot be added or removed between
            // them.
            lock (m_lock)
            {
                // check for configured node.
                NodeAttributeConfiguration configuration = null;

                // The lookup is keyed by node id and attribute id together. A configured entry
                // takes precedence over a plain node with the same id.
                if (m_configuredNodes.TryGetValue(new NodeAttributeId(nodeId, attributeId), out configuration))
                {
                    handle = new NodeAttributeHandle(this, this, this, nodeId, attributeId)
                    {
                        Type = configuration.HandleType,
                        UserData = configuration.HandleData,
                        NodeData = (configuration.Node != null) ? configuration.Node.UserData : null
                    };

                    // check for browsable nodes.
                    if (configuration.Node != null)
                    {
                        // A browse handle is attached only when the configuration carries a node.
                        // Without one, the handle can be read but not browsed.
                        handle.BrowseHandle = new BrowseHandle(this, this, nodeId)
                        {
                            Type = BrowseHandleType.Node,
                            UserData = configuration.Node,
                            NodeData = configuration.Node.UserData,
                        };
                    }

                    return StatusCodes.Good;
                }

                // find node.
                Node node = null;

                if (m_nodes.TryGetValue(nodeId, out node))
                {
                    handle = new NodeAttributeHandle(this, this, this, nodeId, attributeId)
                    {
                        Type = 0,
                        UserData = node,
                        NodeData = node.UserData,
                        BrowseHandle = new BrowseHandle(this, this, node.NodeId)
                        {
                            Type = BrowseHandleType.Node,
                            UserData = node,
                            NodeData = node.UserData,
                        }
                    };

                    return StatusCodes.Good;
                }
            }

            // node not found.
            return StatusCodes.BadNodeIdUnknown;
        }
        #endregion

        #region Public INotifierManager Methods
        /// <summary>
        /// Creates the specified notifier.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeId">The id of the node beings notified.</param>
        /// <param name="handle">The handle.</param>
        /// <returns>A status code indicating whether the operation succeeded.</returns>
        public virtual StatusCode GetNotifierHandle(RequestContext context, NodeId nodeId, out NotifierHandle handle)
        {
            handle = null;

            if (context == null) throw new ArgumentNullException("context");

            // validate node id.
            if (IsNodeIdInvalid(nodeId))
            {
                return StatusCodes.BadNodeIdInvalid;
            }

            lock (m_lock)
            {
                // map node.
                Node node = null;

                if (m_nodes.TryGetValue(nodeId, out node))
                {
                    // Only Object and View nodes carry an EventNotifier. Any other node class is
                    // rejected as a filter error, not as an unknown node.
                    if (node.NodeClass != NodeClass.Object && node.NodeClass != NodeClass.View)
                    {
                        return StatusCodes.BadFilterNotAllowed;
                    }

                    byte eventNotifier = 0;

                    switch (node.NodeClass)
                    {
                        case NodeClass.Object: { eventNotifier = ((ObjectNode)node).EventNotifier; break; }
                        // Only View can reach this branch after the class check above.
                        default: { eventNotifier = ((ViewNode)node).EventNotifier; break; }
                    }

                    // A notifier whose SubscribeToEvents bit is clear, for example a value of 0,
                    // cannot be subscribed to.
                    if ((eventNotifier & EventNotifierTypes.SubscribeToEvents) == 0)
                    {
                        return StatusCodes.BadFilterNotAllowed;
                    }

                    handle = new NotifierHandle(this, this, this, nodeId)
                    {
                        Type = 0,
                        UserData = node,
                        NodeData = node.UserData
                    };


                    return StatusCodes.Good;
                }
            }

            // node not found.
            return StatusCodes.BadNodeIdUnknown;
        }
        #endregion

        #region Public IMethodManager Methods
        /// <summary>
        /// Returns a method handle that can be used to call a method on a node.
        /// </summary>
        /// <param name="context">The context that describes the request and handle allocation options.</param>
        /// <param name="objectId">The id of the object which owns the method.</param>
        /// <param name="methodId">The id of the method.</param>
        /// <param name="handle">The handle.</param>
        /// <returns>A status code indicating whether the operation succeeded.</returns>
        public virtual StatusCode GetMethodHandle(RequestContext context, NodeId objectId, NodeId methodId, out MethodHandle handle)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.GetMethodHandle(ObjectId={0}, MethodId={1})", objectId, methodId);
            }

            // This throw comes before the try, so the exit trace in the finally is not written for
            // it.
            if (context == null) throw new ArgumentNullException("context");

            handle = null;

            try
            {
                var node = default(Node);
                var typeDeclarationId = default(NodeId);
                var methodReferences = default(IList<ReferenceNode>);
                var methodNode = default(Node);
                var found = false;

                // validate node ids.
                if (IsNodeIdInvalid(objectId))
                {
                    return StatusCodes.BadNodeIdInvalid;
                }

                if (IsNodeIdInvalid(methodId))
                {
                    return StatusCodes.BadNodeIdInvalid;
                }

                lock (m_lock)
                {
                    // check the object.
                    if (!m_nodes.TryGetValue(objectId, out node))
                    {
                        return StatusCodes.BadNodeIdUnknown;
                    }

                    // the shortcut - only works for methods that override methods defined on the type of the instance.
                    if (!found)
                    {
                        // This reference list is also scanned by the browse-name lookup below.
                        methodReferences = node.FindReferences(ReferenceTypeIds.HasComponent, false, true, Server.TypeManager);

                        // check if the method is a direct reference of the object instance.
                        foreach (ReferenceNode reference in methodReferences)
                        {
                            // A direct match means methodId is a component of the object. Its
                            // declaration id comes from the method node's type definition.
                            if (reference.TargetId == methodId)
                            {
                                if (m_nodes.TryGetValue(methodId, out methodNode))
                                {
                                    typeDeclarationId = ((MethodNode)methodNode).TypeDefinitionId;
                                }

                                found = true;
                                break;
                            }
                        }
                    }
                }

                // No direct component matched, so methodId is treated as a declaration, such as a
                // method defined on the type. The object's own component with the same browse name
                // is called instead, and the passed id is kept as the declaration id.
                if (!found)
                {
                    typeDeclarationId = methodId;

                    // The metadata read runs outside m_lock; the lock is taken again only for the
                    // m_nodes lookups.
                    NodeMetadata methodMetadata = Server.InternalClient.GetNodeMetadata(context, methodId, NodeMetadataMask.BrowseName, NodeClass.Method);

                    if (methodMetadata != null)
                    {
                        lock (m_lock)
                        {
                            foreach (ReferenceNode reference in methodReferences)
                            {
                                // Absolute targets are skipped because they cannot be looked up in
                                // m_nodes. On a match, methodId becomes the instance's component
                                // id.
                                if (!reference.TargetId.IsAbsolute && m_nodes.TryGetValue((NodeId)reference.TargetId, out methodNode) && methodNode.BrowseName == methodMetadata.BrowseName)
                                {
                                    found = true;
                                    methodId = (NodeId)reference.TargetId;
                                    break;
                                }
                            }
                        }
                    }
                }

                // method not found.
                if (!found)
                {
                    return StatusCodes.BadMethodInvalid;
                }

                // create context.
                handle = new MethodHandle(this, this, this, node.NodeId, methodId)
                {
                    Type = 0,
                    MethodDeclarationId = (!NodeId.IsNull(typeDeclarationId)) ? typeDeclarationId : methodId,
                    UserData = node,
                    NodeData = node.UserData,
                    MethodData = ((MethodNode)methodNode).UserData,
                    BrowseHandle = new BrowseHandle(this, this, ((MethodNode)methodNode).NodeId)
                    {
                        Type = BrowseHandleType.Node,
                        UserData = methodNode,
                        NodeData = methodNode.UserData,
                    }
                };

                // Dispatchers are keyed by the declaration id, so one dispatcher registered for a
                // declaration serves every object that calls that method.
                IMethodDispatcher dispatcher = null;

                // method with separate dispatcher are stored in this lookup.
                if (m_methodDispatchers.TryGetValue(handle.MethodDeclarationId, out dispatcher))
                {
                    handle.Dispatcher = dispatcher.GetMethodDispatcher(context, objectId, methodId);
                }

                // check for a custom dispatcher.
                else if ((dispatcher = node.UserData as IMethodDispatcher) != null)
                {
                    // The object's user data is used as its dispatcher only if it implements
                    // IMethodDispatcher.
                    handle.Dispatcher = dispatcher.GetMethodDispatcher(context, objectId, methodId);
                }

                // assuming the NodeManager will handle the call.
                else
                {
                    // With no registered dispatcher, this manager dispatches the call itself.
                    handle.Dispatcher = GetMethodDispatcher(context, handle);
                }

                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.GetMethodHandle()");
                }
            }
        }
        #endregion

        #region Public IHistoryReadDataManager Methods
        /// <summary>
        /// Returns an object that can be used to read historical values for a variable.
        /// This is used to determine if the variable supports archiving.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="variableId">The id of the variable.</param>
        /// <param name="handle">The handle.</param>
        /// <returns></returns>
        public virtual StatusCode GetHistoryDataHandle(RequestContext context, NodeId variableId, out HistoryDataHandle handle)
        {
            handle = null;

            if (context == null) throw new ArgumentNullException("context");

            // validate node id.
            if (IsNodeIdInvalid(variableId))
            {
                return StatusCodes.BadNodeIdInvalid;
            }

            // map node to a variable.
            Node node = null;

            // The lock covers only the existence check; the attribute read happens after it is
            // released.
            lock (m_lock)
            {
                //check if node exists.
                if (!m_nodes.TryGetValue(variableId, out node))
                {
                    return StatusCodes.BadNodeIdUnknown;
                }
            }

            // check if variable allows history access
            byte accessLevel = Server.InternalClient.ReadAttribute<byte>(context, variableId, Attributes.UserAccessLevel, (byte)0);

            // UserAccessLevel is read, so the rights are those of the requesting user. Each bit
            // enables its side separately: read set and write clear gives a handle with no update
            // manager.
            IHistoryReadDataManager readManager = null;
            if ((accessLevel & AccessLevels.HistoryRead) != 0)
            {
                readManager = this;
            }
            IHistoryUpdateDataManager updateManager = null;
            if ((accessLevel & AccessLevels.HistoryWrite) != 0)
            {
                updateManager = this;
            }

            // With neither bit set no handle is created and the out parameter stays null.
            if (readManager == null && updateManager == null)
            {
                return StatusCodes.BadHistoryOperationUnsupported;
            }

            // create context.
            handle = new HistoryDataHandle(readManager, updateManager, this, this, variableId)
            {
                Type = 0,
                UserData = node,
                NodeData = node.UserData
            };

            return StatusCodes.Good;
        }
        #endregion

        #region Public IHistoryReadEventManager Methods
        /// <summary>
        /// Returns an object that can be used to read historical events for a node.
        /// This is used to determine if the node supports archiving.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="notifierId">The id of the notifier.</param>
        /// <param name="handle">The handle.</param>
        /// <returns></returns>
        public virtual StatusCode GetHistoryEventHandle(RequestContext context, NodeId notifierId, out HistoryEventHandle handle)
        {
            handle = null;

            if (context == null) throw new ArgumentNullException("context");

            // validate node id.
            if (IsNodeIdInvalid(notifierId))
            {
                return StatusCodes.BadNodeIdInvalid;
            }

            // map node.
            Node node = null;

            lock (m_lock)
            {
                //check if node exists.
                if (!m_nodes.TryGetValue(notifierId, out node))
                {
                    return StatusCodes.BadNodeIdUnknown;
                }
            }

            // check if variable allows history access
            byte eventNotifier = Server.InternalClient.ReadAttribute<byte>(context, notifierId, Attributes.EventNotifier, (byte)0);

            // The EventNotifier bits enable read and update separately, in the same way as the
            // access level bits for data history.
            IHistoryReadEventManager readManager = null;
            if ((EventNotifierTypes.HistoryRead & eventNotifier) != 0)
            {
                readManager = this;
            }
            IHistoryUpdateEventManager updateManager = null;
            if ((EventNotifierTypes.HistoryWrite & eventNotifier) != 0)
            {
                updateManager = this;
            }

            // With neither history bit set no handle is created and the out parameter stays null.
            if (readManager == null && updateManager == null)
            {
                return StatusCodes.BadHistoryOperationUnsupported;
            }

            // create context.
            handle = new HistoryEventHandle(readManager, updateManager, this, this, notifierId)
            {
                Type = 0,
                UserData = node,
                NodeData = node.UserData
            };

            return StatusCodes.Good;
        }
        #endregion

        #region Public IAdvancedNodeManager Methods
        /// <summary>
        /// Does all processing required for an asynchronous browse operation.
        /// </summary>
        /// <param name="context">The context that describes the request and handle allocation options.</param>
        /// <param name="nodeToBrowse">The node to browse.</param>
        /// <param name="continuationPoint">The continuation point which describes the browse operation to perform.</param>
        /// <param name="releaseContinuationPoint">Whether to release the continuation point instead of browsing.</param>
        /// <param name="callback">The callback to invoke when the operation completes.</param>
        /// <param name="callbackData">Any client data to return with the result.</param>
        public virtual StatusCode BeginBrowse(RequestContext context, BrowseOperationHandle nodeToBrowse, ContinuationPoint continuationPoint, bool releaseContinuationPoint, Delegate callback, object callbackData)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginBrowse()");
            }

            try
            {
                // validate arguments.
                if (!(callback is BrowseCompletedEventHandler)) throw new ArgumentNullException("callback");

                // validate node handle.
                if (nodeToBrowse.BrowseHandle == null) return StatusCodes.BadNodeIdInvalid;

                // free continuation point.
                if (releaseContinuationPoint)
                {
                    // Releasing disposes the point and reports Good with no references and no
                    // continuation point; no browse is done.
                    continuationPoint.Dispose();
                    ((BrowseCompletedEventHandler)callback)(nodeToBrowse, callbackData, new BrowseResult() { StatusCode = StatusCodes.Good }, null, false);
                    return StatusCodes.Good;
                }

                // check reference type id.
                if (!NodeId.IsNull(continuationPoint.Settings.ReferenceTypeId))
                {
                    // A null reference type means all types. Otherwise the type must be References
                    // or a subtype of it.
                    if (!Server.TypeManager.IsTypeOf(continuationPoint.Settings.ReferenceTypeId, ReferenceTypeIds.References))
                    {
                        return StatusCodes.BadReferenceTypeIdInvalid;
                    }
                }

                // check the user has access to the node.
                if (nodeToBrowse.BrowseHandle.UserAccessManager != null)
                {
                    // Access is checked only when the browse handle carries an access manager;
                    // without one there is no check.
                    if (!nodeToBrowse.BrowseHandle.UserAccessManager.HasAccess(context, nodeToBrowse.BrowseHandle))
                    {
                        return StatusCodes.BadUserAccessDenied;
                    }
                }

                // browse the node.
                ContinuationPoint nextPoint = null;
                BrowseResult result = new BrowseResult();

                // A point owned by another manager means the node lives there, and this manager
                // contributes only its incoming cross references, with no external stage.
                if (continuationPoint.NodeManager != this)
                {
                    nextPoint = BrowseCrossReference(context, continuationPoint, result.References);
                }
                else
                {
                    nextPoint = Browse(context, continuationPoint, result.References);
                }

                // The old point is disposed unless the browse handed back the same instance. The
                // returned point passes to the callback.
                if (!Object.ReferenceEquals(nextPoint, continuationPoint))
                {
                    continuationPoint.Dispose();
                }

                if (nextPoint != null)
                {
                    // The client receives the point's Guid as 16 bytes; later requests identify
                    // the point by it.
                    result.ContinuationPoint = nextPoint.Id.ToByteArray();
                }

                ((BrowseCompletedEventHandler)callback)(nodeToBrowse, callbackData, result, nextPoint, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginBrowse()");
                }
            }
        }

        /// <summary>
        /// Does all processing required for an asynchronous translate operation.
        /// </summary>
        /// <param name="context">The context that describes the request and handle allocation options.</param>
        /// <param name="nodeToBrowse">The node to browse.</param>
        /// <param name="relativePath">The relative path to translate.</param>
        /// <param name="index">The index of the element in the list to translate.</param>
        /// <param name="callback">The callback to invoke when the operation completes.</param>
        /// <param name="callbackData">Any client data to return with the result.</param>
        /// <returns></returns>
        public virtual StatusCode BeginTranslate(RequestContext context, BrowseOperationHandle nodeToBrowse, RelativePath relativePath, UInt32 index, Delegate callback, object callbackData)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginTranslate()");
            }

            try
            {
                // validate arguments.
                if (context == null) throw new ArgumentNullException("context");
                if (nodeToBrowse == null) throw new ArgumentNullException("nodeToBrowse");
                if (!(callback is TranslateCompletedEventHandler)) throw new ArgumentNullException("callback");

                BrowsePathResult result = new BrowsePathResult();

                // must have at least one path.
                if (relativePath == null || relativePath.Elements.Count <= index)
                {
                    // An index past the last element, for example index 2 with two elements,
                    // reports BadNoMatch through the callback. The return value only says the
                    // request was accepted.
                    result.StatusCode = StatusCodes.BadNoMatch;
                    ((TranslateCompletedEventHandler)callback)(nodeToBrowse, callbackData, result, false);
                    return StatusCodes.Good;
                }

                // add target id to result.
                StatusCode error = this.Translate(context, nodeToBrowse.BrowseHandle, relativePath, index, result);

                // Success and failure both invoke the callback exactly once, with any error
                // carried in the result status.
                if (error.IsBad())
                {
                    result.StatusCode = error;
                    ((TranslateCompletedEventHandler)callback)(nodeToBrowse, callbackData, result, false);
                    return StatusCodes.Good;
                }

                // invoke the callback.
                ((TranslateCompletedEventHandler)callback)(nodeToBrowse, callbackData, result, false);
                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginTranslate()");
                }
            }
        }

        /// <summary>
        /// Called when a node id managed by the node manager is used as the source of a cross reference.
        /// </summary>
        /// <param name="sourceNodeId">The identifies the source.</param>
        /// <param name="manager">The node manager to which the cross reference links.</param>
        public void AddCrossReference(NodeId sourceNodeId, INodeManager manager)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.AddCrossReference()");
            }

            try
            {
                // A cross reference to itself would make browsing return to this manager, so it is
                // logged and not recorded.
                if (Object.ReferenceEquals(manager, this))
                {
                    TraceBase<TraceServerModuleInfo>.Warning("NodeManager ignoring cross reference to itself (most likely an unresolved reference in a NodeSet). SourceNodeId={0}", sourceNodeId);
                    return;
                }

                m_crossReferences.AddCrossReference(sourceNodeId, manager);
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.AddCrossReference()");
                }
            }
        }

        /// <summary>
        /// Called when a source node id managed by the node manager used as the source of a cross reference is removed.
        /// </summary>
        /// <param name="sourceNodeId">The identifies the source.</param>
        /// <param name="manager">The node manager to which the cross reference linked.</param>
        public void RemoveCrossReference(NodeId sourceNodeId, INodeManager manager)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.RemoveCrossReference()");
            }

            try
            {
                // ignore self-references.
                if (!Object.ReferenceEquals(manager, this))
                {
                    // Self references are never recorded, so there is nothing to remove for them.
                    m_crossReferences.RemoveCrossReference(sourceNodeId, manager);
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.RemoveCrossReference()");
                }
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Browses the external node.
        /// </summary>
        private ContinuationPoint BrowseCrossReference(
            RequestContext context,
            ContinuationPoint continuationPoint,
            List<ReferenceDescription> references)
        {
            // get cross references
            List<ReferenceNode> allReferences = null;

            // The first page reads the incoming cross references for the node; later pages resume
            // from the remainder saved in the point.
            if (continuationPoint.UnprocessedReferences == null)
            {
                allReferences = m_crossReferences.GetIncomingReferences(continuationPoint.NodeToBrowse.NodeId);
            }
            else
            {
                allReferences = continuationPoint.UnprocessedReferences;
            }

            // no cross-references exist.
            if (allReferences == null)
            {
                return null;
            }

            // References are filtered by type and direction here, because the incoming
            // cross-reference list is not pre-filtered. On a later page the saved remainder is
            // filtered again.
            for (int ii = 0; ii < allReferences.Count; ii++)
            {
                ReferenceNode reference = allReferences[ii];

                // check if the reference type is included in the browse.
                if (!continuationPoint.IsReferenceSelected(context, reference.ReferenceTypeId, reference.IsInverse))
                {
                    continue;
                }

                // check if max references reached.
                ContinuationPoint nextPoint = continuationPoint.CheckMaxReferences<ContinuationPoint>(references);

                if (nextPoint != null)
                {
                    // remove any references that were processed.
                    if (ii > 0)
                    {
                        // Entries before ii were processed on this page (added or filtered out),
                        // so the saved list starts at the first unprocessed reference.
                        allReferences.RemoveRange(0, ii);
                    }

                    // save the continuation point.
                    nextPoint.UnprocessedReferences = allReferences;

                    // return browse target name and display name unless there are not results.
                    return nextPoint;
                }

                // get the target description for the reference.
                ReferenceDescription target = GetReferenceDescription(context, continuationPoint.Settings, continuationPoint.TargetName, reference);

                // add the description to the list of results.
                if (target != null)
                {
                    references.Add(target);
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the reference description for the node.
        /// </summary>
        private ReferenceDescription GetReferenceDescription(
            RequestContext context,
            BrowseDescription settings,
            QualifiedName targetName,
            ReferenceNode reference)
        {
            var nextReference = new ReferenceDescription();

            // The browse result mask and node class mask are passed straight through as metadata
            // masks. A null result drops the reference.
            NodeMetadata targetMetadata = Server.InternalClient.GetNodeMetadata(context, (NodeId)reference.TargetId, (NodeMetadataMask)settings.ResultMask, (NodeClass)settings.NodeClassMask);

            if (targetMetadata == null)
            {
                return null;
            }

            // check if filtering by target name.
            if (!QualifiedName.IsNull(targetName) && targetName != targetMetadata.BrowseName)
            {
                // A null target name means no filtering by browse name.
                return null;
            }

            nextReference.NodeId = reference.TargetId;
            nextReference.BrowseName = targetMetadata.BrowseName;
            nextReference.DisplayName = targetMetadata.DisplayName;
            nextReference.NodeClass = targetMetadata.NodeClass;
            nextReference.TypeDefinition = targetMetadata.TypeDefinitionId;

            // Browse name, display name, node class and type definition are always copied; only
            // the reference type and direction depend on the result mask.
            if ((settings.ResultMask & (uint)BrowseResultMask.ReferenceTypeId) != 0)
            {
                nextReference.ReferenceTypeId = reference.ReferenceTypeId;
            }

            if ((settings.ResultMask & (uint)BrowseResultMask.IsForward) != 0)
            {
                // Direction is the opposite of IsInverse, so a forward reference reports true.
                nextReference.IsForward = !reference.IsInverse;
            }

            return nextReference;
        }

        private void DoBrowse(object request, StatusCode error)
        {
            try
            {
                var data = request as BrowseAsyncData;
                // execute the browse callback.
                BrowseCompletedEventHandler callback = data.Callback as BrowseCompletedEventHandler;

                // The channel context is set for this worker thread and always cleared in the
                // finally, so it cannot leak into later work on the thread.
                SecureChannelContext.Current = data.Context.ChannelContext;

                BrowseResult result = new BrowseResult();

                // A scheduling error is passed to the caller as the result status, with no
                // references and no continuation point.
                if (StatusCode.IsBad(error))
                {
                    result.StatusCode = error;
                    callback(data.NodeToBrowse, data.UserData, result, null, false);
                    return;
                }

                ContinuationPoint nextPoint = this.Browse(data.Context, data.ContinuationPoint, result.References);

                // save continuation point.
                if (nextPoint != null)
                {
                    result.ContinuationPoint = nextPoint.Id.ToByteArray();
                }

                // invoke callback.
                callback(data.NodeToBrowse, data.UserData, result, nextPoint, false);
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown; when one occurs before the callback, the
                // callback is never invoked.
                TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error processing browse request.");
            }
            finally
            {
                SecureChannelContext.Current = null;
            }
        }

        /// <summary>
        /// Browses the node references.
        /// </summary>
        protected virtual ContinuationPoint Browse(
            RequestContext context,
            ContinuationPoint continuationPoint,
            List<ReferenceDescription> results)
        {
            // Browsing runs in two stages: 0 covers this manager's references and 1 covers other
            // managers linked by cross references. A point returned from a stage is stamped with
            // that stage so the next page resumes there. If stage 0 fits, stage 1 appends to the
            // same results in the same call.
            int stage = continuationPoint.Stage;

            if (stage == BuiltInBrowseStage.Internal)
            {
                ContinuationPoint internalPoint = BrowseInternal(context, continuationPoint, results);

                if (internalPoint != null)
                {
                    internalPoint.Stage = stage;
                    return internalPoint;
                }

                // The internal stage finished without hitting the limit, so the external stage
                // runs now. The references already collected count towards that stage's limit
                // check.
                stage++;
            }

            if (stage == BuiltInBrowseStage.External)
            {
                ContinuationPoint externalPoint = BrowseExternal(context, continuationPoint, results);

                if (externalPoint != null)
                {
                    externalPoint.Stage = stage;
                    return externalPoint;
                }

                stage++;
            }

            // Both stages are exhausted, so the browse is complete and no continuation point is
            // returned.
            return null;
        }

        /// <summary>
        /// Processes a batch references.
        /// </summary>
        protected ContinuationPoint ProcessReferences(
            RequestContext context,
            ContinuationPoint continuationPoint,
            List<ReferenceNode> references,
            List<ReferenceDescription> results)
        {
            // The limit is checked before each add, so results never exceed it. Skipped references
            // still count as processed: with 10 references and the limit hit at ii = 4, entries 0
            // to 3 are removed and the remaining 6 are saved.
            for (int ii = 0; ii < references.Count; ii++)
            {
                // check if max references reached.
                ContinuationPoint nextPoint = continuationPoint.CheckMaxReferences<ContinuationPoint>(results);

                if (nextPoint != null)
                {
                    // remove any references that were processed.
                    if (ii > 0)
                    {
                        references.RemoveRange(0, ii);
                    }

                    // save the continuation point.
                    nextPoint.UnprocessedReferences = references;

                    // return browse target name and display name unless there are not results.
                    return nextPoint;
                }

                ReferenceDescription reference = new ReferenceDescription();

                // get node metadata.
                if (!references[ii].TargetId.IsAbsolute)
                {
                    // Only local targets get a metadata lookup. Absolute targets keep just the
                    // node id and the masked fields, with no browse name, display name, node class
                    // or type definition.
                    NodeMetadata target = Server.InternalClient.GetNodeMetadata(context, (NodeId)references[ii].TargetId, (NodeMetadataMask)continuationPoint.Settings.ResultMask, (NodeClass)continuationPoint.Settings.NodeClassMask);

                    // check if filtering by target name.
                    if (target == null || (!QualifiedName.IsNull(continuationPoint.TargetName) && continuationPoint.TargetName != target.BrowseName))
                    {
                        // A target with no metadata, or whose browse name differs from a non-null
                        // target name, is left out.
                        continue;
                    }

                    reference.BrowseName = target.BrowseName;
                    reference.DisplayName = target.DisplayName;
                    reference.NodeClass = target.NodeClass;
                    reference.TypeDefinition = target.TypeDefinitionId;
                }

                reference.NodeId = references[ii].TargetId;

                if ((continuationPoint.Settings.ResultMask & (uint)BrowseResultMask.ReferenceTypeId) != 0)
                {
                    reference.ReferenceTypeId = references[ii].ReferenceTypeId;
                }

                if ((continuationPoint.Settings.ResultMask & (uint)BrowseResultMask.IsForward) != 0)
                {
                    reference.IsForward = !references[ii].IsInverse;
                }

                // add to results.
                results.Add(reference);
            }

            return null;
        }

        /// <summary>
        /// Browses the internal node.
        /// </summary>
        private ContinuationPoint BrowseInternal(
            RequestContext context,
            ContinuationPoint continuationPoint,
            List<ReferenceDescription> results)
        {
            List<ReferenceNode> references = null;

            if (continuationPoint.UnprocessedReferences != null)
            {
                references = continuationPoint.UnprocessedReferences;
            }
            else if (!Object.ReferenceEquals(this, continuationPoint.NodeToBrowse.NodeManager))
            {
                // The node belongs to another manager, so only the cross references this manager
                // holds into it are browsed. They are filtered by reference type and direction
                // before paging, because ProcessReferences does not filter them.
                references = new List<ReferenceNode>();

                List<ReferenceNode> crossReferences = m_crossReferences.GetIncomingReferences(continuationPoint.NodeToBrowse.NodeId);

                if (crossReferences != null)
                {
                    foreach (ReferenceNode reference in crossReferences)
                    {
                        if (continuationPoint.IsReferenceSelected(context, reference.ReferenceTypeId, reference.IsInverse))
                        {
                            references.Add(reference);
                        }
                    }
                }
            }
            else
            {
                // The node belongs to this manager, so its own references are read using the
                // browse settings.
                references = GetReferences(context, continuationPoint.NodeToBrowse, continuationPoint.Settings);
            }

            return ProcessReferences(context, continuationPoint, references, results);
        }

        /// <summary>
        /// Browses the external node.
        /// </summary>
        private InternalContinuationPoint BrowseExternal(
            RequestContext context,
            ContinuationPoint continuationPoint,
            List<ReferenceDescription> results)
        {
            BrowseHandle nodeToBrowse = continuationPoint.NodeToBrowse;
            List<INodeManager> referencedNodeManagers = null;
            ContinuationPoint lastPoint = continuationPoint;

            // browse any continuation points. check for max references again as the internal browse may have found some nodes.
            InternalContinuationPoint internalPoint = continuationPoint as InternalContinuationPoint;

            if (internalPoint != null)
            {
                referencedNodeManagers = internalPoint.ReferencedNodeManagers;

                // continue browsing current external node manager.
                if (internalPoint.ExternalContinuationPoint != null)
                {
                    // The first manager in the list has an open continuation point, so its next
                    // page is fetched before any other manager is browsed.
                    StatusCode error = Server.InternalClient.BrowseNext(context, internalPoint.ExternalContinuationPoint, results, out lastPoint);

                    // The external point is wrapped in a new point with a fresh Guid, so the
                    // client only ever sees continuation points owned by this manager. The
                    // remaining manager list carries over unchanged.
                    if (StatusCode.IsGood(error) && lastPoint != null)
                    {
                        internalPoint = new InternalContinuationPoint();

                        internalPoint.Id = Guid.NewGuid();
                        internalPoint.NodeManager = this;
                        internalPoint.NodeToBrowse = continuationPoint.NodeToBrowse;
                        internalPoint.ViewToBrowse = continuationPoint.ViewToBrowse;
                        internalPoint.Settings = continuationPoint.Settings;
                        internalPoint.TargetName = continuationPoint.TargetName;
                        internalPoint.MaxReferencesPerNode = continuationPoint.MaxReferencesPerNode;
                        internalPoint.UnprocessedReferences = continuationPoint.UnprocessedReferences;
                        internalPoint.ReferencedNodeManagers = referencedNodeManagers;
                        internalPoint.ExternalContinuationPoint = lastPoint;

                        return internalPoint;
                    }

                    // external node manager no longer has cross references.
                    if (referencedNodeManagers.Count <= 1)
                    {
                        // no more node managers to browse.
                        return null;
                    }

                    // The head of the list is always the manager whose continuation point was just
                    // followed. Once it returns no further point, it is finished. If it was the
                    // only one left, the browse ends; otherwise it is removed and the rest are
                    // browsed from their start.
                    referencedNodeManagers.RemoveAt(0);
                }

                // browse next external node manager.
                lastPoint = continuationPoint;
            }
            else
            {
                // On the first page, these are the managers this node has cross references into.
                referencedNodeManagers = m_crossReferences.GetOutgoingReferences(nodeToBrowse.NodeId);
            }

            // browse the referenced node managers.
            if (referencedNodeManagers != null)
            {
                for (int ii = 0; ii < referencedNodeManagers.Count; ii++)
                {
                    try
                    {
                        // check if max references reached.
                        lastPoint = continuationPoint.CheckMaxReferences<InternalContinuationPoint>(results);

                        // The limit may already be reached by the internal stage or an earlier
                        // manager. The managers not yet browsed are kept in the new point.
                        if (lastPoint != null)
                        {
                            if (ii > 0)
                            {
                                referencedNodeManagers.RemoveRange(0, ii);
                            }

                            internalPoint = lastPoint as InternalContinuationPoint;

                            internalPoint.ReferencedNodeManagers = referencedNodeManagers;

                            return internalPoint;
                        }

                        ViewHandle viewToBrowse = (lastPoint != null) ? lastPoint.ViewToBrowse : continuationPoint.ViewToBrowse;
                        uint maxReferencesPerNode = (lastPoint != null) ? lastPoint.MaxReferencesPerNode : continuationPoint.MaxReferencesPerNode;
                        BrowseDescription settings = (lastPoint != null) ? lastPoint.Settings : continuationPoint.Settings;

                        StatusCode error = Server.InternalClient.Browse(context, viewToBrowse, maxReferencesPerNode, settings, referencedNodeManagers[ii], results, out lastPoint);

                        // A manager that fails is skipped and the next one is browsed.
                        if (error.IsBad())
                        {
                            continue;
                        }

                        // check for continuation point.
                        if (lastPoint != null)
                        {
                            // Dropping the managers before ii keeps the one being continued at the
                            // head of the list. The resume path depends on this, because it
                            // removes index 0 once that manager's continuation point runs out.
                            if (ii > 0)
                            {
                                referencedNodeManagers.RemoveRange(0, ii);
                            }

                            internalPoint = new InternalContinuationPoint();

                            internalPoint.Id = Guid.NewGuid();
                            internalPoint.NodeManager = this;
                            internalPoint.NodeToBrowse = lastPoint.NodeToBrowse;
                            internalPoint.ViewToBrowse = lastPoint.ViewToBrowse;
                            internalPoint.Settings = lastPoint.Settings;
                            internalPoint.TargetName = lastPoint.TargetName;
                            internalPoint.MaxReferencesPerNode = lastPoint.MaxReferencesPerNode;
                            internalPoint.UnprocessedReferences = lastPoint.UnprocessedReferences;
                            internalPoint.ReferencedNodeManagers = referencedNodeManagers;
                            internalPoint.ExternalContinuationPoint = lastPoint;

                            return internalPoint;
                        }

                        // This manager's references fit, so the next manager is checked against
                        // the original point.
                        lastPoint = continuationPoint;
                    }
                    catch (Exception e)
                    {
                        // An exception from one manager is logged and the loop goes on with the
                        // next manager.
                        TraceBase<TraceStackModuleInfo>.Error(e, "Unexpected error fetching cross references.");
                    }
                }
            }

            return null;
        }
        #endregion
    }

}
