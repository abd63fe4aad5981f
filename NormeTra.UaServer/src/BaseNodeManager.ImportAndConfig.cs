using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Threading;
using NormeTra.UaBase;
using NormeTra.UaSchema;

namespace NormeTra.UaServer
{
    /// <summary>
    /// A NodeManager that stores the information about nodes in memory.
    /// </summary>
    public partial class BaseNodeManager :
        INodeAccessInfoFactory,
        IAdvancedNodeManager,
        IHistoryReadDataManager,
        IHistoryUpdateDataManager
    {
        #region Private Types
        private partial class BrowseAsyncData
        {
            #region Public Properties
            /// <summary>
            /// Gets or sets the context.
            /// </summary>
            /// <value>The context.</value>
            public RequestContext Context { get; set; }
                
            /// <summary>
            /// Gets or sets the node to browse.
            /// </summary>
            /// <value>The node to browse.</value>
            public BrowseOperationHandle NodeToBrowse { get; set; }
            #endregion
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates a Boolean inexpensive test whether the nodeId is obviously invalid.
        /// </summary>
        /// <remarks>
        /// As BaseNodeManager expects that the node ids have been allocated from
        /// a central registry, it checks that the values are not null, but does <b>not</b> automatically
        /// reject all NodeIds with Namespace 0, because Namespace 0 has been reserved for OPC UA
        /// server and client functionality.
        /// Overriding this method make it possible to disable some Ids, but may impact OPC UA server
        /// and/or client functionality.
        /// </remarks>
        protected virtual Boolean IsNodeIdInvalid(NodeId nodeId)
        {
            // The checks read only the identifier and never the namespace index, so a NodeId that
            // looks valid in namespace 0 is accepted. Any IdType not listed here is treated as
            // valid.
            switch (nodeId.IdType)
            {
                case IdType.Numeric:    return ((UInt32)nodeId.Identifier == 0);
                case IdType.String:     return (string.IsNullOrEmpty((String)nodeId.Identifier));
                case IdType.Guid:       return ((Guid)nodeId.Identifier == Guid.Empty);
                case IdType.Opaque:     return ((Byte[])nodeId.Identifier == null || ((Byte[])nodeId.Identifier).Length == 0);
                default:                return false;
            }
        }

        /// <summary>
        /// Creates a Boolean inexpensive test whether the nodeId is obviously invalid.
        /// </summary>
        /// <remarks>
        /// As BaseNodeManager expects that the node ids have been allocated from
        /// a central registry, it checks that the values are not null, but does <b>not</b> automatically
        /// reject all NodeIds with Namespace 0, because Namespace 0 has been reserved for OPC UA
        /// server and client functionality.
        /// Overriding this method make it possible to disable some Ids, but may impact OPC UA server
        /// and/or client functionality.
        /// </remarks>
        protected virtual Boolean IsNodeIdInvalid(ExpandedNodeId nodeId)
        {
            // These are the same rules as the NodeId overload. The namespace URI and server index
            // are not checked.
            switch (nodeId.IdType)
            {
                case IdType.Numeric:    return ((UInt32)nodeId.Identifier == 0);
                case IdType.String:     return (string.IsNullOrEmpty((String)nodeId.Identifier));
                case IdType.Guid:       return ((Guid)nodeId.Identifier == Guid.Empty);
                case IdType.Opaque:     return ((Byte[])nodeId.Identifier == null || ((Byte[])nodeId.Identifier).Length == 0);
                default:                return false;
            }
        }

        /// <summary>
        /// Creates handle which links an OPC UA node in the server address space to a node in an internal data model.
        /// </summary>
        /// <param name="rootId">The root node id.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="syncLock">The sync lock.</param>
        /// <param name="mapper">The mapper.</param>
        /// <param name="minimumSamplingInterval">The minimum sampling interval.</param>
        /// <returns>The model handle.</returns>
        public ModelHandle LinkModelToNode(NodeId rootId, Object instance, Object syncLock, IModelMapper mapper, double minimumSamplingInterval)
        {
            // import the data object.
            const string traceModule = "BaseNodeManager.LinkModelToNode";
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> {0}(NodeId={1})", traceModule, rootId);
            }
            
            try
            {
                // find the mapper to use.
                if (mapper == null)
                {
                    // When no mapper is given, the model object is used as the mapper if it
                    // implements IModelMapper. Otherwise a default ModelMapper is created for this
                    // call.
                    mapper = instance as IModelMapper;

                    if (mapper == null)
                    {
                        mapper = new ModelMapper();
                    }
                }

                // get the model handle.
                ModelHandle handle = mapper.GetModelHandle(m_server.NamespaceUris, instance);

                // map the model to the browser name hierarchy.
                List<MappedNode> configured = new List<MappedNode>(handle.Mappings.Count);

                foreach (ModelMapping mapping in handle.Mappings)
                {
                    // look up the nodeid.
                    NodeId nodeId = rootId;

                    // don't translate if not needed.
                    if (mapping.BrowsePath != null && mapping.BrowsePath.Length > 0)
                    {
                        // create relative path.
                        RelativePath relativePath = new RelativePath();

                        foreach (var name in mapping.BrowsePath)
                        {
                            // all paths must be hierarchical.
                            relativePath.Elements.Add(
                                new RelativePathElement()
                                {
                                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences, 
                                    IsInverse = false, 
                                    IncludeSubtypes = true, 
                                    TargetName = name 
                                }
                                );
                        }

                        // translate the path.
                        BrowsePathResult result = new BrowsePathResult();
                        
                        // The lookup runs with the server's default request context, which is not
                        // the caller's context. A path that cannot be resolved leaves nodeId null,
                        // and the mapping is then skipped: it gets no NodeId, no configuration and
                        // no entry in the handle's list.
                        StatusCode error = Translate(m_server.DefaultRequestContext, rootId, relativePath, 0, result);

                        // From this point a null nodeId means the path did not resolve. Only the
                        // first target counts, and it counts only when it is a local NodeId; a
                        // match in another server is treated as no match.
                        nodeId = null;

                        if (StatusCode.IsGood(error))
                        {
                            if (StatusCode.IsGood(result.StatusCode))
                            {
                                if (result.Targets.Count > 0)
                                {
                                    if (!result.Targets[0].TargetId.IsAbsolute)
                                    {
                                        nodeId = (NodeId)result.Targets[0].TargetId;
                                    }
                                }
                            }
                        }
                    }

                    // update the instance id and status code.
                    if (nodeId != null)
                    {
                        mapping.NodeId = nodeId;
                        mapping.StatusCode = (nodeId == null) ? StatusCodes.BadNodeIdInvalid : StatusCodes.Good;

                        // value mappings set the minimum sampling interval of the node.
                        if (mapping.AttributeId == Attributes.Value)
                        {
                            NodeAttributeHandle nodeHandle = null;

                            // This context has no session or user, so the sampling interval below
                            // is written as the server.
                            RequestContext context = new RequestContext(m_server, null, null, ServiceType.Write);

                            if (StatusCode.IsGood(GetNodeHandle(context, nodeId, Attributes.MinimumSamplingInterval, out nodeHandle)))
                            {
                                // The result of the write is not checked, so a failed write does
                                // not stop the mapping from being linked.
                                Write(context, nodeHandle, null, new DataValue() { WrappedValue = new Variant(minimumSamplingInterval) });
                            }
                        }

                        // record the configuration.
                        MappedNode node = new MappedNode()
                        {
                            Lock = (syncLock == null) ? instance : syncLock,
                            Mapper = mapper,
                            Mapping = mapping
                        };

                        lock (m_lock)
                        {
                            NodeAttributeConfiguration configuration = new NodeAttributeConfiguration() 
                            {
                                HandleType = NodeHandleType.InternalPolled,
                                HandleData = node,
                            };
                            
                            Node target = null;
                            
                            // The node is attached only if it is already in memory. If the node is
                            // imported later, this configuration keeps a null Node.
                            if (m_nodes.TryGetValue(nodeId, out target))
                            {
                                configuration.Node = target;
                            }
                            
                            // This key replaces any earlier configuration for the same node and
                            // attribute, even one that came from a different model.
                            m_configuredNodes[new NodeAttributeId(nodeId, mapping.AttributeId)] = configuration;
                            
                            if (mapping.Instance is ConditionModel)
                            {
                                ConditionModel condition = (ConditionModel)mapping.Instance;

                                // Method handlers are filled in only where they are still null, so
                                // a handler the model already set is kept.
                                if (condition.ConditionMethods == null)
                                {
                                    condition.ConditionMethods = this;
                                }

                                AcknowledgeableConditionModel acknowledgeable = mapping.Instance as AcknowledgeableConditionModel;

                                if (acknowledgeable != null)
                                {
                                    if (acknowledgeable.ConditionMethods == null)
                                    {
                                        acknowledgeable.ConditionMethods = this;
                                    }
                                }

                                AlarmConditionModel alarm = mapping.Instance as AlarmConditionModel;

                                if (alarm != null)
                                {
                                    if (alarm.ShelvingState != null)
                                    {
                                        if (alarm.ShelvingState.ShelvedStateMachineMethods == null)
                                        {
                                            alarm.ShelvingState.ShelvedStateMachineMethods = this;
                                            // UserData is set only in the same step that installs
                                            // this manager as the shelving handler. The alarm is
                                            // stored there so it can be found again from the
                                            // shelving state.
                                            alarm.ShelvingState.UserData = alarm;
                                        }
                                    }
                                }

                                // The condition table is created on first use. Until a
                                // ConditionModel is linked it stays null, which is why
                                // UnlinkModelFromNode checks it for null.
                                if (m_conditions == null)
                                {
                                    m_conditions = new Dictionary<NodeId, MappedNode>();
                                }

                                // The key is the condition's own NodeId, which is separate from
                                // the mapping's NodeId. UnlinkModelFromNode removes entries by the
                                // mapping's NodeId.
                                m_conditions[condition.NodeId] = node;
                            }
                        }
                        
                        configured.Add(node);
                    }
                }    
                
                // store configured items.
                handle.UserData = configured;
                
                // set user data.
                SetNodeUserData(rootId, instance);
                
                // return handle.
                return handle;
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= {0}()", traceModule);
                }      
            }
        }
        
