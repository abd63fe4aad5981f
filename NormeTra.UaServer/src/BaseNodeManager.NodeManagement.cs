#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer
{
    #region BaseNodeManager Class
    /// <summary>
    /// A default implementation of the INodeManager interface.
    /// </summary>
    public partial class BaseNodeManager
    {
        #region Node Operations
        /// <summary>
        /// Creates a standard node instance.
        /// </summary>
        /// <param name="context">The context to use.</param>
        /// <param name="settings">The settings to use.</param>
        /// <param name="assignedNodeId">The node id assigned to the node.</param>
        /// <returns>The result code.</returns>
        /// <remarks>
        /// <para>The default implementation only checks that a provided TypeDefinition is an ObjectType for objects
        /// or a VariableType for variables. A node manager must add further validation if needed.</para>
        /// <para>If the RequestedNodeId has a numeric identifier of 0 then a new node id is created
        /// in the namespace of the RequestedNodeId.</para>
        /// </remarks>
        public StatusCode AddNode(
            RequestContext context,
            AddNodeSettings settings,
            out NodeId assignedNodeId)
        {
            assignedNodeId = null;

            if (context == null) throw new ArgumentNullException("context");
            if (settings == null) throw new ArgumentNullException("settings");

            // verify the node attributes.
            NodeAttributes nodeAttributes = settings.Attributes;

            NodeClass nodeClass = NodeClassFromAttributes(nodeAttributes);

            // check parent node.
            if (((int)nodeClass & (int)(NodeClass.ObjectType | NodeClass.VariableType | NodeClass.ReferenceType | NodeClass.DataType)) != 0)
            {
                if (NodeId.IsNull(settings.ParentNodeId))
                {
                    return StatusCodes.BadParentNodeIdInvalid;
                }

                // check reference type is HasSubtype.
                if (settings.ReferenceTypeId != ReferenceTypeIds.HasSubtype)
                {
                    return StatusCodes.BadReferenceTypeIdInvalid;
                }
            }

            BrowseHandle parentNode;

            // find the parent being referenced.
            if (StatusCode.IsBad(Server.RootNodeManager.GetBrowseHandle(context, null, settings.ParentNodeId, out parentNode)))
            {
                return StatusCodes.BadParentNodeIdInvalid;
            }

            if (NodeId.IsNull(settings.ReferenceTypeId))
            {
                return StatusCodes.BadReferenceTypeIdInvalid;
            }

            // Fetch ReferenceType node through InternalClient (not from RootNodeManager), because the RootNodeManager
            // might return nodes that are incomplete (or not fitting e.g. histroical data nodes)
            NodeMetadata referenceTypeMetadata = Server.InternalClient.GetNodeMetadata(context, settings.ReferenceTypeId, NodeMetadataMask.NodeClass, NodeClass.ReferenceType);

            if (referenceTypeMetadata == null)
            {
                return StatusCodes.BadReferenceTypeIdInvalid;
            }

            // check reference type
            if (referenceTypeMetadata.NodeClass != NodeClass.ReferenceType)
            {
                return StatusCodes.BadReferenceTypeIdInvalid;
            }

            // check type definition.
            if (!NodeId.IsNull(settings.TypeDefinitionId))
            {
                // The node class mask limits the lookup to object and variable types. The class is
                // still checked again below, because the result may be of another class.
                NodeMetadata typeDefinitionMetadata = Server.InternalClient.GetNodeMetadata(context, settings.TypeDefinitionId, NodeMetadataMask.NodeClass, NodeClass.ObjectType | NodeClass.VariableType);

                if (typeDefinitionMetadata == null || ((int)typeDefinitionMetadata.NodeClass & (int)(NodeClass.ObjectType | NodeClass.VariableType)) == 0)
                {
                    return StatusCodes.BadTypeDefinitionInvalid;
                }

                if (typeDefinitionMetadata.NodeClass == NodeClass.ObjectType && nodeClass != NodeClass.Object)
                {
                    return StatusCodes.BadTypeDefinitionInvalid;
                }

                if (typeDefinitionMetadata.NodeClass == NodeClass.VariableType && nodeClass != NodeClass.Variable)
                {
                    return StatusCodes.BadTypeDefinitionInvalid;
                }
            }

            NodeId requestedNodeId = settings.RequestedNodeId;

            // A null requested id leaves the choice of id to the Create*Node methods.
            if (!NodeId.IsNull(requestedNodeId))
            {
                // check that node does not already exist.
                lock (m_lock)
                {
                    if (m_nodes.ContainsKey(requestedNodeId))
                    {
                        return StatusCodes.BadNodeIdExists;
                    }

                    // check that namespace index is valid.
                    if (!NamespaceIndexes.Contains(requestedNodeId.NamespaceIndex))
                    {
                        return StatusCodes.BadNodeIdInvalid;
                    }
                }

                // generate a new numeric id.
                if (requestedNodeId.IdType == IdType.Numeric && (uint)requestedNodeId.Identifier == 0)
                {
                    requestedNodeId = CreateNodeId(settings.ParentNodeId, settings.BrowseName, nodeClass, requestedNodeId.NamespaceIndex);
                }
            }

            // check user application provides permission to create node.
            if (!HasAccessToAddNode(context, parentNode, settings.ReferenceTypeId, settings.TypeDefinitionId))
            {
                return StatusCodes.BadUserAccessDenied;
            }

            // create new node.
            IList<Node> nodes = null;

            // NodeClass.Unspecified matches no case, so nodes stays null and the loop below
            // throws. Each Create*Node must return the requested node first, because nodes[0]
            // becomes the assigned id.
            switch (nodeClass)
            {
                case NodeClass.Object:
                {
                    nodes = CreateObjectNode(
                        context,
                        parentNode,
                        settings.ReferenceTypeId,
                        settings.TypeDefinitionId,
                        requestedNodeId,
                        settings.BrowseName,
                        (ObjectAttributes)nodeAttributes,
                        settings.OptionalBrowsePaths);

                    break;
                }

                case NodeClass.Variable:
                {
                    nodes = CreateVariableNode(
                        context,
                        parentNode,
                        settings.ReferenceTypeId,
                        settings.TypeDefinitionId,
                        requestedNodeId,
                        settings.BrowseName,
                        (VariableAttributes)nodeAttributes,
                        settings.OptionalBrowsePaths);

                    break;
                }

                case NodeClass.Method:
                {
                    nodes = CreateMethodNode(
                        context,
                        parentNode,
                        settings.ReferenceTypeId,
                        requestedNodeId,
                        settings.BrowseName,
                        (MethodAttributes)nodeAttributes);

                    break;
                }

                case NodeClass.View:
                {
                    nodes = CreateViewNode(
                        context,
                        parentNode,
                        settings.ReferenceTypeId,
                        requestedNodeId,
                        settings.BrowseName,
                        (ViewAttributes)nodeAttributes);

                    break;
                }

                case NodeClass.ObjectType:
                {
                    nodes = CreateObjectTypeNode(
                        context,
                        parentNode,
                        requestedNodeId,
                        settings.BrowseName,
                        (ObjectTypeAttributes)nodeAttributes);

                    break;
                }

                case NodeClass.VariableType:
                {
                    nodes = CreateVariableTypeNode(
                        context,
                        parentNode,
                        requestedNodeId,
                        settings.BrowseName,
                        (VariableTypeAttributes)nodeAttributes);

                    break;
                }

                case NodeClass.DataType:
                {
                    nodes = CreateDataTypeNode(
                        context,
                        parentNode,
                        requestedNodeId,
                        settings.BrowseName,
                        (DataTypeAttributes)nodeAttributes);

                    break;
                }

                case NodeClass.ReferenceType:
                {
                    nodes = CreateReferenceTypeNode(
                        context,
                        parentNode,
                        requestedNodeId,
                        settings.BrowseName,
                        (ReferenceTypeAttributes)nodeAttributes);

                    break;
                }
            }

            // store the new nodes.
            BeforeNodesAdded(context, nodes);

            // Nodes are stored before reverse references are added, so the parent and the new
            // children can already be resolved by id.
            lock (m_lock)
            {
                foreach (Node node in nodes)
                {
                    m_nodes[node.NodeId] = node;
                }
            }

            AddReverseReferences(context, nodes);

            AfterNodesAdded(context, nodes);

            // return the new node id.
            assignedNodeId = nodes[0].NodeId;

            // Persistence runs last, only after all in-memory state and the hooks have succeeded.
            if (settings.Persistent)
            {
                foreach (Node node in nodes)
                {
                    PersistAddedNode(context, node);
                }
            }

            return StatusCodes.Good;
        }

        private static NodeClass NodeClassFromAttributes(NodeAttributes attributes)
        {
            NodeClass nodeClass = NodeClass.Unspecified;

            if (attributes is ObjectAttributes)
                nodeClass = NodeClass.Object;
            else if (attributes is VariableAttributes)
                nodeClass = NodeClass.Variable;
            else if (attributes is MethodAttributes)
                nodeClass = NodeClass.Method;
            else if (attributes is ViewAttributes)
                nodeClass = NodeClass.View;
            else if (attributes is ObjectTypeAttributes)
                nodeClass = NodeClass.ObjectType;
            else if (attributes is VariableTypeAttributes)
                nodeClass = NodeClass.VariableType;
            else if (attributes is ReferenceTypeAttributes)
                nodeClass = NodeClass.ReferenceType;
            else if (attributes is DataTypeAttributes)
                nodeClass = NodeClass.DataType;

            return nodeClass;
        }

        /// <summary>
        /// Returns true if the context has permission to create a new node.
        /// </summary>
        /// <remarks>
        /// The default implementation only returns true if the context 
        /// has no session.
        /// </remarks>
        protected virtual bool HasAccessToAddNode(RequestContext context, BrowseHandle parent, NodeId referenceTypeId, NodeId typeDefinitionId)
        {
            // only calls made without a session are allowed.
            return context.Session == null;
        }

        /// <summary>
        /// Called when a node is added that should be persisted.
        /// </summary>
        /// <remarks>
        /// The default implementation does nothing. Sub-classes must override this method 
        /// in order to store nodes on external storage.
        /// </remarks>
        protected virtual void PersistAddedNode(RequestContext context, Node node)
        {
        }

        #endregion

        #region Node Operations
        /// <summary>
        /// Deletes an existing node instance. 
        /// </summary>
        /// <param name="context">The context to use.</param>
        /// <param name="nodeId">The identifier for the node.</param>
        /// <param name="deleteTargetReferences">Whether to delete references to the node in other NodeManagers.</param>
        /// <returns>The result code.</returns>
        public StatusCode DeleteNode(
            RequestContext context,
            NodeId nodeId,
            bool deleteTargetReferences)
        {
            // check that node id is valid.
            if (NodeId.IsNull(nodeId))
            {
                return StatusCodes.BadNodeIdInvalid;
            }

            // check user application provides permission to delete node.
            if (!HasAccessToDeleteNode(context, nodeId))
            {
                return StatusCodes.BadUserAccessDenied;
            }

            List<Node> nodesToDelete = new List<Node>();

            Node node = null;

            lock (m_lock)
            {
                if (m_nodes.TryGetValue(nodeId, out node))
                {
                    // Nothing is collected when the id is unknown. DeleteNode then runs the hooks
                    // with an empty list and still returns Good.
                    CollectNodesToDelete(node, nodesToDelete);
                }
            }

            // let the sub-class know that a node is about to be removed.
            BeforeNodesDeleted(context, nodesToDelete);

            // remove the nodes.
            List<DataMonitoredItem> itemsToDelete = new List<DataMonitoredItem>();

            foreach (Node nodeToDelete in nodesToDelete)
            {
                List<ReferenceNode> partialReferencesToDelete = null;

                lock (m_lock)
                {
                    m_nodes.Remove(nodeToDelete.NodeId);

                    // Attribute ids 1 to 21 are the ones checked here. Configured-attribute
                    // entries are dropped for all of them, but monitored items are collected only
                    // for attributes valid for the node class.
                    for (uint ii = 1; ii < 22; ii++)
                    {
                        NodeAttributeId id = new NodeAttributeId(nodeToDelete.NodeId, ii);

                        m_configuredNodes.Remove(id);

                        if (Attributes.IsValid(nodeToDelete.NodeClass, ii))
                        {
                            List<DataMonitoredItem> items = new List<DataMonitoredItem>();

                            if (m_dataMonitoredItems.TryGetValue(id, out items))
                            {
                                itemsToDelete.AddRange(items);
                            }
                        }
                    }
                }

                if (deleteTargetReferences)
                {
                    IList<ReferenceNode> targetReferences = nodeToDelete.FindAllReferences();

                    foreach (ReferenceNode reference in targetReferences)
                    {
                        if (NodeId.IsNull(reference.TargetId))
                        {
                            continue;
                        }

                        // Only local targets can be updated here. Absolute ids point into other
                        // servers and are skipped.
                        if (!reference.TargetId.IsAbsolute)
                        {
                            Node target = null;
                             // The Node pointed to may reside in another NodeManager and be null in this NodeManager against which this code is executing here
                             lock (m_lock)
                             {
                                 // When the target is not held by this manager, the reference is
                                 // queued. Its incoming side is then cleared in the shared
                                 // cross-reference table after this node has been handled.
                                 if (!m_nodes.TryGetValue((NodeId)reference.TargetId, out target))
                                 {
                                     if (partialReferencesToDelete == null)
                                     {
                                         partialReferencesToDelete = new List<ReferenceNode>();
                                     }
                                     partialReferencesToDelete.Add(reference);
                                     continue;
                                 }
                                // The matching reference on the target runs the opposite way, so
                                // its direction is flipped when removing it.
                                target.RemoveReference(reference.ReferenceTypeId, !reference.IsInverse, nodeToDelete.NodeId);
                             }
                            // The hook runs outside the lock. This lets the override call back
                            // into the manager without holding m_lock.
                            if (target != null)
                            {
                                AfterDeleteReference(context, target, reference.ReferenceTypeId, !reference.IsInverse, nodeToDelete.NodeId);
                            }
                        }
                    }
                }

                if (partialReferencesToDelete != null)
                {
                    foreach (ReferenceNode reference in partialReferencesToDelete)
                    {
                        m_crossReferences.RemoveIncomingReferences(nodeToDelete.NodeId, (NodeId)reference.TargetId);
                    }
                }
            }

            // Every monitored item on a removed attribute gets one final BadNodeIdUnknown value,
            // so subscribers learn the node is gone. The callbacks run after all locks are
            // released.
            DataValue value = new DataValue();
            value.StatusCode = StatusCodes.BadNodeIdUnknown;
            value.ServerTimestamp = DateTime.UtcNow;

            foreach (DataMonitoredItem item in itemsToDelete)
            {
                item.Callback(context, item.ItemHandle, value, false);
            }

            // tell the sub-class that nodes have been removed.
            AfterNodesDeleted(context, nodesToDelete);

            foreach (Node nodeToDelete in nodesToDelete)
            {
                // remove from persistent storage.
                PersistDeletedNode(context, nodeToDelete);
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Collects all nodes that need to be deleted when a node is removed.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="nodesToDelete">The list to collect the nodes.</param>
        /// <remarks>
        /// This method collects the node and all instance nodes in this node manager
        /// that have the node as their parent.
        /// </remarks>
        protected void CollectNodesToDelete(Node node, List<Node> nodesToDelete)
        {
            // Duplicates are found by a linear scan of the list. Each call costs O(n), and the
            // same check also stops the recursion on reference cycles.
            lock (m_lock)
            {
                // check if accumulated nodes is already added.
                foreach (Node nodeToDelete in nodesToDelete)
                {
                    // return if node already collected.
                    if (nodeToDelete.NodeId == node.NodeId)
                    {
                        return;
                    }
                }

                nodesToDelete.Add(node);

                IList<ReferenceNode> references = node.FindAllReferences();

                foreach (ReferenceNode reference in references)
                {
                    if (NodeId.IsNull(reference.TargetId))
                    {
                        continue;
                    }

                    if (reference.TargetId.IsAbsolute)
                    {
                        continue;
                    }

                    Node target = null;

                    if (!m_nodes.TryGetValue((NodeId)reference.TargetId, out target))
                    {
                        continue;
                    }

                    InstanceNode instance = target as InstanceNode;

                    if (instance == null)
                    {
                        continue;
                    }

                    // Only instances whose ParentNodeId is this node are deleted with it. Nodes
                    // that are merely referenced survive.
                    if (instance.ParentNodeId != node.NodeId)
                    {
                        continue;
                    }

                    CollectNodesToDelete(instance, nodesToDelete);
                }
            }
        }

        /// <summary>
        /// Returns true if the context has permission to delete a node instance.
        /// </summary>
        /// <remarks>
        /// The default implementation only returns true if the context 
        /// has no session.
        /// </remarks>
        protected virtual bool HasAccessToDeleteNode(RequestContext context, NodeId nodeToDelete)
        {
            // only calls made without a session are allowed.
            return context.Session == null;
        }

        /// <summary>
        /// Called when a node is deleted that should be removed from persistent storage.
        /// </summary>
        /// <remarks>
        /// The default implementation does nothing. Sub-classes must override this method 
        /// in order to store nodes on external storage.
        /// </remarks>
        protected virtual void PersistDeletedNode(RequestContext context, Node node)
        {
        }

        /// <summary>
        /// Called before a set of nodes is added.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodes">The nodes to add.</param>
        protected virtual void BeforeNodesAdded(RequestContext context, IList<Node> nodes)
        {
        }

        /// <summary>
        /// Called after new nodes have been added.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodes">The nodes added.</param>
        /// <remarks>
        /// Should not modify the state of any arguments.
        /// </remarks>
        protected virtual void AfterNodesAdded(RequestContext context, IList<Node> nodes)
        {
        }

        /// <summary>
        /// Called before a set of nodes is deleted.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodes">The nodes to delete.</param>
        /// <remarks>
        /// Should not modify the state of any arguments.
        /// </remarks>
        protected virtual void BeforeNodesDeleted(RequestContext context, IList<Node> nodes)
        {
        }

        /// <summary>
        /// Called after a set of nodes has been deleted.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodes">The nodes deleted.</param>
        /// <remarks>
        /// Should not modify the state of any arguments.
        /// </remarks>
        protected virtual void AfterNodesDeleted(RequestContext context, IList<Node> nodes)
        {
        }

        /// <summary>
        /// Called after a reference has been added.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="node">The node from which the reference originates.</param>
        /// <param name="referenceTypeId">The type of the reference.</param>
        /// <param name="isInverse">True if the reference is an inverse reference.</param>
        /// <param name="targetId">The target node id.</param>
        /// <remarks>
        /// Should not modify the state of any arguments.
        /// </remarks>
        protected virtual void AfterAddReference(RequestContext context, Node node, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
        }

        /// <summary>
        /// Called after a reference has been removed.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="node">The node from which the reference originates.</param>
        /// <param name="referenceTypeId">The type of the reference.</param>
        /// <param name="isInverse">True if the reference is an inverse reference.</param>
        /// <param name="targetId">The target node id.</param>
        /// <remarks>
        /// Should not modify the state of any arguments.
        /// </remarks>
        protected virtual void AfterDeleteReference(RequestContext context, Node node, NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
        }
        #endregion

        #region Reference Operations
        /// <summary>
        /// Adds a reference pointing to an external node.
        /// </summary>
        /// <param name="context">The context to use.</param>
        /// <param name="sourceNodeId">The identifier for the source node (must be in the NodeManager's built-in namespaces).</param>
        /// <param name="referenceTypeId">The type of reference to add.</param>
        /// <param name="isInverse">Whether the reference to add is an inverse reference.</param>
        /// <param name="targetNodeId">The identifier for the target node.</param>
        /// <param name="addBiDirectional">Whether to add the inverse reference to an external node.</param>
        /// <returns>The result code.</returns>
		/// <remarks>
		/// If addBiDirectional is true and the target node is not in the NodeManager's namespace 
		/// then the NodeManager must add the reference to the target node.
		/// </remarks>
        public StatusCode AddReference(
            RequestContext context,
            NodeId sourceNodeId,
            NodeId referenceTypeId,
            bool isInverse,
            ExpandedNodeId targetNodeId,
            bool addBiDirectional = true)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.AddReference()");
            }

            try
            {
                // validate user's permissions.
                if (!HasAccessToAddReference(context, sourceNodeId, referenceTypeId, isInverse))
                {
                    return StatusCodes.BadUserAccessDenied;
                }

                // lookup the source.
                Node source = null;

                try
                {
                    lock (m_lock)
                    {
                        if (!m_nodes.TryGetValue(sourceNodeId, out source))
                        {
                            return StatusCodes.BadNodeIdInvalid;
                        }

                        // update ModellingRule attribute.
                        if (!isInverse && referenceTypeId == ReferenceTypeIds.HasModellingRule)
                        {
                            InstanceNode instance = source as InstanceNode;

                            if (instance == null)
                            {
                                return StatusCodes.BadReferenceTypeIdInvalid;
                            }

                            instance.ModellingRuleId = targetNodeId.ToNodeId(Server.NamespaceUris);
                            return StatusCodes.Good;
                        }

                        // update TypeDefinition attribute.
                        if (!isInverse && referenceTypeId == ReferenceTypeIds.HasTypeDefinition)
                        {
                            InstanceNode instance = source as InstanceNode;

                            if (instance == null)
                            {
                                return StatusCodes.BadReferenceTypeIdInvalid;
                            }

                            instance.TypeDefinitionId = targetNodeId.ToNodeId(Server.NamespaceUris);
                            return StatusCodes.Good;
                        }

                        // update Notifiers hierarchy
                        if (!isInverse && Server.TypeManager.IsTypeOf(referenceTypeId, ReferenceTypeIds.HasNotifier)) {
                            AddNotifier((NodeId)targetNodeId, new[] {sourceNodeId} );
                        }

						source.AddReference(referenceTypeId, isInverse, targetNodeId, false);
                    }
                }
                finally
                {
                    // The hook runs even on the attribute shortcut. It is skipped only when the
                    // source lookup fails.
                    if (source != null)
                    {
                        AfterAddReference(context, source, referenceTypeId, isInverse, targetNodeId);
                    }
                }
                
                // A reverse reference is only added for local targets. Remote targets get nothing.
                if (!targetNodeId.IsAbsolute && addBiDirectional)
                {
                    ReferenceNode reference = new ReferenceNode();

                    reference.ReferenceTypeId = referenceTypeId;
                    reference.IsInverse = isInverse;
                    reference.TargetId = targetNodeId;

                    AddReverseReference(context, source, reference);
                }

                PersistAddedReference(context, source, new ReferenceNode { ReferenceTypeId = referenceTypeId, IsInverse = isInverse, TargetId = targetNodeId});

                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.AddReference()");
                }
            }
        }

        /// <summary>
        /// Returns true if the context has permission to create a new reference.
        /// </summary>
        /// <remarks>
        /// The default implementation only returns true if the context 
        /// has no session.
        /// </remarks>
        protected virtual bool HasAccessToAddReference(RequestContext context, NodeId sourceId, NodeId referenceTypeId, bool isInverse)
        {
            // only calls made without a session are allowed.
            return context.Session == null;
        }

        /// <summary>
        /// Called when a reference is added that should be persisted.
        /// </summary>
        /// <remarks>
        /// The default implementation does nothing. Sub-classes must override this method 
        /// in order to store nodes on external storage.
        /// </remarks>
        protected virtual void PersistAddedReference(RequestContext context, Node node, ReferenceNode reference)
        {
        }

        /// <summary>
        /// Deletes an existing reference.
        /// </summary>
        /// <param name="context">The context to use.</param>
        /// <param name="sourceNodeId">The identifier for the source node (must be in the NodeManager's built-in namespaces).</param>
        /// <param name="referenceTypeId">The type of reference to remove.</param>
        /// <param name="isInverse">Whether the reference to delete is an inverse reference.</param>
        /// <param name="targetNodeId">The identifier for the target node.</param>
        /// <param name="deleteBiDirectional">Whether to delete the inverse reference in an external node.</param>
        /// <returns>The result code.</returns>
        /// <remarks>
		/// If deleteBiDirectional is true and the target node is not in the NodeManager's namespace 
		/// then the NodeManager must remove the reference from the target node.
		/// </remarks>
		public StatusCode DeleteReference(
            RequestContext context,
            NodeId sourceNodeId,
            NodeId referenceTypeId,
            bool isInverse,
            ExpandedNodeId targetNodeId,
            bool deleteBiDirectional)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.DeleteReference()");
            }

            try
            {

                if (NodeId.IsNull(sourceNodeId))
                {
                    return StatusCodes.BadNodeIdInvalid;
                }

                Node source = null;


                try
                {
                    lock (m_lock)
                    {
                        if (!m_nodes.TryGetValue(sourceNodeId, out source))
                        {
                            return StatusCodes.BadNodeIdInvalid;
                        }


                        // validate user's permissions.
                        if (!HasAccessToDeleteReference(context, sourceNodeId, referenceTypeId, isInverse))
                        {
                            return StatusCodes.BadUserAccessDenied;
                        }

                        // clear ModellingRule attribute.
                        if (!isInverse && referenceTypeId == ReferenceTypeIds.HasModellingRule)
                        {
                            InstanceNode instance = source as InstanceNode;

                            if (instance == null)
                            {
                                return StatusCodes.BadReferenceTypeIdInvalid;
                            }

                            instance.ModellingRuleId = null;
                            return StatusCodes.Good;
                        }

                        // clear TypeDefinition attribute.
                        if (!isInverse && referenceTypeId == ReferenceTypeIds.HasTypeDefinition)
                        {
                            InstanceNode instance = source as InstanceNode;

                            if (instance == null)
                            {
                                return StatusCodes.BadReferenceTypeIdInvalid;
                            }

                            // Removing a type definition falls back to the base type instead of
                            // null. Object becomes BaseObjectType and Variable becomes
                            // BaseDataVariableType. Other classes keep their value.
                            switch (instance.NodeClass)
                            {
                                case NodeClass.Object:
                                    {
                                        instance.TypeDefinitionId = ObjectTypeIds.BaseObjectType;
                                        break;
                                    }

                                case NodeClass.Variable:
                                    {
                                        instance.TypeDefinitionId = VariableTypeIds.BaseDataVariableType;
                                        break;
                                    }
                            }

                            return StatusCodes.Good;
                        }

                        source.RemoveReference(referenceTypeId, isInverse, targetNodeId);
                    }
                }
                finally
                {
                    if (source != null)
                    {
                        AfterDeleteReference(context, source, referenceTypeId, isInverse, targetNodeId);
                    }
                }

                if (!targetNodeId.IsAbsolute && deleteBiDirectional)
                {
                    // The reverse side is removed through the root manager with the direction
                    // flipped. It passes false so the call does not recurse back here.
                    Server.RootNodeManager.DeleteReference(context, (NodeId)targetNodeId, referenceTypeId, !isInverse, sourceNodeId, false);
                }

                PersistDeletedReference(context, source, new ReferenceNode { ReferenceTypeId = referenceTypeId, IsInverse = isInverse, TargetId = targetNodeId });

                return StatusCodes.Good;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.DeleteReference()");
                }
            }
        }

        /// <summary>
        /// Returns true if the context has permission to create a delete reference.
        /// </summary>
        /// <remarks>
        /// The default implementation only returns true if the context 
        /// has no session.
        /// </remarks>
        protected virtual bool HasAccessToDeleteReference(RequestContext context, NodeId sourceId, NodeId referenceTypeId, bool isInverse)
        {
            // only calls made without a session are allowed.
            return context.Session == null;
        }

        /// <summary>
        /// Called when a reference is deleted that should be removed from persistent storage.
        /// </summary>
        /// <remarks>
        /// The default implementation does nothing. Sub-classes must override this method 
        /// in order to store nodes on external storage.
        /// </remarks>
        protected virtual void PersistDeletedReference(RequestContext context, Node node, ReferenceNode reference)
        {
        }
        #endregion

        #region INodeAccessInfoFactory Members

        /// <summary>
        /// Gets the node id generation settings.
        /// </summary>
        /// <value>The node id generation settings.</value>
        public NodeIdGenerationSettings NodeIdGenerationSettings
        {
            get
            {
                // create the default settings on demand.
                if (m_nodeIdGenerationSettings == null)
                {
                    m_nodeIdGenerationSettings = new NodeIdGenerationSettings();
                }

                return m_nodeIdGenerationSettings;
            }
        }

        #endregion

        #region FullyInstantiatedType Methods
        /// <summary>
        /// Collects the supertypes for the supplied node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeClass">The node class.</param>
        /// <param name="typeId">The type id.</param>
        /// <param name="typeStack">The stack of types.</param>
        private StatusCode CollectSuperTypes(RequestContext context, NodeClass nodeClass, NodeId typeId, Stack<Node> typeStack)
        {
            // Walks the SuperTypeId chain upward, so the stack ends with the root type on top.
            // Popping then yields base types first, most derived last.
            TypeNode type = Server.InternalClient.GetNodeAttributes(context, typeId, nodeClass) as TypeNode;

            // A type that cannot be read ends the chain with Good instead of failing. Supertypes
            // above it are then missing from the stack.
            if (type == null)
            {
                // I know this looks odd but is required due to a known limitation of the InternalClient that
                // cannot access nodes in table types if they have been modified by a user application at runtime.
                return StatusCodes.Good;
            }

            typeStack.Push(type);

            if (NodeId.IsNull(type.SuperTypeId))
            {
                return StatusCodes.Good;
            }

            StatusCode result = CollectSuperTypes(context, nodeClass, type.SuperTypeId, typeStack);

            if (StatusCode.IsBad(result))
            {
                return result;
            }

            return StatusCodes.Good;
        }

        /// <summary>
        /// Collects all of the overridden instance declarations.
        /// </summary>
        /// <remarks>
        /// This method does not support references from instances in inherited declarations to other declared references.
        /// </remarks>
        private StatusCode CollectInstanceDeclarations(RequestContext context, NodeId startingNodeId, string browsePath, FullyInstantiatedType type)
        {
            BrowseDescription bd = new BrowseDescription();

            bd.NodeId = startingNodeId;
            bd.ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences;
            bd.BrowseDirection = BrowseDirection.Forward;
            bd.IncludeSubtypes = true;
            bd.ResultMask = (uint)(BrowseResultMask.ReferenceTypeId | BrowseResultMask.IsForward | BrowseResultMask.NodeClass | BrowseResultMask.BrowseName);
            // A NodeClassMask of 0 returns targets of every node class.
            bd.NodeClassMask = 0;

            // fetch all references first before they are modified.
            List<InstanceNode> children = new List<InstanceNode>();

            foreach (ReferenceDescription reference in m_server.InternalClient.Browse(context, (ViewHandle)null, bd))
            {
                if (reference.NodeId.IsAbsolute)
                {
                    continue;
                }

                // ignore aggregated supertyping references since these are used internally.
                if (reference.ReferenceTypeId == ReferenceTypeIds.HasSubtype)
                {
                    continue;
                }

                string targetPath = browsePath;
                targetPath += "/";
                targetPath += reference.BrowseName.ToString();

                if (!type.Instances.ContainsKey((NodeId)reference.NodeId))
                {
                    InstanceNode target = Server.InternalClient.GetNodeAttributes(context, (NodeId)reference.NodeId, NodeClass.Unspecified) as InstanceNode;

                    if (target == null)
                    {
                        continue;
                    }

                    bool matchToSuper = false;

                    // only collect declarations for variables in type.
                    if (String.IsNullOrEmpty(browsePath))
                    {
                        if (NodeId.IsNull(target.ModellingRuleId))
                        {
                            continue;
                        }

                        // Placeholder rules mark slots that instances fill with any number of
                        // nodes, so they are not copied as fixed declarations of the type.
                        if (target.ModellingRuleId == ObjectIds.ModellingRule_MandatoryPlaceholder ||
                            target.ModellingRuleId == ObjectIds.ModellingRule_OptionalPlaceholder)
                        {
                            continue;
                        }

                        // Mandatory and Optional declarations are kept with their full path.
                        // MandatoryShared ones are skipped. Any other modelling rule is kept but
                        // flagged matchToSuper, and its reference is then recorded without a
                        // target path.
                        if (target.ModellingRuleId != ObjectIds.ModellingRule_Mandatory &&
                            target.ModellingRuleId != ObjectIds.ModellingRule_Optional)
                        {
                            matchToSuper = (target.ModellingRuleId != ObjectIds.ModellingRule_MandatoryShared);

                            if (!matchToSuper)
                            {
                                continue;
                            }
                        }
                    }

                    FullyInstantiatedInstance overriddenInstance = null;

                    // If a supertype already declared a child at the same browse path, this
                    // declaration overrides it. The earlier entry is linked here before the
                    // hierarchy entry is replaced.
                    if (!type.Hierarchy.TryGetValue(targetPath, out overriddenInstance))
                    {
                        overriddenInstance = null;
                    }

                    FullyInstantiatedInstance instance = new FullyInstantiatedInstance();

                    instance.BrowsePath = targetPath;
                    instance.Node = target;
                    instance.OverriddenInstance = overriddenInstance;

                    type.Hierarchy[targetPath] = instance;
                    type.Instances[target.NodeId] = instance;

                    children.Add(target);

                    // A null TargetPath marks the reference as pointing to the declaration node
                    // itself rather than to a per-instance copy found by browse path.
                    if (matchToSuper)
                    {
                        targetPath = null;
                    }
                }
                else
                {
                    // The target was already collected through another path, so the reference
                    // reuses the browse path stored when it was first seen. This keeps the path of
                    // each shared node the same.
                    FullyInstantiatedInstance existing = type.Instances[(NodeId)reference.NodeId];

                    if (existing != null)
                    {
                        targetPath = existing.BrowsePath;
                    }
                }

                FullyInstantiatedReference fireference = new FullyInstantiatedReference();

                fireference.SourceId = startingNodeId;
                fireference.SourcePath = browsePath;
                fireference.ReferenceTypeId = reference.ReferenceTypeId;
                fireference.IsInverse = !reference.IsForward;
                fireference.TargetId = (NodeId)reference.NodeId;
                fireference.TargetPath = targetPath;

                type.References.Add(fireference);
            }

            // Recursion stops at nodes already in type.Instances, because they are never added to
            // children. That keeps cyclic hierarchical references from looping forever.
            foreach (InstanceNode child in children)
            {
                string targetPath = browsePath;
                targetPath += "/";
                targetPath += child.BrowseName.ToString();

                CollectInstanceDeclarations(context, child.NodeId, targetPath, type);
            }

            return StatusCodes.Good;
        }

        #endregion
    }

    #endregion
}
