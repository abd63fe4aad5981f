/*
 * Gives code inside the server a blocking client over the server's own node managers. It resolves
 * nodes through m_server.RootNodeManager, hands each operation to the manager that owns the node
 * (node, IO, method or event manager), and waits until completion callbacks have filled the
 * results. Read, Write, Call and the monitored-item operations open one transaction per manager,
 * post every operation, finish the transactions and then wait on an AsyncRequestData object. That
 * object's OperationCount is counted down by local failures and by callbacks alike. The metadata,
 * path and value helpers are built on Read, Browse and Translate. Monitored items created here are
 * kept in m_monitoredItems under m_lock, so that modify, delete and SetMonitoringMode can find
 * them by id.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    public class ServerInternalClient
    {
        #region Constructors
        /// <summary>
        /// Created per server. Monitored items that this instance creates are tracked in
        /// m_monitoredItems, and queue sizes are capped by the application's subscription limits.
        /// </summary>
        public ServerInternalClient(ServerManager server)
        {
            // m_server is the source of everything this class needs from the server:
            // RootNodeManager for every lookup, NextUniqueId for new monitored items,
            // RunInThreadPool for notifications and DefaultRequestContext for publishing.
            m_server = server;
            m_monitoredItems = new Dictionary<uint, MonitoringData>();
            // The limits are taken once, here, from server.Application. They are read again only
            // when full data or event monitored items are created, to size their local queues.
            m_limits = new SubscriptionLimits(server.Application);
        }
        #endregion

        #region Public Methods
        /// <remarks />
        public NodeMetadata GetNodeMetadata(
            RequestContext context,
            NodeId nodeId,
            NodeMetadataMask fieldsToReturn,
            NodeClass nodeClassFilter)
        {
            // get the browse handle.
            BrowseHandle browseHandle = null;

            // This overload only resolves the NodeId to a browse handle. The handle overload below
            // does the reads, so both entry points get the same access check, node class filter
            // and advanced-manager shortcut.
            StatusCode error = m_server.RootNodeManager.GetBrowseHandle(
                context,
                null,
                nodeId,
                out browseHandle);

            if (StatusCode.IsBad(error))
            {
                // An unresolvable node gives null. The handle overload also returns null for no
                // access and for a filter mismatch, so a caller cannot tell these cases apart from
                // the return value.
                return null;
            }

            // return the metadata.
            return GetNodeMetadata(
                context,
                browseHandle,
                fieldsToReturn,
                nodeClassFilter);
        }

        /// <remarks />
        public NodeMetadata GetNodeMetadata(
            RequestContext context,
            NodeAttributeHandle nodeHandle,
            NodeMetadataMask fieldsToReturn,
            NodeClass nodeClassFilter)
        {
            // A handle that already carries its BrowseHandle skips the lookup through the root
            // node manager. Only a handle without one costs the extra GetBrowseHandle call below.
            BrowseHandle browseHandle = nodeHandle.BrowseHandle;

            // get the browse handle.
            if (browseHandle == null)
            {
                // The fallback lookup uses the handle's NodeId without a view, as the NodeId
                // overload does. A bad status ends the call with null.
                StatusCode error = m_server.RootNodeManager.GetBrowseHandle(
                    context,
                    null,
                    nodeHandle.NodeId,
                    out browseHandle);

                if (StatusCode.IsBad(error))
                {
                    return null;
                }
            }

            // return the metadata.
            return GetNodeMetadata(
                context,
                browseHandle,
                fieldsToReturn,
                nodeClassFilter);
        }

        /// <remarks />
        public NodeMetadata GetNodeMetadata(
            RequestContext context,
            BrowseHandle browseHandle,
            NodeMetadataMask fieldsToReturn,
            NodeClass nodeClassFilter)
        {
            // allow node manager to do the work internally.
            if (browseHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                // The node manager's own implementation is used only when it advertises support
                // through SupportedMethods.
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.GetNodeMetadata) != 0)
                {
                    // The advanced manager's answer is returned as it is. The user access check
                    // and node class filter below are then not applied by this method, so a
                    // manager that advertises this method must handle them itself if it needs
                    // them.
                    return advancedNodeManager.GetNodeMetadata(context, browseHandle, fieldsToReturn, nodeClassFilter);
                }
            }

            // check user access.
            if (browseHandle.UserAccessManager != null)
            {
                // Access is checked only when the handle has a UserAccessManager. Without one, the
                // method goes straight on to build and read the attribute list.
                if (!browseHandle.UserAccessManager.HasAccess(context, browseHandle))
                {
                    return null;
                }
            }

            // build a list of attributes to read.
            NodeId nodeId = browseHandle.NodeId;

            // Only the attributes implied by fieldsToReturn and nodeClassFilter are added. For
            // example, a mask with just BrowseName and a zero filter gives a one-element list and
            // a single read.
            List<ReadValueId> attributesToRead = new List<ReadValueId>();

            // The node class is read whenever a filter is given, even if the caller did not ask
            // for it. The filter check below needs it.
            if (nodeClassFilter != 0 || (fieldsToReturn & NodeMetadataMask.NodeClass) != 0)
            {
                attributesToRead.Add(new ReadValueId()
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.NodeClass
                });
            }

            if ((fieldsToReturn & NodeMetadataMask.BrowseName) != 0)
            {
                attributesToRead.Add(new ReadValueId()
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.BrowseName
                });
            }

            if ((fieldsToReturn & NodeMetadataMask.DisplayName) != 0)
            {
                attributesToRead.Add(new ReadValueId()
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.DisplayName
                });
            }

            // One DataType bit in the mask adds three reads, DataType, ValueRank and
            // ArrayDimensions, because the metadata object carries all three together.
            if ((fieldsToReturn & NodeMetadataMask.DataType) != 0)
            {
                attributesToRead.Add(new ReadValueId()
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.DataType
                });

                attributesToRead.Add(new ReadValueId()
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.ValueRank
                });

                attributesToRead.Add(new ReadValueId()
                {
                    NodeId = nodeId,
                    AttributeId = Attributes.ArrayDimensions
                });
            }

            // read the attributes.
            List<DataValue> results = Read(context, TimestampsToReturn.Neither, attributesToRead);

            // copy results to metadata object.
            NodeMetadata metadata = new NodeMetadata();

            // Results come back in the same order as attributesToRead, so each value is matched to
            // its attribute by index.
            for (int ii = 0; ii < results.Count; ii++)
            {
                // Attributes that were not requested never appear in results, so their metadata
                // fields keep the defaults of a new NodeMetadata.
                switch (attributesToRead[ii].AttributeId)
                {
                    // The fallback of 0 is used when no int value is available. 0 combined with
                    // any filter by bitwise AND is 0, so a node whose class could not be read is
                    // rejected whenever a filter is given.
                    case Attributes.NodeClass: { metadata.NodeClass = (NodeClass)results[ii].GetValue<int>(0); break; }
                    case Attributes.BrowseName: { metadata.BrowseName = results[ii].GetValue<QualifiedName>(null); break; }
                    case Attributes.DisplayName: { metadata.DisplayName = results[ii].GetValue<LocalizedText>(null); break; }
                    case Attributes.DataType: { metadata.DataTypeId = results[ii].GetValue<NodeId>(null); break; }
                    // A missing ValueRank defaults to -1.
                    case Attributes.ValueRank: { metadata.ValueRank = results[ii].GetValue<int>(-1); break; }
                    case Attributes.ArrayDimensions: { metadata.ArrayDimensions = results[ii].GetValue<uint[]>(null); break; }
                }
            }

            // check for match without reading type definition.
            if (nodeClassFilter != 0)
            {
                // The filter is a bit mask: the node passes if its NodeClass shares any bit with
                // it. For example, a filter that combines Object and Variable accepts a Variable
                // node and rejects a Method node.
                if ((metadata.NodeClass & nodeClassFilter) == 0)
                {
                    return null;
                }
            }

            // read type definition.
            if ((fieldsToReturn & NodeMetadataMask.TypeDefinition) != 0)
            {
                // build browse description.
                BrowseDescription nodeToBrowse = new BrowseDescription()
                {
                    NodeId = nodeId,
                    BrowseDirection = BrowseDirection.Forward,
                    ReferenceTypeId = ReferenceTypeIds.HasTypeDefinition,
                    IncludeSubtypes = false,
                    ResultMask = 0,
                    NodeClassMask = 0
                };

                // HasTypeDefinition targets are collected here. Only the first is copied into the
                // metadata.
                List<ReferenceDescription> references = new List<ReferenceDescription>();

                // browse the node.
                ContinuationPoint continuationPoint;

                // A null node manager makes Browse use the manager found for nodeId. The 0 is
                // stored as MaxReferencesPerNode in the continuation point Browse creates.
                StatusCode error = Browse(
                    context,
                    null,
                    0,
                    nodeToBrowse,
                    null,
                    references,
                    out continuationPoint);

                // A failed browse leaves TypeDefinitionId unset, but the metadata already filled
                // above is still returned.
                if (error.IsGood())
                {
                    // release the continuation point.
                    if (continuationPoint != null)
                    {
                        // Only the first page of references is used, so any continuation point is
                        // released at once instead of being followed with BrowseNext.
                        ReleaseContinuationPoint(context, continuationPoint);
                    }

                    // copy results to metadata object.
                    if (references.Count > 0)
                    {
                        // ToNodeId with the context's namespace table turns the ExpandedNodeId
                        // target into a NodeId for the metadata.
                        metadata.TypeDefinitionId = references[0].NodeId.ToNodeId(context.NamespaceUris);
                    }
                }
            }

            // return results.
            return metadata;
        }

        /// <summary>
        /// Builds a ReferenceDescription for one target and fills in its metadata from
        /// GetNodeMetadata when the masks ask for it. resultMask is cast straight to
        /// NodeMetadataMask and nodeClassMask straight to NodeClass, so callers must use bit
        /// layouts that match those types.
        /// </summary>
        public ReferenceDescription GetReferenceDescription(
            RequestContext context,
            ExpandedNodeId nodeId,
            NodeId referenceTypeId,
            bool isForward,
            uint resultMask,
            uint nodeClassMask)
        {
            // The reference carries the three input values in every case, even when the metadata
            // lookup below returns nothing or is skipped.
            ReferenceDescription reference = new ReferenceDescription()
            {
                ReferenceTypeId = referenceTypeId,
                IsForward = isForward,
                NodeId = nodeId
            };

            // do not update absolute references or no attributes were specified.
            if (nodeId.IsAbsolute)
            {
                return reference;
            }

            // need to fetch some metadata (node class, browse name, display name or type definition).
            if (nodeClassMask != 0 || (resultMask & 60u) != 0)
            {
                // nodeClassMask also acts as the node class filter. A target whose class does not
                // match gives null metadata, and the reference then goes back without node class,
                // names or type definition.
                NodeMetadata metadata = GetNodeMetadata(context, (NodeId)nodeId, (NodeMetadataMask)resultMask, (NodeClass)nodeClassMask);

                // A null result, meaning no access or a node class filter mismatch, leaves the
                // reference without metadata. The reference is still returned.
                if (metadata != null)
                {
                    reference.NodeClass = metadata.NodeClass;
                    reference.BrowseName = metadata.BrowseName;
                    reference.DisplayName = metadata.DisplayName;
                    reference.TypeDefinition = metadata.TypeDefinitionId;
                }
            }

            // return the reference.
            return reference;
        }

        /// <summary>
        /// Builds a typed Node for nodeId from one Read of its attributes. It then fills in the
        /// type definition, the modelling rule and the supertype with single-reference browses.
        /// Returns null when the node cannot be resolved, access is denied, the class does not
        /// match expectedNodeClass, or the class is not one of the eight handled below.
        /// </summary>
        public Node GetNodeAttributes(
            RequestContext context,
            NodeId nodeId,
            NodeClass expectedNodeClass)
        {
            // get the browse handle.
            BrowseHandle browseHandle = null;

            StatusCode error = m_server.RootNodeManager.GetBrowseHandle(
                context,
                null,
                nodeId,
                out browseHandle);

            if (StatusCode.IsBad(error))
            {
                return null;
            }

            // check user access.
            if (browseHandle.UserAccessManager != null)
            {
                // Unlike GetNodeMetadata, the access check here runs before the advanced node
                // manager is offered the call. The manager's GetNodeAttributes is therefore
                // reached only by callers that pass the check.
                if (!browseHandle.UserAccessManager.HasAccess(context, browseHandle))
                {
                    return null;
                }
            }

            // allow node manager to do the work internally.
            if (browseHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.GetNodeAttributes) != 0)
                {
                    return advancedNodeManager.GetNodeAttributes(context, browseHandle, expectedNodeClass);
                }
            }

            // build list of attributes to read.
            List<ReadValueId> attributesToRead = new List<ReadValueId>();

            // NodeClass goes first so that values[0] is the node class. The copy loop below relies
            // on that and starts at index 1.
            attributesToRead.Add(new ReadValueId()
            {
                NodeId = nodeId,
                AttributeId = Attributes.NodeClass
            });

            // Every attribute from NodeId up to, but not including, UserExecutable is read.
            // NodeClass is skipped because it is already at index 0, and Value is also skipped.
            for (uint ii = Attributes.NodeId; ii < Attributes.UserExecutable; ii++)
            {
                // Every other id in the range is requested whether or not this node class has it.
                // Values that come back with a bad status are dropped by the check in the copy
                // loop.
                switch (ii)
                {
                    case Attributes.NodeClass: { continue; }
                    case Attributes.Value: { continue; }
                }

                // build read value.
                attributesToRead.Add(new ReadValueId()
                {
                    NodeId = nodeId,
                    AttributeId = ii
                });
            }

            // Read returns one entry per request, in request order, so values[ii] belongs to
            // attributesToRead[ii].
            List<DataValue> values = Read(context, TimestampsToReturn.Neither, attributesToRead);

            // check node class.
            NodeClass nodeClass = values[0].GetValue<NodeClass>(0);

            // expectedNodeClass works as a bit mask, like the filter in GetNodeMetadata. A value
            // of 0 accepts any class.
            if (expectedNodeClass != 0)
            {
                if ((nodeClass & expectedNodeClass) == 0)
                {
                    return null;
                }
            }

            // create the node object.
            Node node = null;

            // The concrete type chosen here decides whether the InstanceNode branch, the TypeNode
            // branch or neither runs further down.
            switch (nodeClass)
            {
                case NodeClass.Object: { node = new ObjectNode(); break; }
                case NodeClass.Variable: { node = new VariableNode(); break; }
                case NodeClass.Method: { node = new MethodNode(); break; }
                case NodeClass.View: { node = new ViewNode(); break; }
                case NodeClass.ObjectType: { node = new ObjectTypeNode(); break; }
                case NodeClass.VariableType: { node = new VariableTypeNode(); break; }
                case NodeClass.DataType: { node = new DataTypeNode(); break; }
                case NodeClass.ReferenceType: { node = new ReferenceTypeNode(); break; }
                // An unknown node class gives null rather than a partly filled node.
                default: { return null; }
            }

            // assign node class.
            node.NodeClass = nodeClass;

            // update the attributes with current values.
            for (int ii = 1; ii < attributesToRead.Count; ii++)
            {
                // Only values read with a good status are copied. Any other attribute keeps the
                // default of the newly created node.
                if (values[ii].StatusCode.IsGood())
                {
                    // The AttributeId of the request selects what Node.Write sets, and the raw
                    // Variant value is passed through.
                    node.Write(attributesToRead[ii].AttributeId, values[ii].Value);
                }
            }

            // browse references.
            BrowseDescription nodeToBrowse = new BrowseDescription()
            {
                NodeId = nodeId,
                BrowseDirection = BrowseDirection.Forward,
                IncludeSubtypes = false,
                ResultMask = 0,
                NodeClassMask = 0
            };

            // One continuation point variable and one reference list variable are reused by up to
            // three browses below. references gets a new list before each browse, so results from
            // one browse never mix with the next.
            ContinuationPoint cp = null;
            List<ReferenceDescription> references = null;

            // The same BrowseDescription is reused for each follow-up browse; only ReferenceTypeId
            // and the direction change.
            InstanceNode instance = node as InstanceNode;

            // Only nodes whose type derives from InstanceNode get the type definition and
            // modelling rule browses.
            if (instance != null)
            {
                nodeToBrowse.ReferenceTypeId = ReferenceTypeIds.HasTypeDefinition;
                references = new List<ReferenceDescription>();

                // This forward browse follows HasTypeDefinition without subtypes, and the null
                // manager lets Browse pick the manager from the node's handle.
                error = Browse(
                    context,
                    null,
                    0,
                    nodeToBrowse,
                    null,
                    references,
                    out cp);

                // A failed browse leaves TypeDefinitionId unset. The method carries on with the
                // next browse and still returns the node.
                if (error.IsGood())
                {
                    // release the continuation point.
                    if (cp != null)
                    {
                        // Only the first reference is used, so the rest of the result set is
                        // released instead of being read.
                        ReleaseContinuationPoint(context, cp);
                    }

                    // copy results to metadata object.
                    if (references.Count > 0)
                    {
                        instance.TypeDefinitionId = references[0].NodeId.ToNodeId(context.NamespaceUris);
                    }
                }

                // The previous browse has returned and its continuation point has been released
                // before ReferenceTypeId is changed on the shared description.
                nodeToBrowse.ReferenceTypeId = ReferenceTypeIds.HasModellingRule;
                references = new List<ReferenceDescription>();

                error = Browse(
                    context,
                    null,
                    0,
                    nodeToBrowse,
                    null,
                    references,
                    out cp);

                if (error.IsGood())
                {
                    // release the continuation point.
                    if (cp != null)
                    {
                        ReleaseContinuationPoint(context, cp);
                    }

                    // copy results to metadata object.
                    if (references.Count > 0)
                    {
                        instance.ModellingRuleId = references[0].NodeId.ToNodeId(context.NamespaceUris);
                    }
                }
            }

            // The TypeNode and InstanceNode checks are independent. A node that matches neither is
            // returned without any browse.
            TypeNode type = node as TypeNode;

            if (type != null)
            {
                // The HasSubtype browse is the last use of the shared description, so the
                // direction change below does not affect the instance browses above.
                nodeToBrowse.ReferenceTypeId = ReferenceTypeIds.HasSubtype;
                // The supertype is the source of an inverse HasSubtype reference, so the browse
                // direction is flipped for this one.
                nodeToBrowse.BrowseDirection = BrowseDirection.Inverse;
                references = new List<ReferenceDescription>();

                error = Browse(
                    context,
                    null,
                    0,
                    nodeToBrowse,
                    null,
                    references,
                    out cp);

                if (error.IsGood())
                {
                    // release the continuation point.
                    if (cp != null)
                    {
                        ReleaseContinuationPoint(context, cp);
                    }

                    // copy results to metadata object.
                    if (references.Count > 0)
                    {
                        // The source of the inverse HasSubtype reference becomes SuperTypeId. If
                        // several are returned, only the first is kept.
                        type.SuperTypeId = references[0].NodeId.ToNodeId(context.NamespaceUris);
                    }
                }
            }

            // return node with attributes assigned.
            return node;
        }

        /// <summary>
        /// Reads one attribute of one node and converts it to T. Every failure gives defaultValue:
        /// an unresolvable node, a bad read status or an empty result list. Callers cannot tell a
        /// failure from a stored value equal to defaultValue.
        /// </summary>
        public T ReadAttribute<T>(
            RequestContext context,
            NodeId nodeId,
            uint attributeId,
            T defaultValue = default(T))
        {
            NodeAttributeHandle nodeHandle = null;

            // GetNodeHandle is asked for the attribute that will be read. A node or attribute that
            // the root manager rejects fails here, before any transaction is opened.
            StatusCode error = m_server.RootNodeManager.GetNodeHandle(
                context,
                nodeId,
                attributeId,
                out nodeHandle);

            if (StatusCode.IsBad(error))
            {
                return defaultValue;
            }

            // allow node manager to provide some optimizations based on its structure.
            if (nodeHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.ReadAttribute) != 0)
                {
                    // The advanced path reads through the handle directly and skips the
                    // transaction-based Read below.
                    DataValue nodeValue = advancedNodeManager.ReadAttribute(context, nodeHandle);

                    // A null value from the advanced manager falls back to the generic Read path.
                    if (nodeValue != null)
                    {
                        return nodeValue.GetValue<T>(defaultValue);
                    }
                }
            }

            // build read details.
            List<ReadValueId> nodesToRead = new List<ReadValueId>();

            // A one-element Read gives at most one result, so values[0] is the answer. The count
            // check below still handles an empty list.
            nodesToRead.Add(new ReadValueId()
            {
                NodeId = nodeId,
                AttributeId = attributeId
            });

            List<DataValue> values = Read(context, TimestampsToReturn.Neither, nodesToRead);

            // check for error.
            if (values.Count == 0 || values[0].StatusCode.IsBad())
            {
                return defaultValue;
            }

            return values[0].GetValue<T>(defaultValue);
        }

        /// <summary>
        /// Reads the Value of the child found by componentName under nodeId, following one forward
        /// Aggregates step that includes subtypes. The child is found with Translate and then read
        /// with ReadAttribute, which looks it up again through the root node manager.
        /// </summary>
        public T ReadValue<T>(
            RequestContext context,
            NodeId nodeId,
            QualifiedName componentName,
            T defaultValue = default(T))
        {
            // These checks run before GetNodeHandle, so a request that cannot be resolved costs no
            // lookup or translate.
            if (NodeId.IsNull(nodeId) || componentName == null)
            {
                return defaultValue;
            }

            NodeAttributeHandle nodeHandle = null;

            // The parent's Value attribute is resolved only to reach its node manager and test for
            // the advanced path. The parent's own value is never read here.
            StatusCode error = m_server.RootNodeManager.GetNodeHandle(
                context,
                nodeId,
                Attributes.Value,
                out nodeHandle);

            if (StatusCode.IsBad(error))
            {
                return defaultValue;
            }

            // allow node manager to provide some optimizations based on its structure.
            if (nodeHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.ReadValueWithPath) != 0)
                {
                    // The advanced manager gets the name and resolves the child itself. Its result
                    // is returned even when it equals defaultValue.
                    return advancedNodeManager.ReadValue<T>(context, nodeHandle, componentName, defaultValue);
                }
            }

            // The path has a single element, so only direct children of nodeId can match.
            RelativePath browsePath = new RelativePath();

            // Aggregates with subtypes lets the name match both components and properties.
            browsePath.Elements.Add(new RelativePathElement()
            {
                ReferenceTypeId = ReferenceTypeIds.Aggregates,
                IsInverse = false,
                IncludeSubtypes = true,
                TargetName = componentName
            });

            // translate the browse path.
            BrowsePathResult result = new BrowsePathResult();

            // Index 0 starts the translation at the first path element. Matching targets are
            // appended to result by OnTranslateComplete.
            error = Translate(
                context,
                nodeId,
                browsePath,
                0,
                result);

            // The status checked here is either the start-node lookup error or the status recorded
            // by the translate callback.
            if (StatusCode.IsBad(error))
            {
                return defaultValue;
            }

            // A RemainingPathIndex below Int32.MaxValue means the path was only partly resolved.
            // Only fully resolved, local targets are accepted.
            if (result.Targets.Count == 0 || result.Targets[0].RemainingPathIndex < (uint)Int32.MaxValue || NodeId.IsNull(result.Targets[0].TargetId) || result.Targets[0].TargetId.IsAbsolute)
            {
                return defaultValue;
            }

            // Only the first target is read. If several children match the name, the others are
            // ignored.
            return ReadAttribute(
                context,
                (NodeId)result.Targets[0].TargetId,
                Attributes.Value,
                defaultValue);
        }

        /// <summary>
        /// Same as the single-name overload, but with a chain of names, one forward Aggregates step
        /// per entry. For example, a path of A then B reads the Value of child B of child A of
        /// nodeId. defaultValue has no default here, so callers always pass it.
        /// </summary>
        public T ReadValue<T>(
            RequestContext context,
            NodeId nodeId,
            QualifiedName[] browsePath,
            T defaultValue)
        {
            if (NodeId.IsNull(nodeId))
            {
                return defaultValue;
            }

            // An empty path would give a RelativePath with no elements. It is rejected here and
            // never passed to Translate.
            if (browsePath == null || browsePath.Length == 0)
            {
                return defaultValue;
            }

            NodeAttributeHandle nodeHandle = null;

            StatusCode error = m_server.RootNodeManager.GetNodeHandle(
                context,
                nodeId,
                Attributes.Value,
                out nodeHandle);

            if (StatusCode.IsBad(error))
            {
                return defaultValue;
            }

            // allow node manager to provide some optimizations based on its structure.
            if (nodeHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.ReadValueWithPath) != 0)
                {
                    return advancedNodeManager.ReadValue<T>(context, nodeHandle, browsePath, defaultValue);
                }
            }

            RelativePath path = new RelativePath();

            // Elements follow the array order, so element ii is matched among the children of the
            // node reached by element ii minus one.
            for (int ii = 0; ii < browsePath.Length; ii++)
            {
                path.Elements.Add(new RelativePathElement()
                {
                    ReferenceTypeId = ReferenceTypeIds.Aggregates,
                    IsInverse = false,
                    IncludeSubtypes = true,
                    TargetName = browsePath[ii]
                });
            }

            // translate the browse path.
            BrowsePathResult result = new BrowsePathResult();

            error = Translate(
                context,
                nodeId,
                path,
                0,
                result);

            if (StatusCode.IsBad(error))
            {
                return defaultValue;
            }

            // A RemainingPathIndex below Int32.MaxValue means the path was only partly resolved.
            // Only fully resolved, local targets are accepted.
            if (result.Targets.Count == 0 || result.Targets[0].RemainingPathIndex < (uint)Int32.MaxValue || NodeId.IsNull(result.Targets[0].TargetId) || result.Targets[0].TargetId.IsAbsolute)
            {
                return defaultValue;
            }

            // The final target's Value is read with a fresh lookup. If the path matches several
            // targets, only the first is read.
            return ReadAttribute(
                context,
                (NodeId)result.Targets[0].TargetId,
                Attributes.Value,
                defaultValue);
        }
        #endregion

        #region Attribute Access Methods
        /// <summary>
        /// Writes one attribute and returns a status: the lookup error, the advanced manager's
        /// answer, or the single result from Write. Unlike ReadAttribute, failures come back as
        /// status codes and not as a default value.
        /// </summary>
        public StatusCode WriteAttribute(
            RequestContext context,
            NodeId nodeId,
            uint attributeId,
            Variant valueToWrite)
        {
            NodeAttributeHandle nodeHandle = null;

            // GetNodeHandle is asked for the attribute being written, so an unknown node or
            // attribute is reported with the root manager's own status.
            StatusCode error = m_server.RootNodeManager.GetNodeHandle(
                context,
                nodeId,
                attributeId,
                out nodeHandle);

            if (StatusCode.IsBad(error))
            {
                return error;
            }

            // allow node manager to provide some optimizations based on its structure.
            if (nodeHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.WriteAttribute) != 0)
                {
                    StatusCode? result = advancedNodeManager.WriteAttribute(context, nodeHandle, valueToWrite);

                    // A result without a value falls back to the generic Write path.
                    if (result.HasValue)
                    {
                        return result.Value;
                    }
                }
            }

            // build details for write.
            List<WriteValue> nodesToWrite = new List<WriteValue>();

            // The Variant is wrapped in a new DataValue. No status or timestamps are set on it
            // here.
            nodesToWrite.Add(new WriteValue()
            {
                NodeId = nodeId,
                AttributeId = attributeId,
                Value = new DataValue(valueToWrite)
            });

            List<StatusCode> results = Write(
                context,
                nodesToWrite);

            // Write returns one status per request, so a null or empty list means no result was
            // produced. BadUnexpectedError is returned in that case.
            if (results == null || results.Count == 0)
            {
                return StatusCodes.BadUnexpectedError;
            }

            return results[0];
        }

        /// <summary>
        /// Writes the Value of the child found by componentName under nodeId. The child is resolved
        /// with one forward Aggregates step through Translate, and the write goes through
        /// WriteAttribute. Path failures are reported as BadNodeIdUnknown, while errors from the
        /// first lookup and from the write itself are returned unchanged.
        /// </summary>
        public StatusCode WriteValue(
            RequestContext context,
            NodeId nodeId,
            QualifiedName componentName,
            Variant valueToWrite)
        {
            NodeAttributeHandle nodeHandle = null;

            // The parent's Value attribute is resolved only to reach its node manager. A failure
            // here returns the root manager's status as it is.
            StatusCode error = m_server.RootNodeManager.GetNodeHandle(
                context,
                nodeId,
                Attributes.Value,
                out nodeHandle);

            if (StatusCode.IsBad(error))
            {
                return error;
            }

            // allow node manager to provide some optimizations based on its structure.
            if (nodeHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.WriteValueWithName) != 0)
                {
                    // WriteValueWithName is a capability flag of its own, separate from
                    // ReadValueWithPath and WriteValueWithPath, so a manager can take over only
                    // some of these calls.
                    return advancedNodeManager.WriteValue(context, nodeHandle, componentName, valueToWrite);
                }
            }

            RelativePath browsePath = new RelativePath();

            browsePath.Elements.Add(new RelativePathElement()
            {
                ReferenceTypeId = ReferenceTypeIds.Aggregates,
                IsInverse = false,
                IncludeSubtypes = true,
                TargetName = componentName
            });

            BrowsePathResult result = new BrowsePathResult();

            error = Translate(
                context,
                nodeId,
                browsePath,
                0,
                result);

            // Any failure to translate is reported as BadNodeIdUnknown, not as the status returned
            // by Translate.
            if (StatusCode.IsBad(error))
            {
                return StatusCodes.BadNodeIdUnknown;
            }

            // These are the same target checks as ReadValue: no targets, a path that was only
            // partly resolved, a null target or an absolute target all give BadNodeIdUnknown.
            if (result.Targets.Count == 0 || result.Targets[0].RemainingPathIndex < (uint)Int32.MaxValue || NodeId.IsNull(result.Targets[0].TargetId) || result.Targets[0].TargetId.IsAbsolute)
            {
                return StatusCodes.BadNodeIdUnknown;
            }

            // write the value.
            return WriteAttribute(
                context,
                (NodeId)result.Targets[0].TargetId,
                Attributes.Value,
                valueToWrite);
        }

        /// <summary>
        /// Path form of WriteValue, with one forward Aggregates element per name. browsePath is
        /// used without a null check, so callers must pass an array.
        /// </summary>
        public StatusCode WriteValue(
            RequestContext context,
            NodeId nodeId,
            QualifiedName[] browsePath,
            Variant valueToWrite)
        {
            NodeAttributeHandle nodeHandle = null;

            StatusCode error = m_server.RootNodeManager.GetNodeHandle(
                context,
                nodeId,
                Attributes.Value,
                out nodeHandle);

            if (StatusCode.IsBad(error))
            {
                return error;
            }

            // allow node manager to provide some optimizations based on its structure.
            if (nodeHandle.NodeManager is IAdvancedNodeManager advancedNodeManager)
            {
                if ((advancedNodeManager.SupportedMethods & AdvancedNodeManagerMethods.WriteValueWithPath) != 0)
                {
                    // This call is gated by WriteValueWithPath. The single-name form above checks
                    // WriteValueWithName instead.
                    return advancedNodeManager.WriteValue(context, nodeHandle, browsePath, valueToWrite);
                }
            }

            RelativePath path = new RelativePath();

            // Each name adds one step, in array order. For example, a path of A then B targets
            // child B of child A of nodeId.
            for (int ii = 0; ii < browsePath.Length; ii++)
            {
                path.Elements.Add(new RelativePathElement()
                {
                    ReferenceTypeId = ReferenceTypeIds.Aggregates,
                    IsInverse = false,
                    IncludeSubtypes = true,
                    TargetName = browsePath[ii]
                });
            }

            BrowsePathResult result = new BrowsePathResult();

            error = Translate(
                context,
                nodeId,
                path,
                0,
                result);

            // Any failure to translate is reported as BadNodeIdUnknown.
            if (StatusCode.IsBad(error))
            {
                // Any bad translate status, including a failed start-node lookup inside Translate,
                // is turned into BadNodeIdUnknown.
                return StatusCodes.BadNodeIdUnknown;
            }

            if (result.Targets.Count == 0 || result.Targets[0].RemainingPathIndex < (uint)Int32.MaxValue || NodeId.IsNull(result.Targets[0].TargetId) || result.Targets[0].TargetId.IsAbsolute)
            {
                return StatusCodes.BadNodeIdUnknown;
            }

            // write the value.
            return WriteAttribute(
                context,
                (NodeId)result.Targets[0].TargetId,
                Attributes.Value,
                valueToWrite);
        }
        #endregion

        #region Browse Methods
        /// <summary>
        /// Browses the specified node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="viewToBrowse">The view handle.</param>
        /// <param name="nodeToBrowse">The node to browse.</param>
        public List<ReferenceDescription> Browse(
            RequestContext context,
            ViewHandle viewToBrowse,
            BrowseDescription nodeToBrowse)
        {
            // The first call starts the browse; BrowseNext is then repeated until the manager
            // returns no continuation point. References already collected are returned even if a
            // later call fails.
            ContinuationPoint continuationPoint = null;
            // References from every page are appended to this one list, in the order the manager
            // returns them.
            List<ReferenceDescription> references = new List<ReferenceDescription>();

            // browse the starting node.
            StatusCode error = Browse(
                context,
                viewToBrowse,
                0,
                nodeToBrowse,
                null,
                references,
                out continuationPoint);

            // OnBrowseComplete adds references only on a good status. After a failed first call
            // the list holds whatever was added before the failure, and it is returned as it is.
            if (error.IsBad())
            {
                return references;
            }

            // fetch result set.
            while (continuationPoint != null)
            {
                // BrowseNext writes the next point into a separate variable, so the current one
                // stays intact while the call consumes it.
                ContinuationPoint revisedContinuationPoint = null;

                error = BrowseNext(
                    context,
                    continuationPoint,
                    references,
                    out revisedContinuationPoint);

                // A failed page ends the loop, and the references collected so far are returned.
                if (error.IsBad())
                {
                    return references;
                }

                // The loop ends when a page comes back without a continuation point.
                continuationPoint = revisedContinuationPoint;
            }

            return references;
        }

        /// <summary>
        /// Carries one browse between Browse and OnBrowseComplete: the caller's reference list to
        /// append to, the continuation point the manager hands back, and the status the callback
        /// recorded.
        /// </summary>
        private class BrowseAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public List<ReferenceDescription> References { get; set; }
            public ContinuationPoint ContinuationPoint { get; set; }
            public StatusCode Result { get; set; }
            #endregion
        }

        /// <summary>
        /// Begins the browse.
        /// </summary>
        public StatusCode Browse(
            RequestContext context,
            ViewHandle viewHandle,
            uint maxReferencesPerNode,
            BrowseDescription nodeToBrowse,
            INodeManager nodeManager,
            List<ReferenceDescription> references,
            out ContinuationPoint continuationPoint)
        {
            // Entry and exit trace lines bracket the call. The exit line is written in the finally
            // block, so it appears on every return path.
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerClient.BeginBrowse");
            }

            BrowseAsyncRequestData requestData = null;

            try
            {
                // continuationPoint is assigned before anything can fail, so the out parameter has
                // a value on every return, including the early error returns.
                continuationPoint = null;

                // OperationCount of 1 covers the single BeginBrowse. OnBrowseComplete brings it to
                // zero.
                requestData = new BrowseAsyncRequestData()
                {
                    Context = context,
                    References = references,
                    OperationCount = 1
                };

                // get the node manager to use.
                BrowseHandle browseHandle = null;

                // The view handle passed in is used when resolving the starting node, and it is
                // stored in the continuation point for later pages.
                StatusCode error = m_server.RootNodeManager.GetBrowseHandle(
                    context,
                    viewHandle,
                    nodeToBrowse.NodeId,
                    out browseHandle);

                if (StatusCode.IsBad(error))
                {
                    // Returning here still runs the finally block, which disposes requestData.
                    return error;
                }

                // create the continuation point.
                ContinuationPoint cp = new ContinuationPoint()
                {
                    NodeManager = nodeManager,
                    ViewToBrowse = viewHandle,
                    NodeToBrowse = browseHandle,
                    Settings = nodeToBrowse,
                    MaxReferencesPerNode = maxReferencesPerNode,
                    StartingReferenceCount = (uint)references.Count
                };

                // create an operation handle.
                BrowseOperationHandle operationHandle = new BrowseOperationHandle(browseHandle, viewHandle);

                // begin browse.
                if (nodeManager == null)
                {
                    // With no manager given, the browse handle's manager is used. It is stored in
                    // the continuation point so BrowseNext goes back to the same manager.
                    cp.NodeManager = nodeManager = browseHandle.NodeManager;
                }

                // The lock and count check below work whether the completion arrives before
                // BeginBrowse returns or later on another thread. The false argument asks for a
                // browse; ReleaseContinuationPoint passes true through BrowseNext.
                error = nodeManager.BeginBrowse(
                    context,
                    operationHandle,
                    cp,
                    false,
                    (BrowseCompletedEventHandler)OnBrowseComplete,
                    requestData);

                if (StatusCode.IsBad(error))
                {
                    // When BeginBrowse itself fails, nothing is waited for, and the finally block
                    // disposes requestData.
                    return error;
                }

                // wait for the operation to complete.
                bool mustWait = false;

                // The callback decrements the count under the same lock. Either the count is
                // already zero and no event is made, or the event exists before the callback can
                // test for it, so the final Set is not missed.
                lock (requestData)
                {
                    if (requestData.OperationCount > 0)
                    {
                        requestData.Event = new ManualResetEvent(false);
                        mustWait = true;
                    }
                }

                // WaitForComplete honours the context's operation deadline. After a timeout, the
                // status and continuation point read below are whatever the callback had set by
                // then.
                requestData.WaitForComplete(context, mustWait);

                if (requestData.Result.IsBad())
                {
                    return requestData.Result;
                }

                // A non-null continuation point means there are more references. The caller must
                // either continue with BrowseNext or release it.
                continuationPoint = requestData.ContinuationPoint;

                return StatusCodes.Good;
            }
            finally
            {
                if (requestData != null)
                {
                    // Dispose sets and closes the event, so a thread still waiting is released and
                    // the handle is freed on every exit path.
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.BeginBrowse");
                }
            }
        }

        /// <summary>
        /// Called when the browse completes.
        /// </summary>
        private void OnBrowseComplete(
            BrowseOperationHandle operationHandle,
            object callbackData,
            BrowseResult browseResult,
            ContinuationPoint continuationPoint,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnBrowseComplete");
            }

            try
            {
                // callbackData is the requestData object given to BeginBrowse, so this cast yields
                // the object Browse is waiting on.
                BrowseAsyncRequestData requestData = callbackData as BrowseAsyncRequestData;

                // Locking requestData pairs with the lock in Browse that decides whether to create
                // the event.
                lock (requestData)
                {
                    requestData.Result = browseResult.StatusCode;

                    // References and the continuation point are taken only when the browse
                    // succeeded.
                    if (requestData.Result.IsGood())
                    {
                        // References are appended to the caller's list, so entries already in it
                        // are kept.
                        requestData.References.AddRange(browseResult.References);
                        requestData.ContinuationPoint = continuationPoint;
                    }

                    // The event is set only if Browse has already created it. If it has not,
                    // Browse sees a zero count and does not wait.
                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged here and not thrown back into the node manager that
                // invoked the callback.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnBrowseComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnBrowseComplete");
                }
            }
        }


        /// <summary>
        /// Browses the next set of references.
        /// </summary>
        public StatusCode BrowseNext(
            RequestContext context,
            ContinuationPoint continuationPoint,
            List<ReferenceDescription> references,
            out ContinuationPoint revisedContinuationPoint)
        {
            // The public form always browses. Releasing a continuation point goes through
            // ReleaseContinuationPoint instead.
            return BrowseNext(
                context,
                continuationPoint,
                false,
                references,
                out revisedContinuationPoint);
        }

        /// <summary>
        /// Releases the continuation continuation point.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="continuationPoint">The continuation point.</param>
        public StatusCode ReleaseContinuationPoint(
            RequestContext context,
            ContinuationPoint continuationPoint)
        {
            ContinuationPoint revisedContinuationPoint = null;

            // Passing true asks the manager to release the point instead of browsing. No reference
            // list is needed for that.
            return BrowseNext(
                context,
                continuationPoint,
                true,
                null,
                out revisedContinuationPoint);
        }

        /// <summary>
        /// Shared by BrowseNext and ReleaseContinuationPoint. The continuation point carries what
        /// is needed to resume: the node manager chosen by Browse, the view, the browse handle and
        /// the settings. No lookup through the root node manager is made, and continuationPoint
        /// must not be null.
        /// </summary>
        private StatusCode BrowseNext(
            RequestContext context,
            ContinuationPoint continuationPoint,
            bool releaseContinuationPoint,
            List<ReferenceDescription> references,
            out ContinuationPoint revisedContinuationPoint)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerClient.BrowseNext");
            }

            BrowseNextAsyncRequestData requestData = null;

            try
            {
                // Assigned first so the out parameter has a value on every return path.
                revisedContinuationPoint = null;

                // ContinuationPoint starts as the point being resumed. On a good status, the
                // callback replaces it with the revised one. References is null for a release.
                requestData = new BrowseNextAsyncRequestData()
                {
                    Context = context,
                    ContinuationPoint = continuationPoint,
                    References = references,
                    OperationCount = 1
                };

                // create an operation handle.
                BrowseOperationHandle operationHandle = new BrowseOperationHandle(continuationPoint.NodeToBrowse, continuationPoint.ViewToBrowse);

                // begin browse.
                StatusCode error = continuationPoint.NodeManager.BeginBrowse(
                    context,
                    operationHandle,
                    continuationPoint,
                    releaseContinuationPoint,
                    (BrowseCompletedEventHandler)OnBrowseNextComplete,
                    requestData);

                if (StatusCode.IsBad(error))
                {
                    return error;
                }

                // wait for the operation to complete.
                bool mustWait = false;

                // This uses the same lock and count check as Browse, so a completion that arrived
                // during BeginBrowse leaves the count at zero and no event is created.
                lock (requestData)
                {
                    if (requestData.OperationCount > 0)
                    {
                        requestData.Event = new ManualResetEvent(false);
                        mustWait = true;
                    }
                }

                requestData.WaitForComplete(context, mustWait);

                if (requestData.Result.IsBad())
                {
                    return requestData.Result;
                }

                // On a good status this is the revised point from the callback. A null value ends
                // the paging loop in the list-returning Browse.
                revisedContinuationPoint = requestData.ContinuationPoint;

                return StatusCodes.Good;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.BeginBrowse");
                }
            }
        }

        /// <summary>
        /// Has the same shape as BrowseAsyncRequestData. It is a separate type so that
        /// OnBrowseNextComplete can accept a null reference list when a continuation point is
        /// released.
        /// </summary>
        private class BrowseNextAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public List<ReferenceDescription> References { get; set; }
            public ContinuationPoint ContinuationPoint { get; set; }
            public StatusCode Result { get; set; }
            #endregion
        }

        /// <summary>
        /// Called when the browse next completes.
        /// </summary>
        private void OnBrowseNextComplete(
            BrowseOperationHandle operationHandle,
            object callbackData,
            BrowseResult browseResult,
            ContinuationPoint continuationPoint,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnBrowseNextComplete");
            }

            try
            {
                BrowseNextAsyncRequestData requestData = callbackData as BrowseNextAsyncRequestData;

                lock (requestData)
                {
                    requestData.Result = browseResult.StatusCode;

                    if (requestData.Result.IsGood())
                    {
                        // A release or an empty page can complete without references, so null is
                        // tolerated here.
                        if (browseResult.References != null)
                        {
                            requestData.References.AddRange(browseResult.References);
                        }

                        // The revised point replaces the one set when the request data was
                        // created. It is assigned only on a good status.
                        requestData.ContinuationPoint = continuationPoint;
                    }

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnBrowseComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnBrowseNextComplete");
                }
            }
        }
        #endregion

        #region Translate Methods
        /// <summary>
        /// Translates the specified nodes.
        /// </summary>
        public StatusCode Translate(
            RequestContext context,
            NodeId nodeToTranslate,
            RelativePath relativePath,
            uint index,
            BrowsePathResult result)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("=> ServerClient.Translate");
            }

            TranslateAsyncRequestData requestData = null;

            try
            {
                // result belongs to the caller. OnTranslateComplete appends the matched targets to
                // it, so any targets already in it are kept.
                requestData = new TranslateAsyncRequestData()
                {
                    Context = context,
                    Result = result,
                    OperationCount = 1
                };

                // get the node manager to use.
                BrowseHandle browseHandle = null;

                // The start node is resolved without a view, and its node manager performs the
                // whole translation, including any further path elements.
                StatusCode error = m_server.RootNodeManager.GetBrowseHandle(
                    context,
                    null,
                    nodeToTranslate,
                    out browseHandle);

                if (StatusCode.IsBad(error))
                {
                    return error;
                }

                // create an operation handle.
                BrowseOperationHandle operationHandle = new BrowseOperationHandle(browseHandle, null);

                // begin translate.
                error = browseHandle.NodeManager.BeginTranslate(
                    context,
                    operationHandle,
                    relativePath,
                    index,
                    (TranslateCompletedEventHandler)OnTranslateComplete,
                    requestData);

                // When BeginTranslate fails, its status is returned directly, and the callback's
                // status is not consulted.
                if (StatusCode.IsBad(error))
                {
                    return error;
                }

                // wait for the operation to complete.
                bool mustWait = false;

                // This uses the same lock and count pattern as Browse, so the completion can
                // arrive before or after the event is created.
                lock (requestData)
                {
                    if (requestData.OperationCount > 0)
                    {
                        requestData.Event = new ManualResetEvent(false);
                        mustWait = true;
                    }
                }

                // On a timeout, the status returned is whatever the callback had recorded by then.
                requestData.WaitForComplete(context, mustWait);

                // This status comes from the translate callback; the targets it found are appended
                // to the caller's result.
                return requestData.StatusCode;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.BeginBrowse");
                }
            }
        }

        /// <summary>
        /// StatusCode holds the callback's status, and Result is the caller's BrowsePathResult that
        /// receives the targets.
        /// </summary>
        private class TranslateAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public StatusCode StatusCode { get; set; }
            public BrowsePathResult Result { get; set; }
            #endregion
        }

        /// <summary>
        /// Called when the translate completes.
        /// </summary>
        private void OnTranslateComplete(
            BrowseOperationHandle operationHandle,
            object callbackData,
            BrowsePathResult browseResult,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnTranslateComplete");
            }

            try
            {
                TranslateAsyncRequestData requestData = callbackData as TranslateAsyncRequestData;

                lock (requestData)
                {
                    // requestData.StatusCode takes the manager's status before the target check
                    // below.
                    requestData.StatusCode = browseResult.StatusCode;

                    if (requestData.StatusCode.IsGood())
                    {
                        if (browseResult.Targets.Count == 0)
                        {
                            browseResult.StatusCode = StatusCodes.BadNoMatch;
                        }
                        else
                        {
                            // Targets are appended in the order the manager returned them. Callers
                            // in this class use only the first.
                            requestData.Result.Targets.AddRange(browseResult.Targets);
                        }
                    }

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnTranslateComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnTranslateComplete");
                }
            }
        }
        #endregion

        #region Read Methods
        /// <summary>
        /// Results is the same list object that Read returns, so the callbacks write straight into
        /// the caller's answer by index.
        /// </summary>
        private class ReadAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public DataValueCollection Results { get; set; }
            #endregion
        }

        /// <summary>
        /// Reads the specified attributes.
        /// </summary>
        public List<DataValue> Read(RequestContext context, TimestampsToReturn timestampsToReturn, IList<ReadValueId> nodesToRead)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.Read");
            }

            ReadAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                DataValueCollection results = new DataValueCollection(nodesToRead.Count);
                // Only requests that reach an IO manager get an operation handle. Failed lookups
                // are answered in results directly.
                List<NodeAttributeOperationHandle> operationHandles = new List<NodeAttributeOperationHandle>(nodesToRead.Count);
                // One transaction per IO manager. Nodes owned by the same manager share it, so a
                // read of 10 nodes spread over 2 managers opens 2 transactions when both start.
                Dictionary<IIOManager, TransactionHandle> transactions = new Dictionary<IIOManager, TransactionHandle>();

                // OperationCount starts at the full request count. Local failures and
                // OnReadComplete together bring it to zero.
                requestData = new ReadAsyncRequestData()
                {
                    Context = context,
                    Results = results,
                    OperationCount = nodesToRead.Count
                };

                // WaitForComplete blocks only when mustWait is true and Event exists. Event is
                // created only under the lock below, while operations are still outstanding.
                bool mustWait = false;

                // Each request gets exactly one slot in results, in request order. Index records
                // that position so completions can arrive in any order and still land in the right
                // place.
                for (int ii = 0; ii < nodesToRead.Count; ii++)
                {
                    NodeAttributeHandle nodeHandle = null;

                    // Lookups run in request order, so each pass of this loop adds exactly one
                    // entry to results, at index ii.
                    StatusCode error = m_server.RootNodeManager.GetNodeHandle(context, nodesToRead[ii].NodeId, nodesToRead[ii].AttributeId, out nodeHandle);

                    if (StatusCode.IsBad(error))
                    {
                        // The lookup error becomes the status of the DataValue at this index.
                        results.Add(new DataValue(error));
                        // A request that fails before it is posted still counts down the operation
                        // total. If it did not, the batch could never reach zero.
                        mustWait |= requestData.OperationComplete();
                        continue;
                    }

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(nodeHandle.IOManager, out transaction))
                    {
                        // begin a transaction to make reading fast.
                        error = nodeHandle.IOManager.BeginDataTransaction(
                            context,
                            (uint)nodesToRead.Count,
                            0,
                            timestampsToReturn,
                            TransactionType.Read,
                            (ReadCompleteEventHandler)OnReadComplete,
                            requestData,
                            out transaction);

                        // If the transaction cannot start, only this request fails. Nothing is
                        // stored in transactions, so the next node of the same manager tries
                        // BeginDataTransaction again.
                        if (StatusCode.IsBad(error))
                        {
                            results.Add(new DataValue(error));
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        // Recording the transaction lets later nodes of the same IO manager join
                        // it without another BeginDataTransaction.
                        transactions.Add(nodeHandle.IOManager, transaction);
                    }

                    // add details to the operation handle to allow the reads to be scheduled optimally.
                    operationHandles.Add(new NodeAttributeOperationHandle(nodeHandle) { Index = ii, Transaction = transaction });
                    // A null placeholder keeps the list index aligned with nodesToRead until
                    // OnReadComplete fills the slot.
                    results.Add(null);
                }

                // Posting starts only after every request has a slot in results, so a callback
                // that fires during posting finds its index already present.
                if (operationHandles.Count > 0)
                {
                    // post all read requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        NodeAttributeOperationHandle operationHandle = operationHandles[ii];

                        // nodesToRead at the original Index supplies the request itself; the
                        // operation handle supplies the node, the manager and the transaction.
                        StatusCode error = operationHandle.IOManager.BeginRead(
                            operationHandles[ii],
                            nodesToRead[operationHandle.Index]);

                        if (StatusCode.IsBad(error))
                        {
                            // A posting failure overwrites the null placeholder with its error and
                            // counts the operation down here as well.
                            results[operationHandle.Index] = new DataValue(error);
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the read were posted.
                        // this is because reads are scheduled asynchronously.
                    }

                    // The event is created under the same lock the callbacks use. If every
                    // completion already arrived while posting, OperationCount is 0, no event is
                    // made and nothing waits. Otherwise the last callback sees the event and sets
                    // it.
                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IIOManager, TransactionHandle> entry in transactions)
                {
                    // Each transaction opened above is finished before the wait, including
                    // transactions whose reads all failed to post.
                    entry.Key.FinishDataTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                // Slots whose completion had not arrived by the deadline are still null.
                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.Read");
                }
            }
        }

        /// <summary>
        /// Called when a read request completes.
        /// </summary>
        private void OnReadComplete(
            NodeAttributeOperationHandle operationHandle,
            object callbackData,
            DataValue dataValue,
            bool doNotBlockThread)
        {
            try
            {
                ReadAsyncRequestData requestData = callbackData as ReadAsyncRequestData;

                lock (requestData)
                {
                    // Completions may come in any order and from several IO managers. Each one
                    // writes only its own slot.
                    requestData.Results[operationHandle.Index] = dataValue;

                    // The callback that brings the count to zero sets the event and wakes Read.
                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnReadComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnReadComplete");
                }
            }
        }
        #endregion

        #region Write Methods
        /// <summary>
        /// Results is the list that Write returns. OnWriteComplete replaces the BadTimeout
        /// placeholder at each index.
        /// </summary>
        private class WriteAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public StatusCodeCollection Results { get; set; }
            #endregion
        }

        /// <summary>
        /// Writes the specified values.
        /// </summary>
        public List<StatusCode> Write(RequestContext context, IList<WriteValue> nodesToWrite)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.Write");
            }

            WriteAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                StatusCodeCollection results = new StatusCodeCollection(nodesToWrite.Count);
                List<NodeAttributeOperationHandle> operationHandles = new List<NodeAttributeOperationHandle>(nodesToWrite.Count);
                // Keyed by IO manager, so it holds one entry per distinct manager whose
                // transaction started.
                Dictionary<IIOManager, TransactionHandle> transactions = new Dictionary<IIOManager, TransactionHandle>(nodesToWrite.Count);

                requestData = new WriteAsyncRequestData()
                {
                    Context = context,
                    Results = results,
                    OperationCount = nodesToWrite.Count
                };

                bool mustWait = false;

                for (int ii = 0; ii < nodesToWrite.Count; ii++)
                {
                    NodeAttributeHandle nodeHandle = null;

                    // A lookup error is the final result for this index, and no transaction is
                    // opened for it.
                    StatusCode error = m_server.RootNodeManager.GetNodeHandle(context, nodesToWrite[ii].NodeId, nodesToWrite[ii].AttributeId, out nodeHandle);

                    if (StatusCode.IsBad(error))
                    {
                        results.Add(error);
                        mustWait |= requestData.OperationComplete();
                        continue;
                    }

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(nodeHandle.IOManager, out transaction))
                    {
                        // begin a transaction to make writing fast.
                        error = nodeHandle.IOManager.BeginDataTransaction(
                            context,
                            (uint)nodesToWrite.Count,
                            0,
                            TimestampsToReturn.Both,
                            TransactionType.Write,
                            (WriteCompleteEventHandler)OnWriteComplete,
                            requestData,
                            out transaction);

                        // A failed transaction start fails only this write. The next node of the
                        // same manager tries BeginDataTransaction again.
                        if (StatusCode.IsBad(error))
                        {
                            results.Add(error);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(nodeHandle.IOManager, transaction);
                    }

                    // add details to the operation handle to allow the writes to be scheduled optimally.
                    operationHandles.Add(new NodeAttributeOperationHandle(nodeHandle) { Index = ii, Transaction = transaction });
                    // BadTimeout is the placeholder value. It stays as the result if the deadline
                    // expires before this write's completion arrives.
                    results.Add(StatusCodes.BadTimeout);
                }

                if (operationHandles.Count > 0)
                {
                    // post all write requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        NodeAttributeOperationHandle operationHandle = operationHandles[ii];

                        // nodesToWrite at the original Index carries the node, the attribute and
                        // the value of the request.
                        StatusCode error = operationHandle.IOManager.BeginWrite(
                           operationHandles[ii],
                           nodesToWrite[operationHandle.Index]);

                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandle.Index] = error;
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the writes were posted.
                        // this is because writes are scheduled asynchronously.
                    }

                    // This uses the same lock and count pattern as Read, so completions that
                    // arrived during posting are already counted.
                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IIOManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishDataTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.Write");
                }
            }
        }

        /// <summary>
        /// Called when a write request completes.
        /// </summary>
        private void OnWriteComplete(
            NodeAttributeOperationHandle operationHandle,
            object callbackData,
            StatusCode result,
            bool doNotBlockThread)
        {
            try
            {
                WriteAsyncRequestData requestData = callbackData as WriteAsyncRequestData;

                lock (requestData)
                {
                    // The manager's status replaces BadTimeout at this request's index.
                    requestData.Results[operationHandle.Index] = result;

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnWriteComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnWriteComplete");
                }
            }
        }
        #endregion

        #region Call Methods
        /// <summary>
        /// Results is the list that Call returns. OnCallComplete fills it by index.
        /// </summary>
        private class CallAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public CallMethodResultCollection Results { get; set; }
            #endregion
        }

        /// <summary>
        /// Calls the specified methods.
        /// </summary>
        public List<CallMethodResult> Call(RequestContext context, IList<CallMethodRequest> methodsToCall)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
            {
                TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.Call");
            }

            CallAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                CallMethodResultCollection results = new CallMethodResultCollection(methodsToCall.Count);
                List<MethodOperationHandle> operationHandles = new List<MethodOperationHandle>(methodsToCall.Count);
                // Calls are grouped by method manager, with one call transaction per manager.
                Dictionary<IMethodManager, TransactionHandle> transactions = new Dictionary<IMethodManager, TransactionHandle>(methodsToCall.Count);

                requestData = new CallAsyncRequestData()
                {
                    Context = context,
                    Results = results,
                    OperationCount = methodsToCall.Count
                };

                bool mustWait = false;

                for (int ii = 0; ii < methodsToCall.Count; ii++)
                {
                    MethodHandle methodHandle = null;

                    // Both the object id and the method id are resolved. The resulting
                    // MethodHandle names the method manager that will run the call.
                    StatusCode error = m_server.RootNodeManager.GetMethodHandle(context, methodsToCall[ii].ObjectId, methodsToCall[ii].MethodId, out methodHandle);

                    if (StatusCode.IsBad(error))
                    {
                        // Failures here are recorded under the request lock because earlier calls
                        // may already be completing on other threads.
                        lock (requestData)
                        {
                            results.Add(new CallMethodResult() { StatusCode = error });
                            mustWait |= requestData.OperationComplete();
                            // Leaving the lock block through continue releases the request lock
                            // before the next method is handled.
                            continue;
                        }
                    }

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(methodHandle.MethodManager, out transaction))
                    {
                        // begin a transaction to make calling fast.
                        error = methodHandle.MethodManager.BeginCallTransaction(
                            context,
                            (uint)methodsToCall.Count,
                            OnCallComplete,
                            requestData,
                            out transaction);

                        // If the call transaction cannot start, only this call fails. Nothing is
                        // stored in transactions, so the next call for the same manager tries
                        // again.
                        if (StatusCode.IsBad(error))
                        {
                            lock (requestData)
                            {
                                results.Add(new CallMethodResult() { StatusCode = error });
                                mustWait |= requestData.OperationComplete();
                                continue;
                            }
                        }

                        transactions.Add(methodHandle.MethodManager, transaction);
                    }

                    // add details to the operation handle to allow the calls to be scheduled optimally.
                    operationHandles.Add(new MethodOperationHandle(methodHandle) { Index = ii, Transaction = transaction });
                    // The null placeholder is replaced by OnCallComplete or by a posting error. A
                    // call still pending at the deadline stays null.
                    results.Add(null);
                }

                if (operationHandles.Count > 0)
                {
                    // post all call requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        MethodOperationHandle operationHandle = operationHandles[ii];

                        // Only the input arguments travel with the call. The object and the method
                        // are already in the operation handle.
                        StatusCode error = operationHandle.MethodManager.BeginCall(
                            operationHandle,
                            methodsToCall[operationHandle.Index].InputArguments);

                        if (StatusCode.IsBad(error))
                        {
                            lock (requestData)
                            {
                                results[operationHandle.Index] = new CallMethodResult() { StatusCode = error };
                                mustWait |= requestData.OperationComplete();
                            }
                        }

                        // check for wacky case where the completes have already arrived before the calls were posted.
                        // this is because calls are scheduled asynchronously.
                    }

                    // Callbacks that arrived during posting have already lowered the count, so the
                    // event is created only if some call is still pending.
                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IMethodManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishCallTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerModuleInfo>.IncludeInterfaceCall)
                {
                    TraceBase<TraceServerModuleInfo>.InterfaceCall("<= ServerClient.Call");
                }
            }
        }

        /// <summary>
        /// Called when a call request completes.
        /// </summary>
        private void OnCallComplete(
            MethodOperationHandle operationHandle,
            object callbackData,
            CallMethodResult result,
            bool doNotBlockThread)
        {
            try
            {
                CallAsyncRequestData requestData = callbackData as CallAsyncRequestData;

                lock (requestData)
                {
                    // The manager's CallMethodResult is stored as it is, at the request's index.
                    requestData.Results[operationHandle.Index] = result;

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnCallComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerManager.OnCallComplete");
                }
            }
        }
        #endregion

        #region Monitored Item Methods
        /// <summary>
        /// Shared by data and event creation. Requests holds the original create requests, whose
        /// UserData tells fast items from full ones. MonitoredItems holds the MonitoringData for
        /// each index, or null where the request failed early. Results is returned to the caller.
        /// </summary>
        private class CreateMonitoredAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public IList<MonitoredItemCreateRequest> Requests { get; set; }
            public List<MonitoringData> MonitoredItems { get; set; }
            public MonitoredItemCreateResultCollection Results { get; set; }
            #endregion
        }

        /// <summary>
        /// Turns fast data items into create requests for the common creation path. There is one
        /// request per item, in order, so result ii belongs to item ii.
        /// </summary>
        public List<MonitoredItemCreateResult> CreateDataMonitoredItems(RequestContext context, IList<InternalClientFastDataMonitoredItem> monitoredItems)
        {
            List<MonitoredItemCreateRequest> itemsToCreate = new List<MonitoredItemCreateRequest>();

            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                MonitoredItemCreateRequest request = new MonitoredItemCreateRequest();
                // Fast items use fixed parameters: reporting mode, fastest sampling (0) and a
                // queue size of 0, with no filter.
                request.ItemToMonitor.NodeId = monitoredItems[ii].NodeId;
                request.ItemToMonitor.AttributeId = monitoredItems[ii].AttributeId;
                request.MonitoringMode = MonitoringMode.Reporting;
                request.RequestedParameters.SamplingInterval = 0;
                request.RequestedParameters.QueueSize = 0;
                request.RequestedParameters.DiscardOldest = true;
                request.RequestedParameters.Filter = null;
                // UserData carries the original item so the create path can tell fast items from
                // full items.
                request.UserData = monitoredItems[ii];
                itemsToCreate.Add(request);
            }

            return CreateDataMonitoredItems(context, itemsToCreate);
        }

        /// <summary>
        /// Full data items bring their own index range, sampling interval, queue size, discard
        /// policy and filter. The queue size is adjusted later against m_limits, before the local
        /// MonitoredItem is built.
        /// </summary>
        public List<MonitoredItemCreateResult> CreateDataMonitoredItems(RequestContext context, IList<InternalClientFullDataMonitoredItem> monitoredItems)
        {
            List<MonitoredItemCreateRequest> itemsToCreate = new List<MonitoredItemCreateRequest>();

            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                MonitoredItemCreateRequest request = new MonitoredItemCreateRequest();
                request.ItemToMonitor.NodeId = monitoredItems[ii].NodeId;
                request.ItemToMonitor.AttributeId = monitoredItems[ii].AttributeId;
                request.ItemToMonitor.IndexRange = monitoredItems[ii].IndexRange;
                request.MonitoringMode = MonitoringMode.Reporting;
                request.RequestedParameters.SamplingInterval = monitoredItems[ii].SamplingInterval;
                request.RequestedParameters.QueueSize = monitoredItems[ii].QueueSize;
                request.RequestedParameters.DiscardOldest = monitoredItems[ii].DiscardOldest;
                // The filter is cast to IEncodeable and wrapped in an ExtensionObject for the
                // request.
                request.RequestedParameters.Filter = new ExtensionObject((IEncodeable)monitoredItems[ii].Filter);
                // The creation path uses UserData to find the full item's callback and callback
                // data.
                request.UserData = monitoredItems[ii];
                itemsToCreate.Add(request);
            }

            return CreateDataMonitoredItems(context, itemsToCreate);
        }

        /// <summary>
        /// Creates the data monitored items.
        /// </summary>
        private List<MonitoredItemCreateResult> CreateDataMonitoredItems(RequestContext context, IList<MonitoredItemCreateRequest> itemsToCreate)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> ServerClient.CreateDataMonitoredItem()");
            }

            CreateMonitoredAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                MonitoredItemCreateResultCollection results = new MonitoredItemCreateResultCollection(itemsToCreate.Count);
                List<NodeAttributeOperationHandle> operationHandles = new List<NodeAttributeOperationHandle>(itemsToCreate.Count);
                Dictionary<IIOManager, TransactionHandle> transactions = new Dictionary<IIOManager, TransactionHandle>();

                requestData = new CreateMonitoredAsyncRequestData()
                {
                    Context = context,
                    Requests = itemsToCreate
                };

                requestData.Results = results;
                requestData.MonitoredItems = new List<MonitoringData>();
                // The count covers every request, including requests that fail before they are
                // posted.
                requestData.OperationCount = requestData.Requests.Count;

                bool mustWait = false;

                // This loop keeps results and MonitoredItems in step with itemsToCreate by adding
                // exactly one entry to each list for every request.
                for (int ii = 0; ii < itemsToCreate.Count; ii++)
                {
                    NodeAttributeHandle nodeHandle = null;

                    // Monitoring is resolved to a node and attribute handle, in the same way as a
                    // read of that attribute.
                    StatusCode error = m_server.RootNodeManager.GetNodeHandle(
                        context,
                        itemsToCreate[ii].ItemToMonitor.NodeId,
                        itemsToCreate[ii].ItemToMonitor.AttributeId,
                        out nodeHandle);

                    if (StatusCode.IsBad(error))
                    {
                        results.Add(new MonitoredItemCreateResult() { StatusCode = error });
                        requestData.MonitoredItems.Add(null);
                        mustWait |= requestData.OperationComplete();
                        continue;
                    }

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(nodeHandle.IOManager, out transaction))
                    {
                        // begin a transaction to make creating fast.
                        error = nodeHandle.IOManager.BeginDataTransaction(
                            context,
                            (uint)itemsToCreate.Count,
                            0,
                            TimestampsToReturn.Both,
                            TransactionType.CreateMonitoredItems,
                            (StartDataMonitoringCompleteEventHandler)OnCreateDataMonitoredItemsComplete,
                            requestData,
                            out transaction);

                        // A failed transaction start fails only this item. The next item of the
                        // same IO manager tries again.
                        if (StatusCode.IsBad(error))
                        {
                            results.Add(new MonitoredItemCreateResult() { StatusCode = error });
                            requestData.MonitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(nodeHandle.IOManager, transaction);
                    }

                    // add details to the operation handle to allow the creates to be scheduled optimally.
                    operationHandles.Add(new NodeAttributeOperationHandle(nodeHandle) { Index = ii, Transaction = transaction });
                    // Both lists get a null here. The posting loop replaces the MonitoredItems
                    // entry with a new MonitoringData, and a callback or posting error fills
                    // results.
                    results.Add(null);
                    requestData.MonitoredItems.Add(null);
                }

                if (operationHandles.Count > 0)
                {
                    // post all create requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        NodeAttributeOperationHandle operationHandle = operationHandles[ii];

                        // The request is fetched by its original index, because operationHandles
                        // skips requests that failed early.
                        MonitoredItemCreateRequest request = requestData.Requests[operationHandle.Index];

                        // For requests built by the two public overloads, UserData is one of these
                        // two types. For any other UserData both casts give null and callback
                        // stays null.
                        InternalClientFastDataMonitoredItem fastItem = requestData.Requests[operationHandle.Index].UserData as InternalClientFastDataMonitoredItem;
                        InternalClientFullDataMonitoredItem fullItem = requestData.Requests[operationHandle.Index].UserData as InternalClientFullDataMonitoredItem;

                        // initialize monitoring data object.
                        MonitoringData monitoringData = requestData.MonitoredItems[operationHandle.Index] = new MonitoringData();
                        // callback is what the IO manager invokes with new values: the local
                        // MonitoredItem's OnDataChanged for full items, or the fast item's own
                        // Callback.
                        DataChangeEventHandler callback = null;

                        if (fullItem != null)
                        {
                            // initialize trival monitored item for use by this class.
                            uint queueSize = request.RequestedParameters.QueueSize;

                            if (m_limits.MaxDataValueQueueSize < queueSize)
                            {
                                queueSize = m_limits.MaxDataValueQueueSize;
                            }

                            // A queue size of zero becomes 1, so the local monitored item always
                            // holds the latest value. For example, a request for 0 gives 1, and a
                            // request above MaxDataValueQueueSize is cut to that limit.
                            if (queueSize == 0)
                            {
                                queueSize = 1;
                            }

                            // The local item uses the request's monitoring mode, client handle and
                            // discard policy with the adjusted queue size, and it keeps both
                            // timestamps.
                            monitoringData.MonitoredItem = new MonitoredItem(
                                requestData.Context,
                                TimestampsToReturn.Both,
                                request.MonitoringMode,
                                request.RequestedParameters.ClientHandle,
                                queueSize,
                                request.RequestedParameters.DiscardOldest);

                            // Full items buffer notifications in a local MonitoredItem and deliver
                            // them later through DoDataChanged. Fast items hand the manager's
                            // callback their own delegate directly.
                            monitoringData.DataChangeCallback = fullItem.Callback;
                            monitoringData.CallbackData = fullItem.CallbackData;

                            // The IO manager is given the local item's OnDataChanged, not
                            // fullItem.Callback. fullItem.Callback is reached later through
                            // DataChangeCallback in DoDataChanged.
                            callback = monitoringData.MonitoredItem.OnDataChanged;
                        }
                        else if (fastItem != null)
                        {
                            callback = fastItem.Callback;
                        }

                        // NextUniqueId supplies a fresh id for each monitored item started here.
                        StatusCode error = operationHandle.IOManager.BeginStartDataMonitoring(
                            operationHandles[ii],
                            m_server.NextUniqueId,
                            itemsToCreate[operationHandle.Index],
                            callback);

                        // A failed start leaves the MonitoringData at this index unused. It is not
                        // registered, because only the create completion adds entries to
                        // m_monitoredItems.
                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandle.Index] = new MonitoredItemCreateResult() { StatusCode = error };
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the requests were posted.
                        // this is because requests are scheduled asynchronously.
                    }

                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IIOManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishDataTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                // Entries still null at this point are creates that had not completed by the
                // deadline.
                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= ServerClient.CreateDataMonitoredItem()");
                }
            }
        }

        /// <summary>
        /// Called when a monitored item has new data.
        /// </summary>
        private void OnDataChanged(object state)
        {
            // Notifications are moved onto the thread pool so the manager's notifying thread is
            // not blocked by user callbacks.
            m_server.RunInThreadPool(this.DoDataChanged, state);
        }

        /// <summary>
        /// Called when the thread pool runs the data change notification.
        /// </summary>
        private void DoDataChanged(object data, StatusCode error)
        {
            // A bad status means the thread pool dropped the work item, so no notifications are
            // delivered.
            if (StatusCode.IsBad(error))
            {
                if (TraceBase<TraceStackModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceStackModuleInfo>.ProgramFlow("ServerInternalClient: DoDataChanged Aborted.");
                }

                return;
            }

            try
            {
                // data is the MonitoringData that the create completion passed to
                // CreationComplete. Anything else is ignored.
                MonitoringData monitoringData = data as MonitoringData;

                if (monitoringData != null)
                {
                    // Publish gets a fresh queue on each run.
                    Queue<MonitoredItemNotification> values = new Queue<MonitoredItemNotification>();

                    // If Publish reports data, the queued values go to the callback one by one, in
                    // queue order. Otherwise the event queue is published so it is drained as
                    // well.
                    if (monitoringData.MonitoredItem.Publish(m_server.DefaultRequestContext, values))
                    {
                        if (monitoringData.DataChangeCallback != null)
                        {
                            while (values.Count > 0)
                            {
                                // Each notification is passed along with the item handle and the
                                // callback data supplied at creation.
                                monitoringData.DataChangeCallback.Invoke(
                                    m_server.DefaultRequestContext,
                                    monitoringData.ItemHandle,
                                    values.Dequeue(),
                                    monitoringData.CallbackData);
                            }
                        }

                        return;
                    }

                    Queue<EventFieldList> events = new Queue<EventFieldList>();
                    monitoringData.MonitoredItem.Publish(m_server.DefaultRequestContext, events);
                }
            }
            catch (Exception e)
            {
                // An exception from a user callback ends delivery of the values still queued in
                // this run. Later runs are not affected.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error invoking internal client notification callbacks.");
            }
        }

        /// <summary>
        /// Per-item state built during creation and registered in m_monitoredItems after a
        /// successful create.
        /// </summary>
        private class MonitoringData
        {
            /// <summary>
            /// Assigned in the create completion for both fast and full items. Modify, delete and
            /// SetMonitoringMode reach the IO or event manager through it.
            /// </summary>
            public MonitoredItemHandle ItemHandle;
            /// <summary>
            /// Set only for full items. A null value marks a fast item in the modify completions
            /// and in SetMonitoringMode.
            /// </summary>
            public MonitoredItem MonitoredItem;
            /// <summary>
            /// Used for full data items and invoked from DoDataChanged.
            /// </summary>
            public InternalClientDataChangeEventHandler DataChangeCallback;
            /// <summary>
            /// Used for full event items and invoked from DoOnEvent.
            /// </summary>
            public InternalClientEventEventHandler EventCallback;
            /// <summary>
            /// Passed back unchanged to the caller's data or event callback.
            /// </summary>
            public object CallbackData;
        }

        /// <summary>
        /// Called when a create request completes.
        /// </summary>
        private void OnCreateDataMonitoredItemsComplete(
            NodeAttributeOperationHandle operationHandle,
            object callbackData,
            MonitoredItemHandle itemHandle,
            DataMonitoringResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnCreateDataMonitoredItemsComplete");
            }

            try
            {
                CreateMonitoredAsyncRequestData requestData = callbackData as CreateMonitoredAsyncRequestData;

                // Declared outside the lock so the registration step below can use it after the
                // request lock has been released.
                MonitoringData monitoringData = null;

                // Results are recorded under the request lock. The registration in
                // m_monitoredItems is done afterwards, under m_lock, so the two locks are never
                // held together.
                lock (requestData)
                {
                    if (result.StatusCode.IsGood())
                    {
                        MonitoredItemCreateRequest request = requestData.Requests[operationHandle.Index];

                        // update monitoring data.
                        monitoringData = requestData.MonitoredItems[operationHandle.Index];

                        // ItemHandle is stored for both kinds of item, because later modify and
                        // delete calls for fast items need it too.
                        monitoringData.ItemHandle = itemHandle;

                        // Only full items have a local MonitoredItem to finish. A fast item's
                        // result carries just the id the manager assigned.
                        if (request.UserData is InternalClientFullDataMonitoredItem)
                        {
                            // CreationComplete is given OnDataChanged and monitoringData, and what
                            // it returns becomes the caller's result for this index.
                            requestData.Results[operationHandle.Index] = monitoringData.MonitoredItem.CreationComplete(
                                itemHandle,
                                OnDataChanged,
                                monitoringData,
                                result);
                        }
                        else
                        {
                            // The fast result holds only MonitoredItemId. Its other fields keep
                            // their defaults.
                            requestData.Results[operationHandle.Index] = new MonitoredItemCreateResult()
                            {
                                MonitoredItemId = monitoringData.ItemHandle.MonitoredItemId
                            };
                        }
                    }
                    else
                    {
                        requestData.Results[operationHandle.Index] = new MonitoredItemCreateResult() { StatusCode = result.StatusCode };
                    }

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }

                // Only items that were created successfully are registered, keyed by
                // MonitoredItemId. Modify, delete and SetMonitoringMode find items only through
                // this map. Dictionary.Add throws on a duplicate id, and the catch below logs
                // that.
                if (monitoringData != null)
                {
                    // save monitored item internally for later use.
                    lock (m_lock)
                    {
                        m_monitoredItems.Add(monitoringData.ItemHandle.MonitoredItemId, monitoringData);
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnCreateDataMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnCreateDataMonitoredItemsComplete");
                }
            }
        }

        /// <summary>
        /// Shared by data and event modify. MonitoredItems holds the registered MonitoringData for
        /// each index, or null for ids that failed early, so the completion can update the local
        /// item.
        /// </summary>
        private class ModifyMonitoredAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public IList<MonitoredItemModifyRequest> Requests { get; set; }
            public List<MonitoringData> MonitoredItems { get; set; }
            public List<MonitoredItemModifyResult> Results { get; set; }
            #endregion
        }

        /// <summary>
        /// Modifies data monitored items created by this instance. Each id is looked up in
        /// m_monitoredItems, the request goes to the IO manager named in the item's handle, and the
        /// completion updates the local MonitoredItem of full items. Unknown ids give
        /// BadMonitoredItemIdInvalid.
        /// </summary>
        public List<MonitoredItemModifyResult> ModifyDataMonitoredItems(RequestContext context, IList<MonitoredItemModifyRequest> itemsToModify)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> ServerClient.ModifyDataMonitoredItem()");
            }

            ModifyMonitoredAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                MonitoredItemModifyResultCollection results = new MonitoredItemModifyResultCollection(itemsToModify.Count);
                List<MonitoredItemOperationHandle> operationHandles = new List<MonitoredItemOperationHandle>(itemsToModify.Count);
                Dictionary<IIOManager, TransactionHandle> transactions = new Dictionary<IIOManager, TransactionHandle>();

                requestData = new ModifyMonitoredAsyncRequestData()
                {
                    Context = context,
                    Requests = itemsToModify,
                    MonitoredItems = new List<MonitoringData>(),
                    Results = results,
                    OperationCount = itemsToModify.Count
                };

                bool mustWait = false;

                for (int ii = 0; ii < itemsToModify.Count; ii++)
                {
                    MonitoringData monitoringData = null;

                    // m_lock is held only for the lookup and the early-failure bookkeeping, never
                    // while calling into an IO manager.
                    lock (m_lock)
                    {
                        // lookup monitored item.
                        if (!m_monitoredItems.TryGetValue(itemsToModify[ii].MonitoredItemId, out monitoringData))
                        {
                            results.Add(new MonitoredItemModifyResult() { StatusCode = StatusCodes.BadMonitoredItemIdInvalid });
                            requestData.MonitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            // continue leaves the lock block and releases m_lock before the next
                            // id.
                            continue;
                        }
                    }

                    // lookup monitored node.
                    MonitoredItemHandle itemHandle = monitoringData.ItemHandle;

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(itemHandle.IOManager, out transaction))
                    {
                        // begin a transaction to make modifying fast.
                        StatusCode error = itemHandle.IOManager.BeginDataTransaction(
                            context,
                            (uint)itemsToModify.Count,
                            0,
                            TimestampsToReturn.Both,
                            TransactionType.ModifyMonitoredItems,
                            (ModifyDataMonitoringCompleteEventHandler)OnModifyDataMonitoredItemsComplete,
                            requestData,
                            out transaction);

                        // A failed transaction start fails only this id. The next id for the same
                        // IO manager tries again.
                        if (StatusCode.IsBad(error))
                        {
                            results.Add(new MonitoredItemModifyResult() { StatusCode = error });
                            requestData.MonitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(itemHandle.IOManager, transaction);
                    }

                    // add details to the operation handle to allow the modifys to be scheduled optimally.
                    operationHandles.Add(new MonitoredItemOperationHandle(itemHandle) { Index = ii, Transaction = transaction });
                    // The result slot stays null until the completion or a posting error fills it.
                    // monitoringData is kept at the same index for the callback.
                    results.Add(null);
                    requestData.MonitoredItems.Add(monitoringData);
                }

                if (operationHandles.Count > 0)
                {
                    // post all modify requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        // itemsToModify at the original Index carries the requested parameters for
                        // this item.
                        StatusCode error = operationHandles[ii].IOManager.BeginModifyDataMonitoring(
                           operationHandles[ii],
                           itemsToModify[operationHandles[ii].Index]);

                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandles[ii].Index] = new MonitoredItemModifyResult() { StatusCode = error };
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the requests were posted.
                        // this is because requests are scheduled asynchronously.
                    }

                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IIOManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishDataTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                // A modify still pending at the deadline leaves null at its index.
                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= ServerClient.ModifyDataMonitoredItem()");
                }
            }
        }

        /// <summary>
        /// Called when a modify request completes.
        /// </summary>
        private void OnModifyDataMonitoredItemsComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            DataMonitoringResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnModifyDataMonitoredItemsComplete");
            }

            try
            {
                ModifyMonitoredAsyncRequestData requestData = callbackData as ModifyMonitoredAsyncRequestData;

                lock (requestData)
                {
                    if (result.StatusCode.IsGood())
                    {
                        // Not null here, because only indexes with a registered item were posted,
                        // and each of those stored its MonitoringData.
                        MonitoringData monitoringData = requestData.MonitoredItems[operationHandle.Index];

                        // Fast items have no local MonitoredItem, so they get an empty, default
                        // result.
                        if (monitoringData.MonitoredItem != null)
                        {
                            // For full items, the local MonitoredItem builds the result from the
                            // manager's DataMonitoringResult.
                            requestData.Results[operationHandle.Index] = monitoringData.MonitoredItem.ModificationComplete(
                                TimestampsToReturn.Both,
                                result);
                        }
                        else
                        {
                            requestData.Results[operationHandle.Index] = new MonitoredItemModifyResult();
                        }
                    }
                    else
                    {
                        requestData.Results[operationHandle.Index] = new MonitoredItemModifyResult() { StatusCode = result.StatusCode };
                    }

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnModifyDataMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnModifyDataMonitoredItemsComplete");
                }
            }
        }

        /// <summary>
        /// Results is the list returned to the caller. A delete needs no per-item state beyond the
        /// index and the item id in the operation handle.
        /// </summary>
        private class DeleteMonitoredAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public List<StatusCode> Results { get; set; }
            #endregion
        }

        /// <summary>
        /// Stops monitoring for the given ids. The IO manager comes from the stored item handle,
        /// and the entry in m_monitoredItems is removed in the completion callback, not here.
        /// </summary>
        public List<StatusCode> DeleteDataMonitoredItems(RequestContext context, IList<uint> itemsToDelete)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> ServerClient.DeleteDataMonitoredItem()");
            }

            DeleteMonitoredAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                StatusCodeCollection results = new StatusCodeCollection(itemsToDelete.Count);
                List<MonitoredItemOperationHandle> operationHandles = new List<MonitoredItemOperationHandle>(itemsToDelete.Count);
                Dictionary<IIOManager, TransactionHandle> transactions = new Dictionary<IIOManager, TransactionHandle>();

                requestData = new DeleteMonitoredAsyncRequestData()
                {
                    Context = context,
                    Results = results,
                    OperationCount = itemsToDelete.Count
                };

                bool mustWait = false;

                for (int ii = 0; ii < itemsToDelete.Count; ii++)
                {
                    MonitoringData monitoringData = null;

                    lock (m_lock)
                    {
                        // lookup monitored item.
                        if (!m_monitoredItems.TryGetValue(itemsToDelete[ii], out monitoringData))
                        {
                            results.Add(StatusCodes.BadMonitoredItemIdInvalid);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }
                    }

                    // lookup monitored node.
                    MonitoredItemHandle itemHandle = monitoringData.ItemHandle;

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(itemHandle.IOManager, out transaction))
                    {
                        // begin a transaction to make deleting fast.
                        StatusCode error = itemHandle.IOManager.BeginDataTransaction(
                            context,
                            (uint)itemsToDelete.Count,
                            0,
                            TimestampsToReturn.Neither,
                            TransactionType.DeleteMonitoredItems,
                            (StopMonitoringCompleteEventHandler)OnDeleteDataMonitoredItemsComplete,
                            requestData,
                            out transaction);

                        if (StatusCode.IsBad(error))
                        {
                            results.Add(error);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(itemHandle.IOManager, transaction);
                    }

                    // add details to the operation handle to allow the deletes to be scheduled optimally.
                    operationHandles.Add(new MonitoredItemOperationHandle(itemHandle) { Index = ii, Transaction = transaction });
                    // BadTimeout stays as the result for any delete whose completion has not
                    // arrived by the deadline.
                    results.Add(StatusCodes.BadTimeout);
                }

                if (operationHandles.Count > 0)
                {
                    // post all delete requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        // Only the operation handle is passed, since it already identifies the
                        // item to stop.
                        StatusCode error = operationHandles[ii].IOManager.BeginStopDataMonitoring(operationHandles[ii]);

                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandles[ii].Index] = error;
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the requests were posted.
                        // this is because requests are scheduled asynchronously.
                    }

                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IIOManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishDataTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                // An id whose completion had not arrived by the deadline reports BadTimeout and
                // stays registered unless a completion for it arrives later.
                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= ServerClient.DeleteDataMonitoredItem()");
                }
            }
        }

        /// <summary>
        /// Records the stop status and then removes the item from m_monitoredItems. The request
        /// lock and m_lock are taken one after the other here.
        /// </summary>
        private void OnDeleteDataMonitoredItemsComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            StatusCode result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnDeleteDataMonitoredItemsComplete");
            }

            try
            {
                DeleteMonitoredAsyncRequestData requestData = callbackData as DeleteMonitoredAsyncRequestData;

                lock (requestData)
                {
                    requestData.Results[operationHandle.Index] = result;

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }

                // remove monitored item.
                lock (m_lock)
                {
                    // The entry is removed whatever status the delete returned, so later calls
                    // with this id report BadMonitoredItemIdInvalid.
                    m_monitoredItems.Remove(operationHandle.MonitoredItemId);
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnDeleteDataMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnDeleteDataMonitoredItemsComplete");
                }
            }
        }
        #endregion

        #region Event Monitoring Methods
        /// <summary>
        /// Creates the event monitored items.
        /// </summary>
        public List<MonitoredItemCreateResult> CreateEventMonitoredItems(RequestContext context, IList<InternalClientFastEventMonitoredItem> monitoredItems)
        {
            List<MonitoredItemCreateRequest> itemsToCreate = new List<MonitoredItemCreateRequest>();

            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                MonitoredItemCreateRequest request = new MonitoredItemCreateRequest();

                // A null item still gets a request with default settings, so results stay aligned
                // with the input list.
                if (monitoredItems[ii] != null)
                {
                    // Event items monitor the node's EventNotifier attribute, with a
                    // SamplingInterval of 0.
                    request.ItemToMonitor.NodeId = monitoredItems[ii].NodeId;
                    request.ItemToMonitor.AttributeId = Attributes.EventNotifier;
                    request.MonitoringMode = MonitoringMode.Reporting;

                    request.RequestedParameters.SamplingInterval = 0;
                    request.RequestedParameters.QueueSize = monitoredItems[ii].QueueSize;
                    request.RequestedParameters.DiscardOldest = monitoredItems[ii].DiscardOldest;

                    // Each fast item gets its own EventFilter, built from its select clauses.
                    EventFilter filter = new EventFilter();

                    // The select clauses are copied into a new EventFilter; a null list gives a
                    // filter with no select clauses.
                    if (monitoredItems[ii].SelectClause != null)
                    {
                        filter.SelectClauses.AddRange(monitoredItems[ii].SelectClause);
                    }

                    request.RequestedParameters.Filter = new ExtensionObject(filter);
                }

                // UserData is set even when the item is null, and in that case it is null.
                request.UserData = monitoredItems[ii];
                itemsToCreate.Add(request);
            }

            return CreateEventMonitoredItems(context, itemsToCreate);
        }

        /// <summary>
        /// Creates the event monitored items.
        /// </summary>
        public List<MonitoredItemCreateResult> CreateEventMonitoredItems(RequestContext context, IList<InternalClientFullEventMonitoredItem> monitoredItems)
        {
            List<MonitoredItemCreateRequest> itemsToCreate = new List<MonitoredItemCreateRequest>();

            for (int ii = 0; ii < monitoredItems.Count; ii++)
            {
                MonitoredItemCreateRequest request = new MonitoredItemCreateRequest();

                if (monitoredItems[ii] != null)
                {
                    request.ItemToMonitor.NodeId = monitoredItems[ii].NodeId;
                    request.ItemToMonitor.AttributeId = Attributes.EventNotifier;
                    request.MonitoringMode = MonitoringMode.Reporting;

                    request.RequestedParameters.SamplingInterval = 0;
                    request.RequestedParameters.QueueSize = monitoredItems[ii].QueueSize;
                    request.RequestedParameters.DiscardOldest = monitoredItems[ii].DiscardOldest;
                    // The full item's filter is cast to IEncodeable and wrapped as it is. No
                    // select clauses are added here.
                    request.RequestedParameters.Filter = new ExtensionObject((IEncodeable)monitoredItems[ii].Filter);
                }

                request.UserData = monitoredItems[ii];
                itemsToCreate.Add(request);
            }

            return CreateEventMonitoredItems(context, itemsToCreate);
        }

        /// <summary>
        /// Creates the event monitored items.
        /// </summary>
        private List<MonitoredItemCreateResult> CreateEventMonitoredItems(RequestContext context, IList<MonitoredItemCreateRequest> itemsToCreate)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> ServerClient.CreateEventMonitoredItem()");
            }

            CreateMonitoredAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                MonitoredItemCreateResultCollection results = new MonitoredItemCreateResultCollection(itemsToCreate.Count);
                // Event creation uses notifier handles and event managers, where data creation
                // uses node handles and IO managers.
                List<NotifierOperationHandle> operationHandles = new List<NotifierOperationHandle>(itemsToCreate.Count);
                // One event transaction per event manager.
                Dictionary<IEventManager, TransactionHandle> transactions = new Dictionary<IEventManager, TransactionHandle>();

                requestData = new CreateMonitoredAsyncRequestData()
                {
                    Context = context,
                    Requests = itemsToCreate
                };

                requestData.Results = results;
                requestData.MonitoredItems = new List<MonitoringData>();
                requestData.OperationCount = requestData.Requests.Count;

                bool mustWait = false;

                for (int ii = 0; ii < itemsToCreate.Count; ii++)
                {
                    NotifierHandle nodeHandle = null;

                    // The notifier handle is resolved from the node id alone. The attribute set on
                    // the request is not part of this lookup.
                    StatusCode error = m_server.RootNodeManager.GetNotifierHandle(
                        context,
                        itemsToCreate[ii].ItemToMonitor.NodeId,
                        out nodeHandle);

                    if (StatusCode.IsBad(error))
                    {
                        results.Add(new MonitoredItemCreateResult() { StatusCode = error });
                        requestData.MonitoredItems.Add(null);
                        mustWait |= requestData.OperationComplete();
                        continue;
                    }

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(nodeHandle.EventManager, out transaction))
                    {
                        // begin a transaction to make creating fast.
                        error = nodeHandle.EventManager.BeginEventTransaction(
                            context,
                            (uint)itemsToCreate.Count,
                            TransactionType.CreateMonitoredItems,
                            (StartEventMonitoringCompleteEventHandler)OnCreateEventMonitoredItemsComplete,
                            requestData,
                            out transaction);

                        if (StatusCode.IsBad(error))
                        {
                            results.Add(new MonitoredItemCreateResult() { StatusCode = error });
                            requestData.MonitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(nodeHandle.EventManager, transaction);
                    }

                    // add details to the operation handle to allow the creates to be scheduled optimally.
                    operationHandles.Add(new NotifierOperationHandle(nodeHandle) { Index = ii, Transaction = transaction });
                    results.Add(null);
                    requestData.MonitoredItems.Add(null);
                }

                if (operationHandles.Count > 0)
                {
                    // post all create requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        NotifierOperationHandle operationHandle = operationHandles[ii];

                        MonitoredItemCreateRequest request = requestData.Requests[operationHandle.Index];

                        InternalClientFastEventMonitoredItem fastItem = requestData.Requests[operationHandle.Index].UserData as InternalClientFastEventMonitoredItem;
                        InternalClientFullEventMonitoredItem fullItem = requestData.Requests[operationHandle.Index].UserData as InternalClientFullEventMonitoredItem;

                        // initialize monitoring data object.
                        MonitoringData monitoringData = requestData.MonitoredItems[operationHandle.Index] = new MonitoringData();
                        // callback is the local item's OnEvent for full items, or the fast item's
                        // own Callback. It stays null for any other UserData.
                        EventNotificationEventHandler callback = null;

                        if (fullItem != null)
                        {
                            // initialize trival monitored item for use by this class.
                            uint queueSize = request.RequestedParameters.QueueSize;

                            if (m_limits.MaxDataValueQueueSize < queueSize)
                            {
                                queueSize = m_limits.MaxEventQueueSize;
                            }

                            // MinEventQueueSize is a floor, so an event item always gets at least
                            // that much queue space.
                            if (m_limits.MinEventQueueSize > queueSize)
                            {
                                queueSize = m_limits.MinEventQueueSize;
                            }

                            // The local event item is built the same way as a data item, with the
                            // queue size adjusted above.
                            monitoringData.MonitoredItem = new MonitoredItem(
                                requestData.Context,
                                TimestampsToReturn.Both,
                                request.MonitoringMode,
                                request.RequestedParameters.ClientHandle,
                                queueSize,
                                request.RequestedParameters.DiscardOldest);

                            monitoringData.EventCallback = fullItem.Callback;
                            monitoringData.CallbackData = fullItem.CallbackData;

                            // The event manager is given the local item's OnEvent.
                            // fullItem.Callback is reached later through EventCallback in
                            // DoOnEvent.
                            callback = monitoringData.MonitoredItem.OnEvent;
                        }
                        else if (fastItem != null)
                        {
                            callback = fastItem.Callback;
                        }

                        // The argument order differs from the data path: the request comes before
                        // the unique id here.
                        StatusCode error = operationHandle.EventManager.BeginStartEventMonitoring(
                            operationHandles[ii],
                            itemsToCreate[operationHandle.Index],
                            m_server.NextUniqueId,
                            callback);

                        // A failed start is not registered, because only
                        // OnCreateEventMonitoredItemsComplete adds entries to m_monitoredItems.
                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandle.Index] = new MonitoredItemCreateResult() { StatusCode = error };
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the requests were posted.
                        // this is because requests are scheduled asynchronously.
                    }

                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IEventManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishEventTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= ServerClient.CreateEventMonitoredItem()");
                }
            }
        }

        /// <summary>
        /// Called when a monitored item has new events.
        /// </summary>
        private void OnEvent(object state)
        {
            // Event notifications run on the thread pool so the notifying thread is not held up by
            // user callbacks.
            m_server.RunInThreadPool(this.DoOnEvent, state);
        }

        /// <summary>
        /// Called when the thread pool runs the event notification.
        /// </summary>
        private void DoOnEvent(object data, StatusCode error)
        {
            // A bad status from the thread pool ends the run before anything is published.
            if (StatusCode.IsBad(error))
            {
                if (TraceBase<TraceStackModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceStackModuleInfo>.ProgramFlow("ServerInternalClient: DoOnEvent Aborted.");
                }

                return;
            }

            try
            {
                // data is the MonitoringData passed to CreationComplete at creation. Anything else
                // is ignored.
                MonitoringData monitoringData = data as MonitoringData;

                if (monitoringData != null)
                {
                    Queue<EventFieldList> events = new Queue<EventFieldList>();

                    // Events are delivered one at a time, in queue order, through the caller's
                    // callback.
                    if (monitoringData.MonitoredItem.Publish(m_server.DefaultRequestContext, events))
                    {
                        if (monitoringData.EventCallback != null)
                        {
                            while (events.Count > 0)
                            {
                                // Each event is passed with the local item's ItemHandle and the
                                // callback data from creation.
                                monitoringData.EventCallback.Invoke(
                                    m_server.DefaultRequestContext,
                                    monitoringData.MonitoredItem.ItemHandle,
                                    events.Dequeue(),
                                    monitoringData.CallbackData);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from a callback ends delivery of the events still queued in this
                // run.
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error invoking internal client notification callbacks.");
            }
        }

        /// <summary>
        /// Called when a create request completes.
        /// </summary>
        private void OnCreateEventMonitoredItemsComplete(
            NotifierOperationHandle operationHandle,
            object callbackData,
            MonitoredItemHandle itemHandle,
            EventMonitoringResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnCreateEventMonitoredItemsComplete");
            }

            try
            {
                CreateMonitoredAsyncRequestData requestData = callbackData as CreateMonitoredAsyncRequestData;

                // Stays null for a failed create, so the registration step below is skipped.
                MonitoringData monitoringData = null;

                lock (requestData)
                {
                    if (result.StatusCode.IsGood())
                    {
                        MonitoredItemCreateRequest request = requestData.Requests[operationHandle.Index];

                        // update monitoring data.
                        monitoringData = requestData.MonitoredItems[operationHandle.Index];

                        monitoringData.ItemHandle = itemHandle;

                        // Only full event items have a local MonitoredItem. CreationComplete is
                        // given OnEvent and monitoringData, and OnEvent runs DoOnEvent on the
                        // thread pool.
                        if (request.UserData is InternalClientFullEventMonitoredItem)
                        {
                            requestData.Results[operationHandle.Index] = monitoringData.MonitoredItem.CreationComplete(
                                itemHandle,
                                OnEvent,
                                monitoringData,
                                result);
                        }
                        else
                        {
                            requestData.Results[operationHandle.Index] = new MonitoredItemCreateResult()
                            {
                                MonitoredItemId = monitoringData.ItemHandle.MonitoredItemId
                            };
                        }
                    }
                    else
                    {
                        requestData.Results[operationHandle.Index] = new MonitoredItemCreateResult() { StatusCode = result.StatusCode };
                    }

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }

                if (monitoringData != null)
                {
                    // save monitored item internally for later use.
                    lock (m_lock)
                    {
                        // Data and event items share m_monitoredItems, so an id of either kind is
                        // visible to the modify and delete methods of both kinds. A duplicate id
                        // makes Add throw, and the catch below logs it.
                        m_monitoredItems.Add(monitoringData.ItemHandle.MonitoredItemId, monitoringData);
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnCreateEventMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnCreateEventMonitoredItemsComplete");
                }
            }
        }

        /// <summary>
        /// Event counterpart of ModifyDataMonitoredItems. It does the same lookup in
        /// m_monitoredItems, but groups items by the EventManager in their handle and sends them
        /// with BeginModifyEventMonitoring.
        /// </summary>
        public List<MonitoredItemModifyResult> ModifyEventMonitoredItems(RequestContext context, IList<MonitoredItemModifyRequest> itemsToModify)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> ServerClient.ModifyEventMonitoredItem()");
            }

            ModifyMonitoredAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                MonitoredItemModifyResultCollection results = new MonitoredItemModifyResultCollection(itemsToModify.Count);
                List<MonitoredItemOperationHandle> operationHandles = new List<MonitoredItemOperationHandle>(itemsToModify.Count);
                Dictionary<IEventManager, TransactionHandle> transactions = new Dictionary<IEventManager, TransactionHandle>();

                requestData = new ModifyMonitoredAsyncRequestData()
                {
                    Context = context,
                    Requests = itemsToModify,
                    MonitoredItems = new List<MonitoringData>(),
                    Results = results,
                    OperationCount = itemsToModify.Count
                };

                bool mustWait = false;

                for (int ii = 0; ii < itemsToModify.Count; ii++)
                {
                    MonitoringData monitoringData = null;

                    lock (m_lock)
                    {
                        // lookup monitored item.
                        if (!m_monitoredItems.TryGetValue(itemsToModify[ii].MonitoredItemId, out monitoringData))
                        {
                            results.Add(new MonitoredItemModifyResult() { StatusCode = StatusCodes.BadMonitoredItemIdInvalid });
                            requestData.MonitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }
                    }

                    // lookup monitored node.
                    MonitoredItemHandle itemHandle = monitoringData.ItemHandle;

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(itemHandle.EventManager, out transaction))
                    {
                        // begin a transaction to make modifying fast.
                        StatusCode error = itemHandle.EventManager.BeginEventTransaction(
                            context,
                            (uint)itemsToModify.Count,
                            TransactionType.ModifyMonitoredItems,
                            (ModifyEventMonitoringCompleteEventHandler)OnModifyEventMonitoredItemsComplete,
                            requestData,
                            out transaction);

                        if (StatusCode.IsBad(error))
                        {
                            results.Add(new MonitoredItemModifyResult() { StatusCode = error });
                            requestData.MonitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(itemHandle.EventManager, transaction);
                    }

                    // add details to the operation handle to allow the modifys to be scheduled optimally.
                    operationHandles.Add(new MonitoredItemOperationHandle(itemHandle) { Index = ii, Transaction = transaction });
                    results.Add(null);
                    requestData.MonitoredItems.Add(monitoringData);
                }

                if (operationHandles.Count > 0)
                {
                    // post all modify requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        // itemsToModify at the original Index carries the requested parameters for
                        // this item.
                        StatusCode error = operationHandles[ii].EventManager.BeginModifyEventMonitoring(
                           operationHandles[ii],
                           itemsToModify[operationHandles[ii].Index]);

                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandles[ii].Index] = new MonitoredItemModifyResult() { StatusCode = error };
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the requests were posted.
                        // this is because requests are scheduled asynchronously.
                    }

                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IEventManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishEventTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= ServerClient.ModifyEventMonitoredItem()");
                }
            }
        }

        /// <summary>
        /// Called when a modify request completes.
        /// </summary>
        private void OnModifyEventMonitoredItemsComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData, EventMonitoringResult result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnModifyEventMonitoredItemsComplete");
            }

            try
            {
                ModifyMonitoredAsyncRequestData requestData = callbackData as ModifyMonitoredAsyncRequestData;

                lock (requestData)
                {
                    if (result.StatusCode.IsGood())
                    {
                        MonitoringData monitoringData = requestData.MonitoredItems[operationHandle.Index];

                        if (monitoringData.MonitoredItem != null)
                        {
                            // The event form of ModificationComplete takes only the result, with
                            // no timestamps argument.
                            requestData.Results[operationHandle.Index] = monitoringData.MonitoredItem.ModificationComplete(result);
                        }
                        else
                        {
                            requestData.Results[operationHandle.Index] = new MonitoredItemModifyResult();
                        }
                    }
                    else
                    {
                        requestData.Results[operationHandle.Index] = new MonitoredItemModifyResult() { StatusCode = result.StatusCode };
                    }

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnModifyEventMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnModifyEventMonitoredItemsComplete");
                }
            }
        }

        /// <summary>
        /// Event counterpart of DeleteDataMonitoredItems. Items are grouped by EventManager and
        /// stopped with BeginStopEventMonitoring, and removal from m_monitoredItems happens in the
        /// completion.
        /// </summary>
        public List<StatusCode> DeleteEventMonitoredItems(RequestContext context, IList<uint> itemsToDelete)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> ServerClient.DeleteEventMonitoredItem()");
            }

            DeleteMonitoredAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                StatusCodeCollection results = new StatusCodeCollection(itemsToDelete.Count);
                List<MonitoredItemOperationHandle> operationHandles = new List<MonitoredItemOperationHandle>(itemsToDelete.Count);
                Dictionary<IEventManager, TransactionHandle> transactions = new Dictionary<IEventManager, TransactionHandle>();

                requestData = new DeleteMonitoredAsyncRequestData()
                {
                    Context = context,
                    Results = results,
                    OperationCount = itemsToDelete.Count
                };

                bool mustWait = false;

                for (int ii = 0; ii < itemsToDelete.Count; ii++)
                {
                    MonitoringData monitoringData = null;

                    lock (m_lock)
                    {
                        // lookup monitored item.
                        if (!m_monitoredItems.TryGetValue(itemsToDelete[ii], out monitoringData))
                        {
                            results.Add(StatusCodes.BadMonitoredItemIdInvalid);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }
                    }

                    // lookup monitored node.
                    MonitoredItemHandle itemHandle = monitoringData.ItemHandle;

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(itemHandle.EventManager, out transaction))
                    {
                        // begin a transaction to make deleting fast.
                        StatusCode error = itemHandle.EventManager.BeginEventTransaction(
                            context,
                            (uint)itemsToDelete.Count,
                            TransactionType.DeleteMonitoredItems,
                            (StopMonitoringCompleteEventHandler)OnDeleteEventMonitoredItemsComplete,
                            requestData,
                            out transaction);

                        if (StatusCode.IsBad(error))
                        {
                            results.Add(error);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(itemHandle.EventManager, transaction);
                    }

                    // add details to the operation handle to allow the deletes to be scheduled optimally.
                    operationHandles.Add(new MonitoredItemOperationHandle(itemHandle) { Index = ii, Transaction = transaction });
                    // BadTimeout stays as the result for a delete that has not completed by the
                    // deadline.
                    results.Add(StatusCodes.BadTimeout);
                }

                if (operationHandles.Count > 0)
                {
                    // post all delete requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        StatusCode error = operationHandles[ii].EventManager.BeginStopEventMonitoring(operationHandles[ii]);

                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandles[ii].Index] = error;
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the requests were posted.
                        // this is because requests are scheduled asynchronously.
                    }

                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IEventManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishEventTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= ServerClient.DeleteEventMonitoredItem()");
                }
            }
        }

        /// <summary>
        /// Mirrors the data delete completion: the status is stored first under the request lock,
        /// then the entry is removed under m_lock.
        /// </summary>
        private void OnDeleteEventMonitoredItemsComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            StatusCode result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnDeleteEventMonitoredItemsComplete");
            }

            try
            {
                DeleteMonitoredAsyncRequestData requestData = callbackData as DeleteMonitoredAsyncRequestData;

                lock (requestData)
                {
                    requestData.Results[operationHandle.Index] = result;

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }

                // remove monitored item.
                lock (m_lock)
                {
                    // The entry is removed whatever status the delete returned.
                    m_monitoredItems.Remove(operationHandle.MonitoredItemId);
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnDeleteEventMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnDeleteEventMonitoredItemsComplete");
                }
            }
        }
        #endregion

        #region Monitoring Mode Methods
        /// <summary>
        /// MonitoringMode is the single mode applied to every item in the call. MonitoredItems
        /// holds each index's local MonitoredItem, or null for fast items and failed lookups, so
        /// the completion can update it.
        /// </summary>
        private class SetMonitoringModeAsyncRequestData : AsyncRequestData
        {
            #region Public Members
            public MonitoringMode MonitoringMode { get; set; }
            public List<MonitoredItem> MonitoredItems { get; set; }
            public List<StatusCode> Results { get; set; }
            #endregion
        }

        /// <summary>
        /// Changes the monitoring mode of items registered by this instance. Items are grouped by
        /// the IO manager in their handle, and the local MonitoredItem's mode changes only after
        /// the manager reports success.
        /// </summary>
        public List<StatusCode> SetMonitoringMode(RequestContext context, MonitoringMode monitoringMode, IList<uint> itemsToModify)
        {
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> ServerClient.SetMonitoringMode()");
            }

            SetMonitoringModeAsyncRequestData requestData = null;

            try
            {
                // initialize the results.
                StatusCodeCollection results = new StatusCodeCollection(itemsToModify.Count);
                // Holds one entry per id, aligned with results, so the posting loop and the
                // completion can index it by original position.
                List<MonitoredItem> monitoredItems = new List<MonitoredItem>();
                List<MonitoredItemOperationHandle> operationHandles = new List<MonitoredItemOperationHandle>(itemsToModify.Count);
                Dictionary<IIOManager, TransactionHandle> transactions = new Dictionary<IIOManager, TransactionHandle>();

                requestData = new SetMonitoringModeAsyncRequestData()
                {
                    Context = context,
                    MonitoringMode = monitoringMode,
                    MonitoredItems = monitoredItems,
                    Results = results,
                    OperationCount = itemsToModify.Count
                };

                bool mustWait = false;

                for (int ii = 0; ii < itemsToModify.Count; ii++)
                {
                    MonitoringData monitoringData = null;

                    lock (m_lock)
                    {
                        // lookup monitored item.
                        if (!m_monitoredItems.TryGetValue(itemsToModify[ii], out monitoringData))
                        {
                            results.Add(StatusCodes.BadMonitoredItemIdInvalid);
                            monitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }
                    }

                    // lookup monitored node.
                    MonitoredItemHandle itemHandle = monitoringData.ItemHandle;

                    TransactionHandle transaction = null;

                    // check for a transaction.
                    if (!transactions.TryGetValue(itemHandle.IOManager, out transaction))
                    {
                        // begin a transaction to make the changes fast.
                        StatusCode error = itemHandle.IOManager.BeginDataTransaction(
                            context,
                            (uint)itemsToModify.Count,
                            0,
                            TimestampsToReturn.Neither,
                            TransactionType.SetMonitoringMode,
                            (SetMonitoringModeCompleteEventHandler)OnSetMonitoringModeComplete,
                            requestData,
                            out transaction);

                        if (StatusCode.IsBad(error))
                        {
                            results.Add(error);
                            monitoredItems.Add(null);
                            mustWait |= requestData.OperationComplete();
                            continue;
                        }

                        transactions.Add(itemHandle.IOManager, transaction);
                    }

                    // add details to the operation handle to allow the requests to be scheduled optimally.
                    monitoredItems.Add(monitoringData.MonitoredItem);
                    operationHandles.Add(new MonitoredItemOperationHandle(itemHandle) { Index = ii, Transaction = transaction });
                    // BadTimeout stays as the result for any item whose mode change has not
                    // completed by the deadline.
                    results.Add(StatusCodes.BadTimeout);
                }

                if (operationHandles.Count > 0)
                {
                    // post all set monitoring mode requests.
                    for (int ii = 0; ii < operationHandles.Count; ii++)
                    {
                        // The current parameters of the local item are sent along with the new
                        // mode; a fast item has no local item and sends none.
                        MonitoredItem monitoredItem = monitoredItems[operationHandles[ii].Index];
                        MonitoringParameters parameters = (monitoredItem != null) ? monitoredItem.GetMonitoringParameters() : null;

                        // The same mode is sent for every item in the batch, together with that
                        // item's current parameters, or null.
                        StatusCode error = operationHandles[ii].IOManager.BeginSetDataMonitoringMode(operationHandles[ii], monitoringMode, parameters);

                        if (StatusCode.IsBad(error))
                        {
                            results[operationHandles[ii].Index] = error;
                            mustWait |= requestData.OperationComplete();
                        }

                        // check for wacky case where the completes have already arrived before the request was posted.
                        // this is because requests are scheduled asynchronously.
                    }

                    lock (requestData)
                    {
                        if (requestData.OperationCount > 0)
                        {
                            requestData.Event = new ManualResetEvent(false);
                            mustWait = true;
                        }
                    }
                }

                // finish all outstanding transaction.
                foreach (KeyValuePair<IIOManager, TransactionHandle> entry in transactions)
                {
                    entry.Key.FinishDataTransaction(entry.Value);
                }

                // only wait if there is some work to do.
                requestData.WaitForComplete(context, mustWait);

                return results;
            }
            finally
            {
                if (requestData != null)
                {
                    requestData.Dispose();
                }

                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= ServerClient.SetMonitoringMode()");
                }
            }
        }

        /// <summary>
        /// Stores the manager's status for the index and, on success, updates the local item's
        /// mode.
        /// </summary>
        private void OnSetMonitoringModeComplete(
            MonitoredItemOperationHandle operationHandle,
            object callbackData,
            StatusCode result,
            bool doNotBlockThread)
        {
            if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerModuleInfo>.ProgramFlow("=> ServerClient.OnDeleteDataMonitoredItemsComplete");
            }

            try
            {
                SetMonitoringModeAsyncRequestData requestData = callbackData as SetMonitoringModeAsyncRequestData;

                lock (requestData)
                {
                    // The local copy of the mode changes only when the IO manager accepted the
                    // change. This keeps GetMonitoringParameters consistent with the manager's
                    // state.
                    if (result.IsGood() && requestData.MonitoredItems[operationHandle.Index] != null)
                    {
                        requestData.MonitoredItems[operationHandle.Index].SetMonitoringMode(requestData.MonitoringMode);
                    }

                    // The status is stored whether or not a local item was updated.
                    requestData.Results[operationHandle.Index] = result;

                    if (requestData.OperationComplete())
                    {
                        if (requestData.Event != null)
                        {
                            requestData.Event.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                TraceBase<TraceServerModuleInfo>.Error(e, "Unexpected error processing OnDeleteDataMonitoredItemsComplete.");
            }
            finally
            {
                if (TraceBase<TraceServerModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerModuleInfo>.ProgramFlow("<= ServerClient.OnDeleteDataMonitoredItemsComplete");
                }
            }
        }
        #endregion

        #region AsyncRequestData Class
        /// <summary>
        /// Base for the synchronous wrappers. OperationCount starts at the number of operations and
        /// goes down once per operation, whether it fails locally or completes in a callback. Event
        /// is created only when work is still outstanding after everything is posted, so a waiter
        /// blocks only when a callback is still due.
        /// </summary>
        private abstract class AsyncRequestData : IDisposable
        {
            #region Public Members
            public RequestContext Context { get; set; }
            /// <summary>
            /// After construction this is changed only by OperationComplete, under lock(this), and
            /// read under the same lock by the posting code.
            /// </summary>
            public int OperationCount { get; set; }
            /// <summary>
            /// Null until the posting code finds work still outstanding. Callbacks set it only when
            /// it exists.
            /// </summary>
            public ManualResetEvent Event { get; set; }
            #endregion

            /// <summary>
            /// Releases any thread waiting on the event.
            /// </summary>
            public void Dispose()
            {
                // Setting the event before closing it wakes any thread still blocked in WaitOne
                // before the handle goes away.
                if (Event != null)
                {
                    try
                    {
                        Event.Set();
                        Event.Close();
                        // Clearing Event makes a second Dispose do nothing.
                        Event = null;
                    }
                    catch
                    {
                        // ignore errors while releasing the event.
                    }
                }
            }

            /// <summary>
            /// Decrements the outstanding operation count and returns true when all are done.
            /// </summary>
            public bool OperationComplete()
            {
                // Callbacks can arrive on other threads while the posting loop is still running,
                // so the decrement must be atomic.
                lock (this)
                {
                    // For example, a batch of 3 in which one lookup fails and two callbacks arrive
                    // goes 3, 2, 1, 0, and only the last call returns true.
                    OperationCount--;

                    // "<= 0" rather than "== 0" means a batch that started at zero operations also
                    // counts as complete.
                    if (OperationCount <= 0)
                    {
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Waits for the outstanding operations to complete or the deadline to expire.
            /// </summary>
            public void WaitForComplete(RequestContext context, bool needToBlock)
            {
                // needToBlock alone is not enough: if no event was created, the call returns at
                // once.
                if (needToBlock)
                {
                    ManualResetEvent waitEvent = Event;

                    if (waitEvent != null)
                    {
                        // A deadline of zero means no deadline, so the wait is unbounded.
                        if (context.OperationDeadline == 0)
                        {
                            waitEvent.WaitOne();
                            return;
                        }

                        // The deadline is an absolute tick count. For example, a deadline of 5000
                        // with a current tick of 4200 gives an 800 ms wait. A deadline already
                        // passed gives 0, which only polls the event. Any operation still pending
                        // then keeps its placeholder result.
                        double timeout = context.OperationDeadline - Utils.GetTickCount();
                        // The second argument is the exitContext flag of WaitOne. Any operation
                        // still pending when this returns keeps the placeholder in its result
                        // slot.
                        waitEvent.WaitOne(timeout > 0 ? (int)timeout : 0, false);
                    }
                }
            }
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Source of RootNodeManager, NextUniqueId, RunInThreadPool and DefaultRequestContext for
        /// the whole class.
        /// </summary>
        private ServerManager m_server;
        /// <summary>
        /// Keyed by MonitoredItemId. The create completions fill it and the delete completions
        /// empty it. Every access after construction is under m_lock.
        /// </summary>
        private Dictionary<uint, MonitoringData> m_monitoredItems;

        /// <summary>
        /// Read only while full data or event monitored items are created.
        /// </summary>
        private SubscriptionLimits m_limits;
        /// <summary>
        /// Guards m_monitoredItems. It is held only for the dictionary access and the early-failure
        /// bookkeeping, never across a call into an IO or event manager.
        /// </summary>
        private object m_lock = new object();
        #endregion
    }
}