        /// <summary>
        /// Unlinks the model from the node address space.
        /// </summary>
        /// <param name="rootId">The root id.</param>
        /// <param name="handle">The handle.</param>
        public void UnlinkModelFromNode(NodeId rootId, ModelHandle handle)
        {            
            const string traceModule = "BaseNodeManager.UnlinkModelFromNode";
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> {0}(NodeId={1})", traceModule, rootId);
            }
            
            try
            {
                // The handle must come from LinkModelToNode, because only that method puts a
                // List<MappedNode> into UserData. Any other UserData gives null here, and the loop
                // then throws.
                List<MappedNode> configured = handle.UserData as List<MappedNode>;

                foreach (MappedNode node in configured)
                {
                    // The lock is taken once for each entry, so other threads may run between
                    // removals and can see a partly unlinked model.
                    lock (m_lock)
                    {
                        // This removes whatever configuration now has this key, even one that a
                        // later link or SetNodeAttributeConfiguration put there.
                        m_configuredNodes.Remove(new NodeAttributeId(node.Mapping.NodeId, node.Mapping.AttributeId));

                        if (m_conditions != null)
                        {
                            m_conditions.Remove(node.Mapping.NodeId);
                        }
                    }
                }
            }
            finally
            {
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= {0}()", traceModule);
                }      
            }
        }
        
        
        /// <summary>
        /// Returns True if the target of the reference is in the view.
        /// </summary>
        /// <param name="context">The context to use when validating.</param>
        /// <param name="view">The view defining the filter conditions.</param>
        /// <param name="sourceHandle">Handle for the source of the reference being validated.</param>
        /// <param name="referenceTypeId">Type of the reference.</param>
        /// <param name="isInverse">if set to <c>true</c> if the reference is an inverse reference.</param>
        /// <param name="targetId">The target identifier.</param>
        /// <returns>
        /// 	<c>true</c> if the node is in the view; otherwise, <c>false</c>.
        /// </returns>
        public bool IsReferenceInView(RequestContext context, ViewHandle view, BrowseHandle sourceHandle, NodeId referenceTypeId, Boolean isInverse, ExpandedNodeId targetId)
        {
            // Every reference is reported as in the view, whatever view is given. Views do not
            // filter browsing in this manager.
            return true;
        }

        /// <summary>
        /// Checks if the permission meets the requested type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="node">The node.</param>
        /// <param name="type">The type.</param>
        /// <returns>True if the node has access permission to the scope.</returns>
        private bool HasAccess(RequestContext context, Node node, PermissionType type)
        {
            // A null node, or a node with no permissions when DefaultPermissions is also null,
            // grants access. A node's own permissions fully replace the defaults and are not
            // combined with them.
            if (node != null)
            {
                if (node.Permissions != null)
                {
                    return node.Permissions.HasAccess(type, context.ScopeIds, context.SecurityMode);
                }

                if (DefaultPermissions != null)
                {
                    return DefaultPermissions.HasAccess(type, context.ScopeIds, context.SecurityMode);
                }
            }

            return true;
        }

        /// <summary>
        /// When overridden determines if the context has access to the node.
        /// </summary>
        /// <param name="context">The context containing the routing and user identity information.</param>
        /// <param name="browseHandle">Handle assigned by the node manager during the transaction.</param>
        /// <returns>
        /// 	<c>true</c> if the context contains sufficient permissions to perform the operation.
        /// </returns>
        public virtual bool HasAccess(RequestContext context, BrowseHandle browseHandle)
        {
            Node target = browseHandle.UserData as Node;

            if (DisableAttributeReadAccessCheck)
            {
                return HasAccess(context, target, PermissionType.Read);
            }

            return HasAccess(context, target, PermissionType.Browse);
        }

        /// <summary>
        /// Determines if the user has the permission required to perform the method invokation on the specified object.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="methodHandle">The handle.</param>
        /// <returns>
        /// 	<c>true</c> if the user has the permission; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool HasAccess(RequestContext context, MethodHandle methodHandle)
        {
            // get the user node.
            Node target = methodHandle.UserData as Node;
            
            // get the object node.
            Node parent = null;

            // A method call must pass the Execute check on both the method node and the object
            // node it is called on. If there is no object node, that second check passes.
            BrowseHandle source = methodHandle.BrowseHandle;

            if (source != null)
            {
                parent = source.UserData as Node;
            }

            return (
                HasAccess(context, target, PermissionType.Execute) &&
                HasAccess(context, parent, PermissionType.Execute)
                );
        }

        /// <summary>
        /// Determines if the user has the permission required to read or write attributes from a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle.</param>
        /// <param name="accessMasks">The required access mask.</param>
        /// <returns>
        /// 	<c>true</c> if the user has the required permissions; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool HasAccess(RequestContext context, NodeAttributeHandle nodeHandle, UserAccessMask accessMasks)
        {
            // The node reached through the browse handle takes priority. The handle's own UserData
            // is used only when there is no browse handle.
            Node target = (nodeHandle.BrowseHandle != null) ? nodeHandle.BrowseHandle.UserData as Node : nodeHandle.UserData as Node;
            return HasAccess(context, target, (PermissionType)accessMasks);
        }

        /// <summary>
        /// Determines if the user has the permission required to read or write data history values from a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle.</param>
        /// <param name="accessMasks">The required access mask.</param>
        /// <returns>
        /// 	<c>true</c> if the user has the required permissions; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool HasAccess(RequestContext context, HistoryDataHandle nodeHandle, UserAccessMask accessMasks)
        {
            Node target = nodeHandle.UserData as Node;
            return HasAccess(context, target, (PermissionType)accessMasks);
        }

        /// <summary>
        /// Determines if the user has the permission required to read or write historical events from a node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeHandle">The handle.</param>
        /// <param name="accessMasks">The required access mask.</param>
        /// <returns>
        /// 	<c>true</c> if the user has the required permissions; otherwise, <c>false</c>.
        /// </returns>
        public virtual bool HasAccess(RequestContext context, HistoryEventHandle nodeHandle, UserAccessMask accessMasks)
        {
            Node target = nodeHandle.UserData as Node;
            return HasAccess(context, target, (PermissionType)accessMasks);
        }

        /// <summary>
        /// Imports the ua nodeset.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="resourcePath">The resource path.</param>
        public void ImportUaNodeset(Assembly assembly, String resourcePath)
        {
            if (String.IsNullOrEmpty(resourcePath))
            {
                throw new ArgumentNullException("resourcePath");
            }

            if (assembly == null)
            {
                // This gives the assembly that called this method. A wrapper method in another
                // assembly would make its own assembly the one searched.
                assembly = Assembly.GetCallingAssembly();
            }

            Stream stream = assembly.GetManifestResourceStream(resourcePath);

            // some compilers prepend the namespace onto the name.
            if (stream == null)
            {
                // The first name that ends with the path is used, with case ignored. If several
                // resources share that ending, which one is picked depends on the order of the
                // manifest.
                foreach (string name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith(resourcePath, StringComparison.OrdinalIgnoreCase))
                    {
                        stream = assembly.GetManifestResourceStream(name);
                        break;
                    }
                }

                if (stream == null)
                {
                    throw new ArgumentException("Path to resource does not exist: " + resourcePath, "resourcePath");
                }
            }

            // The stream belongs to this method and is disposed after the import, whether the
            // import succeeds or fails.
            using (stream)
            {
                ImportUaNodeset(stream);
            }
        }

        /// <summary>
        /// Imports the ua nodeset.
        /// </summary>
        /// <param name="file">The file.</param>
        public void ImportUaNodeset(FileInfo file)
        {
            if (file == null)
            {
                throw new ArgumentNullException("file");
            }

            // FileShare.ReadWrite lets the file be opened even while another process has it open
            // for writing.
            using (Stream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                ImportUaNodeset(stream);
            }
        }

        /// <summary>
        /// Imports the ua nodeset.
        /// </summary>
        /// <param name="istrm">The input stream.</param>
        public void ImportUaNodeset(Stream istrm)
        {
            if (istrm == null)
            {
                throw new ArgumentNullException("istrm");
            }

            UANodeSet nodeset = UANodeSet.Read(istrm);
            ImportUaNodeset(nodeset);
        }

        /// <summary>
        /// Imports the ua nodeset.
        /// </summary>
        /// <param name="nodeset">The nodeset.</param>
        public void ImportUaNodeset(UANodeSet nodeset)
        {
            if (nodeset == null)
            {
                throw new ArgumentNullException("nodeset");
            }

            MessageContext context = new MessageContext();

            context.NamespaceUris = m_server.NamespaceUris;
            context.ServerUris = m_server.MessageContext.ServerUris;
            context.Factory = m_server.MessageContext.Factory;

            // Each limit is raised to at least the given floor and never lowered below the
            // server's own setting, so a large nodeset can be decoded even when the server's
            // message limits are small. For example, a server MaxArrayLength of 1000 becomes 65536
            // here, while 100000 stays 100000.
            context.MaxArrayLength = Math.Max(m_server.MessageContext.MaxArrayLength, 65536);
            context.MaxByteStringLength = Math.Max(m_server.MessageContext.MaxByteStringLength, 1 << 24);
            context.MaxMessageSize = Math.Max(m_server.MessageContext.MaxMessageSize, 1 << 24);
            context.MaxStringLength = Math.Max(m_server.MessageContext.MaxStringLength, 1 << 24);

            // The namespace count is taken before the import so that every URI the nodeset appends
            // to the server table can be found afterwards by index, from this count to the new
            // end.
            Int32 startIndex = context.NamespaceUris.Count;

            List<Node> nodes = new List<Node>();

            // import nodeset.
            INodeAccessInfo permissions;
            
            // Nodes are only collected into the list here. They join the address space after the
            // namespace loop, through Import, so reverse references and type registration see the
            // final namespace table.
            nodeset.Import(context, nodes, this, out permissions);

            // set the default permissions.
            DefaultPermissions = permissions;

            // add new namespaces to server.
            for (Int32 ii = startIndex; ii < m_server.NamespaceUris.Count; ii++)
            {
                AddNamespaceUri(m_server.NamespaceUris[ii]);
            }

            // add nodes to address space.
            Import(nodes);
        }

        /// <summary>
        /// Imports the specified branch.
        /// </summary>
        /// <param name="nodes">The nodes being imported.</param>
        public void Import(List<Node> nodes)
        {
            lock (m_lock)
            {
                // add the nodes to the in-memory table.
                foreach (Node source in nodes)
                {
                    if (source != null)
                    {
                        // Nodes that are null or have a null NodeId are left out of the table but
                        // still go on to AddReverseReferences. A duplicate NodeId replaces the
                        // node already stored.
                        if (!NodeId.IsNull(source.NodeId))
                        {
                            m_nodes[source.NodeId] = source;
                        }
                    }
                }
            }

            // This runs outside m_lock because AddReverseReferences takes the lock itself, once
            // per step, and calls into the type manager and AfterAddReference.
            AddReverseReferences(Server.DefaultRequestContext, nodes);
        }
        
        /// <summary>
        /// Adds the reverse references.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodes">The nodes.</param>
        private void AddReverseReferences(RequestContext context, IList<Node> nodes)
        {
            foreach (Node source in nodes)
            {
                TypeNode typeNode = source as TypeNode;

                if (typeNode != null)
                {
                    // The type is registered even when it has no supertype, so root types are
                    // known to the type manager as well.
                    NodeId parentId = typeNode.SuperTypeId;

                    // record the type relationship in the server.
                    m_server.TypeManager.RegisterType(typeNode.NodeId, parentId);

                    // create the reverse reference.
                    if (!NodeId.IsNull(parentId))
                    {
                        // An inverse HasSubtype reference to the supertype is added, so the
                        // supertype gets a forward HasSubtype to this type.
                        ReferenceNode reference = new ReferenceNode()
                        {
                            ReferenceTypeId = ReferenceTypeIds.HasSubtype, 
                            IsInverse = true, 
                            TargetId = parentId
                        };

                        AddReverseReference(context, source, reference);
                    }
                }

                ReferenceTypeNode referenceTypeNode = source as ReferenceTypeNode;

                if (referenceTypeNode != null)
                {
                    // record the type relationship in the server.
                    m_server.TypeManager.RegisterReferenceType(referenceTypeNode.NodeId, referenceTypeNode.BrowseName);
                }
    
                ObjectNode node = source as ObjectNode;

                if (node != null)
                {
                    lock (m_lock)
                    {
                        // An encoding node is linked to its data type through its inverse
                        // HasEncoding reference. Without that reference, the encoding is not
                        // registered.
                        if (node.TypeDefinitionId == ObjectTypeIds.DataTypeEncodingType)
                        {
                            ReferenceNode encodingOf = node.FindSingleReference(ReferenceTypeIds.HasEncoding, true, 0);

                            if (encodingOf != null)
                            {
                                m_server.TypeManager.RegisterEncoding(node.NodeId, (NodeId)encodingOf.TargetId);
                            }
                        }
                    }
                }

                List<ReferenceNode> references = null;

                lock (m_lock)
                {
                    // The references are copied while the lock is held, so AddReverseReference can
                    // take the lock again on each one without holding it across the whole loop.
                    references = source.FindAllReferences();
                }

                foreach (ReferenceNode reference in references)
                {
                    AddReverseReference(context, source, reference);
                }
            }
        }

        /// <summary>
        /// Adds the reverse reference.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="source">The source.</param>
        /// <param name="reference">The reference.</param>
        private void AddReverseReference(RequestContext context, Node source, ReferenceNode reference)
        {
            // A target in another server cannot have a reverse reference stored here, so absolute
            // targets are skipped.
            if (reference.TargetId.IsAbsolute)
            {
                return;
            }

            NodeId targetId = (NodeId)reference.TargetId;

            // ignore self references.      
            if (targetId == source.NodeId)
            {
                return;
            }

            // notifiers should be mapped to events.
            if (Server.TypeManager.IsTypeOf(reference.ReferenceTypeId, ReferenceTypeIds.HasNotifier))
            {
                // Only an inverse notifier reference, where the target notifies for the source,
                // adds the target as a notifier of the source.
                if (reference.IsInverse)
                {
                    AddNotifier(source.NodeId, new NodeId[] { (NodeId)reference.TargetId });
                }
            }

            // the reverse reference is added to the target if it is held in memory,
            // otherwise it is recorded in the cross references table.
            Node target = null;

            try
            {
                lock (m_lock)
                {
                    if (m_nodes.TryGetValue(targetId, out target))
                    {
                        // The reference stored on the target points the opposite way. For example,
                        // a forward HasComponent from A to B becomes an inverse HasComponent on B
                        // that points to A.
                        target.AddReference(reference.ReferenceTypeId, !reference.IsInverse, source.NodeId, false);
                        return;
                    }
                }
            }
            finally
            {
                // AfterAddReference runs in the finally block, after the lock is released, so
                // overrides can do work without holding m_lock.
                if (target != null)
                {
                    AfterAddReference(context, target, reference.ReferenceTypeId, !reference.IsInverse, source.NodeId);
                }
            }

            BrowseHandle nodeHandle = null;

            // When the target is not in memory, the reference is recorded as an incoming reference
            // for the source's browse handle. If no handle can be found, the reference is dropped.
            if (StatusCode.IsGood(GetBrowseHandle(m_server.DefaultRequestContext, null, source.NodeId, out nodeHandle)))
            {
                m_crossReferences.AddIncomingReferences(nodeHandle, new ReferenceNode[] { reference });
            }
        }
        
        /// <summary>
        /// Sets the method dispatcher.
        /// </summary>
        /// <param name="methodId">The method id.</param>
        /// <param name="dispatcher">The dispatcher.</param>
        public void SetMethodDispatcher(NodeId methodId, IMethodDispatcher dispatcher)
        {
            // validate inputs.
            if (NodeId.IsNull(methodId))
            {
                throw new ArgumentNullException("methodId");
            }

            // store dispatcher for runtime access.
            lock (m_lock)
            {
                // Passing a null dispatcher removes the dispatcher for that method.
                if (dispatcher == null)
                {
                    m_methodDispatchers.Remove(methodId);
                    return;
                }

                m_methodDispatchers[methodId] = dispatcher;
            }
        }

        /// <summary>
        /// Sets the node permissions.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="recursive">if set to <c>true</c> [recursive].</param>
        public void SetNodePermissions(NodeId nodeId, INodeAccessInfo permissions, bool recursive)
        {
            lock (m_lock)
            {
                // FindInMemoryNode locks m_lock again, which is allowed because Monitor locks are
                // re-entrant on the same thread.
                Node target = FindInMemoryNode(nodeId);

                if (target != null)
                {
                    target.Permissions = permissions;

                    if (recursive)
                    {
                        // The dictionary keeps track of nodes already visited, so a cycle in the
                        // hierarchy does not cause endless recursion. The target itself is
                        // assigned before this and is only reached again through a cycle.
                        Dictionary<NodeId, Node> children = new Dictionary<NodeId, Node>();
                        CollectChildren(target, children);

                        foreach (Node child in children.Values)
                        {
                            // Every descendant gets the same permissions object, not a copy, so
                            // changes to that object apply to all of them.
                            child.Permissions = permissions;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Sets the node permissions.
        /// </summary>
        /// <param name="parentId">The parent id.</param>
        /// <param name="browseName">Name of the browse.</param>
        /// <param name="permissions">The permissions.</param>
        public void SetNodePermissions(NodeId parentId, QualifiedName browseName, INodeAccessInfo permissions)
        {
            lock (m_lock)
            {
                QualifiedName[] browseNames = new QualifiedName[1];
                browseNames[0] = browseName;
                Node target = FindInMemoryNode(parentId, ReferenceTypeIds.HierarchicalReferences, false, browseNames);

                if (target != null)
                {
                    target.Permissions = permissions;
                }
            }
        }

        /// <summary>
        /// Gets the node permissions.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <returns>The permissions.</returns>
        public INodeAccessInfo GetNodePermission(NodeId nodeId)
        {
            lock (m_lock)
            {
                Node target = FindInMemoryNode(nodeId);

                if (target != null)
                {
                    return target.Permissions;
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the children.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="children">The children.</param>
        private void CollectChildren(Node parent, Dictionary<NodeId, Node> children)
        {
            // Only forward hierarchical references and their subtypes are followed. Children that
            // are not in memory are skipped, and so are their descendants.
            List<ReferenceNode> references = parent.FindReferences(
                ReferenceTypeIds.HierarchicalReferences, 
                false, 
                true, 
                Server.TypeManager);

            foreach (ReferenceNode reference in references)
            {
                if (!reference.TargetId.IsAbsolute)
                {
                    NodeId child = (NodeId)reference.TargetId;

                    if (!children.ContainsKey(child))
                    {
                        Node childNode = FindInMemoryNode(child);

                        if (childNode != null)
                        {
                            children.Add(child, childNode);
                            CollectChildren(childNode, children);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Gets the node user data.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <returns>The node user data.</returns>
        public object GetNodeUserData(NodeId nodeId)
        {
            Node node = FindInMemoryNode(nodeId);
            
            if (node != null)
            {
                return node.UserData;
            }

            return null;
        }

        /// <summary>
        /// Sets the node user data.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="userData">The user data.</param>
        public void SetNodeUserData(NodeId nodeId, Object userData)
        {
            Node node = FindInMemoryNode(nodeId);
            
            if (node != null)
            {
                node.UserData = userData;
            }
        }

        /// <summary>
        /// Sets the child user data.
        /// </summary>
        /// <param name="parentId">The parent id.</param>
        /// <param name="browseName">Name of the browse.</param>
        /// <param name="userData">The user data.</param>
        public void SetChildUserData(NodeId parentId, QualifiedName browseName, Object userData)
        {
            // find child node.
            QualifiedName[] browsePath = new QualifiedName[] { browseName };
            // This search follows HasChild, while the matching permission and variable methods
            // follow HierarchicalReferences. Children reached only through Organizes are not found
            // here.
            Node target = FindInMemoryNode(parentId, ReferenceTypeIds.HasChild, false, browsePath);

            if (target != null)
            {
                target.UserData = userData;
            }
        }

        /// <summary>
        /// Sets the variable configuration.
        /// </summary>
        /// <param name="parentId">The parent id.</param>
        /// <param name="browseName">Name of the browse.</param>
        /// <param name="handleType">Type of the handle.</param>
        /// <param name="handleData">The handle data.</param>
        /// <returns>The variable node.</returns>
        public VariableNode SetVariableConfiguration(NodeId parentId, QualifiedName browseName, UInt32 handleType, Object handleData)
        {            
            // find child node.
            QualifiedName[] browsePath = new QualifiedName[] { browseName };
            VariableNode target = FindInMemoryNode(parentId, ReferenceTypeIds.HierarchicalReferences, false, browsePath) as VariableNode;

            // set configuration.
            if (target != null)
            {
                SetNodeAttributeConfiguration(target.NodeId, Attributes.Value, handleType, handleData);
            }
            
            return target;
        }

        /// <summary>
        /// Sets the variable configuration.
        /// </summary>
        /// <param name="variableId">The variable id.</param>
        /// <param name="handleType">Type of the handle.</param>
        /// <param name="handleData">The handle data.</param>
        public void SetVariableConfiguration(NodeId variableId, UInt32 handleType, Object handleData)
        {            
            // set configuration.
            SetNodeAttributeConfiguration(variableId, Attributes.Value, handleType, handleData);
        }

        /// <summary>
        /// Sets the variable default value.
        /// </summary>
        /// <param name="parentId">The parent id.</param>
        /// <param name="browseName">Name of the browse.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if successful.</returns>
        public bool SetVariableDefaultValue(NodeId parentId, QualifiedName browseName, Variant value)
        {            
            // find child node.
            QualifiedName[] browsePath = new QualifiedName[] { browseName };
            VariableNode node = FindInMemoryNode(parentId, ReferenceTypeIds.HierarchicalReferences, false, browsePath) as VariableNode;

            // set default.
            if (node == null)
            {
                return false;
            }

            // The value is written under InMemoryNodeLock and not m_lock. Readers of the value
            // must use that same lock to see a consistent write.
            lock (InMemoryNodeLock)
            {
                node.Value = value;
            }

            return true;
        }

        /// <summary>
        /// Sets the variable default value.
        /// </summary>
        /// <param name="variableId">The variable id.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if successful.</returns>
        public bool SetVariableDefaultValue(NodeId variableId, Variant value)
        {
            VariableNode node = FindInMemoryNode(variableId) as VariableNode;

            // set default.
            if (node == null)
            {
                return false;
            }

            lock (InMemoryNodeLock)
            {
                node.Value = value;
            }

            return true;
        }

        /// <summary>
        /// Sets the node attribute configuration.
        /// </summary>
        /// <param name="nodeId">The node id.</param>
        /// <param name="attributeId">The attribute id.</param>
        /// <param name="handleType">Type of the handle.</param>
        /// <param name="handleData">The handle data.</param>
        public void SetNodeAttributeConfiguration(NodeId nodeId, UInt32 attributeId, UInt32 handleType, Object handleData)
        {
            lock (m_lock)
            {
                // find node/attribute id combination.
                NodeAttributeId key = new NodeAttributeId(nodeId, attributeId);
                NodeAttributeConfiguration o = null;

                // search existing attributes
                if (!m_configuredNodes.TryGetValue(key, out o))
                {
                    // The configuration is created if it does not exist yet, and an existing one
                    // is updated in place. Any Node already attached to it stays until a node is
                    // found below.
                    m_configuredNodes[key] = o = new NodeAttributeConfiguration();
                }

                // save handle.
                o.HandleType = handleType;
                o.HandleData = handleData;

                // look for concrete node.
                Node target = null;
                
                // set node.
                if (m_nodes.TryGetValue(nodeId, out target))
                {
                    o.Node = target;
                }
            }
        }
        
        /// <summary>
        /// Finds the specified in memory node.
        /// </summary>
        /// <param name="sourceId">The numeric id.</param>
        /// <param name="referenceTypeId">The reference type id.</param>
        /// <param name="isInverse">if set to <c>true</c> [is inverse].</param>
        /// <param name="namespaceUris">The namespace uris.</param>
        /// <param name="browsePath">The browse path.</param>
        /// <returns></returns>
        public Node FindInMemoryNode(NodeId sourceId, NodeId referenceTypeId, bool isInverse, StringTable namespaceUris, String browsePath)
        {
            // A null result means the path could not be converted, for example because a namespace
            // is unknown. This is returned as null, not thrown.
            QualifiedName[] browseNames = AbsoluteName.ToQualifiedNames(browsePath, namespaceUris, Server.NamespaceUris);

            if (browseNames == null)
            {
                return null;
            }

            return FindInMemoryNode(sourceId, referenceTypeId, isInverse, browseNames);
        }

        /// <summary>
        /// Finds the specified in memory node.
        /// </summary>
        /// <param name="sourceId">The numeric id.</param>
        /// <param name="referenceTypeId">The reference type id.</param>
        /// <param name="isInverse">if set to <c>true</c> [is inverse].</param>
        /// <param name="browseNames">The browse names.</param>
        /// <returns></returns>
        public Node FindInMemoryNode(NodeId sourceId, NodeId referenceTypeId, bool isInverse, params AbsoluteName[] browseNames)
        {
            QualifiedName[] qnames = AbsoluteName.ToQualifiedNames(browseNames, Server.NamespaceUris);

            if (qnames == null)
            {
                return null;
            }

            return FindInMemoryNode(sourceId, referenceTypeId, isInverse, qnames);
        }

        /// <summary>
        /// Finds the specified in memory node.
        /// </summary>
        /// <param name="sourceId">The numeric id.</param>
        /// <param name="referenceTypeId">The reference type id.</param>
        /// <param name="isInverse">if set to <c>true</c> [is inverse].</param>
        /// <param name="browseNames">The browse names.</param>
        /// <returns></returns>
        public Node FindInMemoryNode(NodeId sourceId, NodeId referenceTypeId, bool isInverse, params QualifiedName[] browseNames)
        {
            Node target = null;

            lock (m_lock)
            {
                // Each browse name is one step along the path, starting from sourceId. An empty
                // path returns null and does not return the source.
                for (int ii = 0; ii < browseNames.Length; ii++)
                {
                    Node source = null;

                    if (!m_nodes.TryGetValue(sourceId, out source))
                    {
                        return null;
                    }
            
                    target = FindInMemoryNode(source, referenceTypeId, isInverse, browseNames[ii]);
                
                    if (target == null)
                    {
                        return null;
                    }

                    // The next step starts from the node just matched, so the whole path must stay
                    // among nodes held in memory.
                    sourceId = target.NodeId;
                }
            }

            return target;
        }

        /// <summary>
        /// Finds the specified in memory node.
        /// </summary>
        private Node FindInMemoryNode(Node source, NodeId referenceTypeId, bool isInverse, QualifiedName targetName)
        {
            lock (m_lock)
            {
                // A null reference type means any hierarchical reference.
                if (referenceTypeId == null)
                {
                    referenceTypeId = ReferenceTypeIds.HierarchicalReferences;
                }

                List<ReferenceNode> references = source.FindReferences(
                    referenceTypeId,
                    isInverse,
                    true,
                    Server.TypeManager);

                foreach (ReferenceNode reference in references)
                {
                    if (!reference.TargetId.IsAbsolute)
                    {
                        Node target = null;

                        if (m_nodes.TryGetValue((NodeId)reference.TargetId, out target))
                        {
                            // The first match wins. If several children share the browse name, the
                            // order of the references decides which one is returned.
                            if (target.BrowseName == targetName)
                            {
                                return target;
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Finds the specified in memory node.
        /// </summary>
        public Node FindInMemoryNode(NodeId nodeId)
        {
            lock (m_lock)
            {
                Node target = null;

                if (m_nodes.TryGetValue(nodeId, out target))
                {
                    return target;
                }

                return null;
            }
        }
        #endregion
    }
}
