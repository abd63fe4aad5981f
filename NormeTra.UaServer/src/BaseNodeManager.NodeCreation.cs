using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Collections;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// The object used to access the information in the AddressSpace.
    /// </summary>
    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    {
        #region Private Methods

        /// <summary>
        /// Collects the non-hierarchical references of an instance declaration.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="type">The type.</param>
        /// <returns>The status code.</returns>
        private StatusCode CollectInstanceReferences(RequestContext context, FullyInstantiatedInstance instance, FullyInstantiatedType type)
        {
            // Each pass of the loop fetches one batch of references, and all batches are appended
            // to type.References. The loop runs while the browse hands back a continuation point.
            ContinuationPoint continuationPoint = null;
            do
            {
                List<ReferenceDescription> references = new List<UaBase.ReferenceDescription>();
                BrowseDescription description = new BrowseDescription();
                description.NodeId = instance.Node.NodeId;
                description.ReferenceTypeId = ReferenceTypeIds.NonHierarchicalReferences;
                description.BrowseDirection = BrowseDirection.Both;
                description.IncludeSubtypes = true;
                description.ResultMask = (uint)(BrowseResultMask.ReferenceTypeId | BrowseResultMask.IsForward | BrowseResultMask.NodeClass | BrowseResultMask.BrowseName);
                description.NodeClassMask = 0;

                // browse node at client level (to get pointers from "external type system")
                if (Server.InternalClient.Browse(context, null, 0, description, null, references, out continuationPoint).IsBad())
                {
                    // A failed browse only ends collection for this declaration. References from
                    // earlier passes stay, and the method still returns Good.
                    break;
                }

                foreach (ReferenceDescription reference in references)
                {
                    // Targets on other servers are skipped, so the NodeId cast below only ever
                    // sees local ids.
                    if (reference.NodeId.IsAbsolute)
                    {
                        continue;
                    }

                    // Type definition and modelling rule references are skipped so only
                    // cross-references between declarations end up in type.References.
                    if (reference.ReferenceTypeId == ReferenceTypeIds.HasTypeDefinition)
                    {
                        continue;
                    }

                    if (reference.ReferenceTypeId == ReferenceTypeIds.HasModellingRule)
                    {
                        continue;
                    }

                    string targetPath = null;
                    FullyInstantiatedInstance target;
                    if (type.Instances.TryGetValue((NodeId)reference.NodeId, out target))
                    {
                        targetPath = target.BrowsePath;
                    }

                    // The browse runs in both directions, so IsInverse is the negation of
                    // IsForward. This keeps the reference's direction as seen from the source
                    // declaration.
                    FullyInstantiatedReference type_reference = new FullyInstantiatedReference
                    {
                        SourceId = instance.Node.NodeId,
                        SourcePath = instance.BrowsePath,
                        ReferenceTypeId = reference.ReferenceTypeId,
                        IsInverse = !reference.IsForward,
                        TargetId = (NodeId)reference.NodeId,
                        TargetPath = targetPath
                    };

                    type.References.Add(type_reference);
                }
            } while (continuationPoint != null);

            return StatusCodes.Good;
        }

        /// <summary>
        /// Initializes the specified <see cref="FullyInstantiatedType" /> from the specified type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="nodeClass">The nodeClass of the type that must be instantiated.</param>
        /// <param name="typeId">The type Node Id.</param>
        /// <returns>The FullyInstantiatedType.</returns>
        private FullyInstantiatedType CreateFullyInstantiatedType(RequestContext context, NodeClass nodeClass, NodeId typeId)
        {
            // Expanded types are cached per typeId. A type is collected once and reused for every
            // later instance, so changes to a type after registration are not picked up here.
            FullyInstantiatedType type = m_server.TypeManager.FindFullyInstantiatedType(typeId);

            // already collected type declarations
            if (type != null)
            {
                return type;
            }

            // start by collecting all of the super types.
            Stack<Node> types = new Stack<Node>();
            // Declarations are collected from a stack of super types so that ancestors are walked
            // before the types derived from them.
            CollectSuperTypes(context, nodeClass, typeId, types);

            // create the initial list of instances.
            type = new FullyInstantiatedType();
            type.Hierarchy = new Dictionary<string, FullyInstantiatedInstance>();
            type.Instances = new Dictionary<NodeId, FullyInstantiatedInstance>();
            type.References = new List<FullyInstantiatedReference>();

            // process the types in the hierarchy from the supertypes to the subtypes.
            while (types.Count > 0)
            {
                // After the loop, TypeDefinition holds the last node popped. Callers read its
                // Description and, for variables, its DataType and ValueRank.
                type.TypeDefinition = types.Pop();

                // collect the hierarchy.
                CollectInstanceDeclarations(context, type.TypeDefinition.NodeId, String.Empty, type);
            }

            // collect the non-hierarchy references for each declaration.
            foreach (FullyInstantiatedInstance instance in type.Instances.Values)
            {
                // References are collected only after every level of the hierarchy has filled
                // Instances. Lookups into Instances therefore see the complete set of
                // declarations.
                CollectInstanceReferences(context, instance, type);
            }

            // The type is registered only once it is fully expanded, so a cache hit never returns
            // a partially built type.
            m_server.TypeManager.RegisterFullyInstantiatedType(typeId, type);
            return type;
        }

        /// <summary>
        /// Creates one or more node objects from a fully instantiated type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="referenceTypeId">Type of the reference.</param>
        /// <param name="typeDefinitionId">The TypeDefinitionId.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name of the node to create.</param>
        /// <param name="attributes">The attributes.</param>
        /// <param name="optionalBrowsePaths">The optional browse paths.</param>
        /// <returns>
        /// A new node object based on the type definition.
        /// </returns>
        private List<Node> CreateObjectNode(RequestContext context, BrowseHandle parent, NodeId referenceTypeId, NodeId typeDefinitionId, NodeId nodeId, QualifiedName browseName, ObjectAttributes attributes, IList<string> optionalBrowsePaths)
        {
            // check for override of default type definition.
            if (NodeId.IsNull(typeDefinitionId))
            {
                // With no type definition given, a plain BaseObjectType object is created.
                typeDefinitionId = ObjectTypeIds.BaseObjectType;
            }

            // create all mandatory nodes defined by the type.
            FullyInstantiatedType type = CreateFullyInstantiatedType(context, NodeClass.ObjectType, typeDefinitionId);

            // The description defaults to the type's own description. A Description attribute
            // applied in UpdateNode replaces it.
            ObjectNode source = new ObjectNode();
            source.NodeClass = NodeClass.Object;
            source.Description = type.TypeDefinition.Description;
            source.TypeDefinitionId = typeDefinitionId;

            // update with properties.
            UpdateNode(source, nodeId, browseName, attributes);

            // update with optional properties of object instance.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.EventNotifier) != 0)
            {
                // EventNotifier is copied only when its bit is set in SpecifiedAttributes;
                // otherwise the node keeps its default.
                source.EventNotifier = attributes.EventNotifier;
            }

            // add the declaration to the parent node.
            if (parent != null)
            {
                // Objects may be created without a parent. In that case no parent reference is
                // added.
                source.AddReference(referenceTypeId, true, parent.NodeId, false);
            }

            // The object and the declarations taken over from the type hierarchy are returned
            // together as one list.
            return CopyNodesFromHierarchy(source, type, optionalBrowsePaths);
        }

        /// <summary>
        /// Creates one or more node objects from a fully instantiated type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="referenceTypeId">Type of the reference.</param>
        /// <param name="typeDefinitionId">The TypeDefinitionId.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <param name="optionalBrowsePaths">The optional browse paths.</param>
        /// <returns>
        /// A new node object based on the type definition.
        /// </returns>
        private List<Node> CreateVariableNode(RequestContext context, BrowseHandle parent, NodeId referenceTypeId, NodeId typeDefinitionId, NodeId nodeId, QualifiedName browseName, VariableAttributes attributes, IList<string> optionalBrowsePaths)
        {
            // check for override of default type definition.
            if (NodeId.IsNull(typeDefinitionId))
            {
                // With no type definition given, a BaseDataVariableType variable is created.
                typeDefinitionId = VariableTypeIds.BaseDataVariableType;
            }

            // check that the data type reference is valid.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.DataType) != 0)
            {
                // An explicit DataType must name an existing DataType node. The check throws
                // before any node is built, so no partial nodes are produced.
                if (m_server.InternalClient.GetNodeMetadata(context, attributes.DataType, NodeMetadataMask.NodeClass, NodeClass.DataType) == null)
                {
                    throw new StatusException(StatusCodes.BadDataTypeIdUnknown);
                }
            }

            // create all mandatory nodes defined by the type.
            FullyInstantiatedType type = CreateFullyInstantiatedType(context, NodeClass.VariableType, typeDefinitionId);

            VariableNode source = new VariableNode();
            source.NodeClass = NodeClass.Variable;
            source.Description = type.TypeDefinition.Description;
            source.TypeDefinitionId = typeDefinitionId;

            // set common variable properties.
            source.AccessLevel = AccessLevels.CurrentRead | AccessLevels.CurrentWrite;
            // The defaults are read and write access, a sampling interval of 0 and no history.
            // Each can be overridden by its bit in SpecifiedAttributes below.
            source.UserAccessLevel = AccessLevels.CurrentRead | AccessLevels.CurrentWrite;
            source.MinimumSamplingInterval = 0;
            source.Historizing = false;

            // update with standard properties.
            UpdateNode(source, nodeId, browseName, attributes);

            // use type properties. attributes may override.
            VariableTypeNode variableType = type.TypeDefinition as VariableTypeNode;

            // Only a VariableTypeNode carries DataType, ValueRank and ArrayDimensions. These
            // values are applied after UpdateNode and before the explicit attributes, so the
            // attributes take precedence.
            if (variableType != null)
            {
                source.DataType = variableType.DataType;
                source.ValueRank = variableType.ValueRank;
                source.ArrayDimensions = variableType.ArrayDimensions;
            }

            // update with data type definition.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.DataType) != 0)
            {
                source.DataType = attributes.DataType;
            }

            // update with value rank.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.ValueRank) != 0)
            {
                // A new ValueRank can invalidate array dimensions inherited from the type, so they
                // are checked against the new rank.
                source.ValueRank = attributes.ValueRank;

                // check whether array dimensions are correct for the new value rank
                if (!UaBase.TypeUtils.ValidateArrayDimensions(source.ValueRank, source.ArrayDimensions))
                {
                    // no: ignore the array dimensions of the type node
                    source.ArrayDimensions = null;
                }
            }

            // update with array dimensions.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.ArrayDimensions) != 0)
            {
                // check whether array dimensions are correct for the new value rank
                if (UaBase.TypeUtils.ValidateArrayDimensions(source.ValueRank, attributes.ArrayDimensions))
                {
                    // Explicit array dimensions are applied only when they pass the check against
                    // the current ValueRank. Otherwise the previous value is kept.
                    source.ArrayDimensions = attributes.ArrayDimensions;
                }
            }

            // update with sampling rate.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.MinimumSamplingInterval) != 0)
            {
                source.MinimumSamplingInterval = attributes.MinimumSamplingInterval;
            }

            // update with history access.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.Historizing) != 0)
            {
                source.Historizing = attributes.Historizing;
            }

            // override default write access.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.AccessLevel) != 0)
            {
                // AccessLevel also sets UserAccessLevel. The UserAccessLevel step must stay after
                // this one, or an explicit user level would be overwritten.
                source.AccessLevel = attributes.AccessLevel;
                source.UserAccessLevel = attributes.AccessLevel;
            }

            // update with user write access.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.UserAccessLevel) != 0)
            {
                // This runs after AccessLevel, so an explicit UserAccessLevel wins over the copy
                // made above.
                source.UserAccessLevel = attributes.UserAccessLevel;
            }

            // update with variable value.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.Value) != 0)
            {
                source.Value = attributes.Value;
            }

            // add the declaration to the parent node.
            if (parent != null)
            {
                // Variables, like objects, may be created without a parent.
                source.AddReference(referenceTypeId, true, parent.NodeId, false);
            }

            // The variable and its instantiated children are returned together as one list.
            return CopyNodesFromHierarchy(source, type, optionalBrowsePaths);
        }

        /// <summary>
        /// Creates the method node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="referenceTypeId">Type of the reference.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns>A new method node.</returns>
        private List<Node> CreateMethodNode(
            RequestContext context,
            BrowseHandle parent,
            NodeId referenceTypeId,
            NodeId nodeId,
            QualifiedName browseName,
            UaBase.MethodAttributes attributes)
        {
            // Method nodes are not expanded from a type, so the result always holds exactly one
            // node.
            MethodNode source = new MethodNode();
            source.NodeClass = NodeClass.Method;

            // update with standard properties.
            UpdateNode(source, nodeId, browseName, attributes);

            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.Executable) != 0)
            {
                source.Executable = attributes.Executable;
            }

            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.UserExecutable) != 0)
            {
                source.UserExecutable = attributes.UserExecutable;
            }

            // add the declaration to the parent node.
            source.AddReference(referenceTypeId, true, parent.NodeId, false);

            // create the return value.
            List<Node> nodes = new List<Node>();
            nodes.Add(source);
            return nodes;
        }

        /// <summary>
        /// Creates the view node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="parent">The parent.</param>
        /// <param name="referenceTypeId">Type of the reference.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns>A new view node.</returns>
        private List<Node> CreateViewNode(
            RequestContext context,
            BrowseHandle parent,
            NodeId referenceTypeId,
            NodeId nodeId,
            QualifiedName browseName,
            ViewAttributes attributes)
        {
            // Views are not expanded from a type, so the result always holds exactly one node.
            ViewNode source = new ViewNode();
            source.NodeClass = NodeClass.View;

            // update with standard properties.
            UpdateNode(source, nodeId, browseName, attributes);

            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.ContainsNoLoops) != 0)
            {
                source.ContainsNoLoops = attributes.ContainsNoLoops;
            }

            // add the view to the parent node.
            source.AddReference(referenceTypeId, true, parent.NodeId, false);

            // create the return value.
            List<Node> nodes = new List<Node>();
            nodes.Add(source);
            return nodes;
        }

        /// <summary>
        /// Creates the object type node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="superType">Type of the super.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns>A new object type node.</returns>
        private List<Node> CreateObjectTypeNode(
            RequestContext context,
            BrowseHandle superType,
            NodeId nodeId,
            QualifiedName browseName,
            ObjectTypeAttributes attributes)
        {
            // create the source object from the attributes.
            ObjectTypeNode source = new ObjectTypeNode();
            source.NodeClass = NodeClass.ObjectType;

            UpdateNode(source, nodeId, browseName, attributes);

            // update with IsAbstract property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.IsAbstract) != 0)
            {
                source.IsAbstract = attributes.IsAbstract;
            }

            // set the type id.
            if (superType != null)
            {
                source.SuperTypeId = superType.NodeId;
            }
            else
            {
                // Without a super type, object types derive from BaseObjectType.
                source.SuperTypeId = ObjectTypeIds.BaseObjectType;
            }

            return new List<Node>() { source };
        }

        /// <summary>
        /// Creates the variable type node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="superType">Type of the super.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns>A new variable type node.</returns>
        private List<Node> CreateVariableTypeNode(
            RequestContext context,
            BrowseHandle superType,
            NodeId nodeId,
            QualifiedName browseName,
            VariableTypeAttributes attributes)
        {
            // create the source object from the attributes.
            VariableTypeNode source = new VariableTypeNode();
            source.NodeClass = NodeClass.VariableType;

            UpdateNode(source, nodeId, browseName, attributes);

            // update with DataType property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.DataType) != 0)
            {
                source.DataType = attributes.DataType;
            }

            // update with ValueRank property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.ValueRank) != 0)
            {
                source.ValueRank = attributes.ValueRank;

                // check whether array dimensions are correct for the new value rank
                if (UaBase.TypeUtils.ValidateArrayDimensions(source.ValueRank, source.ArrayDimensions))
                {
                    // it's a bad idea to ignore the array dimension, cause we then
                    // loose the information of the real array; alternatives would be to
                    // transform them or to leave them, result is: not a valid array dimension
                    // for the new value rank
                    source.ArrayDimensions = null;
                }
            }

            // update with ArrayDimensions property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.ArrayDimensions) != 0)
            {
                // check whether array dimensions are correct for the new value rank
                if (UaBase.TypeUtils.ValidateArrayDimensions(source.ValueRank, attributes.ArrayDimensions))
                {
                    source.ArrayDimensions = attributes.ArrayDimensions;
                }
            }

            // update with IsAbstract property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.IsAbstract) != 0)
            {
                source.IsAbstract = attributes.IsAbstract;
            }

            // set the type id.
            if (superType != null)
            {
                source.SuperTypeId = superType.NodeId;
            }
            else
            {
                // Without a super type, variable types derive from BaseDataVariableType.
                source.SuperTypeId = VariableTypeIds.BaseDataVariableType;
            }

            return new List<Node>() { source };
        }

        /// <summary>
        /// Creates the data type node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="superType">Type of the super.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns>A new data type node.</returns>
        private List<Node> CreateDataTypeNode(
            RequestContext context,
            BrowseHandle superType,
            NodeId nodeId,
            QualifiedName browseName,
            DataTypeAttributes attributes)
        {
            // create the source object from the attributes.
            DataTypeNode source = new DataTypeNode();
            source.NodeClass = NodeClass.DataType;

            UpdateNode(source, nodeId, browseName, attributes);

            // update with IsAbstract property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.IsAbstract) != 0)
            {
                source.IsAbstract = attributes.IsAbstract;
            }

            // set the type id.
            if (superType != null)
            {
                source.SuperTypeId = superType.NodeId;
            }
            else
            {
                // Without a super type, data types derive from BaseDataType.
                source.SuperTypeId = DataTypeIds.BaseDataType;
            }

            return new List<Node> { source };
        }

        /// <summary>
        /// Creates the reference type node.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="superType">Type of the super.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        /// <returns>A new reference type node.</returns>
        private List<Node> CreateReferenceTypeNode(
            RequestContext context,
            BrowseHandle superType,
            NodeId nodeId,
            QualifiedName browseName,
            ReferenceTypeAttributes attributes)
        {
            // create the source object from the attributes.
            ReferenceTypeNode source = new ReferenceTypeNode();
            source.NodeClass = NodeClass.ReferenceType;

            UpdateNode(source, nodeId, browseName, attributes);

            // update with IsAbstract property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.IsAbstract) != 0)
            {
                source.IsAbstract = attributes.IsAbstract;
            }

            // update with Symmetric property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.Symmetric) != 0)
            {
                source.Symmetric = attributes.Symmetric;
            }

            // update with InverseName property.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.InverseName) != 0)
            {
                source.InverseName = attributes.InverseName;
            }

            // set the type id.
            if (superType != null)
            {
                source.SuperTypeId = superType.NodeId;
            }
            else
            {
                // Without a super type, reference types derive from NonHierarchicalReferences.
                source.SuperTypeId = ReferenceTypeIds.NonHierarchicalReferences;
            }

            return new List<Node>() { source };
        }

        /// <summary>
        /// Determines whether specified NodeId references a node that must always be created.
        /// </summary>
        /// <param name="instance">The instance.</param>
        /// <returns><c>true</c> if node must always be created; otherwise, <c>false</c>.</returns>
        private bool AddNodeBecauseOfModellingRule(InstanceNode instance)
        {
            // assume the default parent node is the client requested type.
            if (instance == null)
            {
                // A null instance stands for the requested type itself, which is always created.
                return true;
            }

            // mandatory parts must always be created.
            if (instance.ModellingRuleId == ObjectIds.ModellingRule_Mandatory)
            {
                return true;
            }

            // optional parts are created as well.
            if (instance.ModellingRuleId == ObjectIds.ModellingRule_Optional)
            {
                // Optional declarations are created just like mandatory ones.
                return true;
            }

            // exposes its array part must always be created because it explicitly exposes new nodes in their
            // own namespace.
            if (instance.ModellingRuleId == ObjectIds.ModellingRule_ExposesItsArray)
            {
                return true;
            }

            // Any other modelling rule, or none at all, means the declaration is not copied into
            // the instance.
            return false;
        }
        #endregion // Private Methods

        #region Node Management

        #region CreateObject



        /// <summary>
        /// Creates the object.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The object node.</returns>
        public ObjectNode CreateObject(RequestContext context, CreateObjectSettings settings)
        {
            NodeId targetNodeId;

            // create object.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            // If the stored node is not an ObjectNode, null is returned and none of the settings
            // below are applied.
            ObjectNode target = FindInMemoryNode(targetNodeId) as ObjectNode;

            if (target != null)
            {
                // update modelling rule.
                if (!NodeId.IsNull(settings.ModellingRuleId))
                {
                    target.ModellingRuleId = settings.ModellingRuleId;
                }

                // set event source properties.
                if (settings.NotifierParent != null)
                {
                    // OR-ing the flag keeps any EventNotifier bits that were already set. The
                    // HasNotifier reference links the notifier parent to the new object.
                    target.EventNotifier |= EventNotifiers.SubscribeToEvents;
                    AddReference(context, targetNodeId, ReferenceTypeIds.HasNotifier, true, settings.NotifierParent, true);
                }

                // set the user data.
                target.UserData = settings.NodeData;

                // set the parent for white listing.
                if (settings.ParentAsOwner)
                {
                    // ParentNodeId is set only when ParentAsOwner is true; otherwise it keeps its
                    // default.
                    target.ParentNodeId = settings.ParentNodeId;
                }
            }

            return target;
        }


        #endregion

        #region CreateVariable

        /// <summary>
        /// Creates the variable.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The variable node.</returns>
        public VariableNode CreateVariable(RequestContext context, CreateVariableSettings settings)
        {
            NodeId targetNodeId;

            // create variable.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            // If the stored node is not a VariableNode, null is returned and ValueData is not
            // configured.
            VariableNode target = FindInMemoryNode(targetNodeId) as VariableNode;

            if (target != null)
            {
                // set the user data.
                target.UserData = settings.NodeData;

                // update modelling rule.
                if (!NodeId.IsNull(settings.ModellingRuleId))
                {
                    target.ModellingRuleId = settings.ModellingRuleId;
                }

                // set variable dynamically supplied service.
                if (settings.ValueData != null)
                {
                    // The value configuration is registered only when ValueData is supplied;
                    // ValueType alone has no effect.
                    SetVariableConfiguration(targetNodeId, settings.ValueType, settings.ValueData);
                }

                // set the parent for white listing.
                if (settings.ParentAsOwner)
                {
                    target.ParentNodeId = settings.ParentNodeId;
                }
            }

            return target;
        }

        #endregion

        #region CreateMethod

        /// <summary>
        /// Creates the method.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The method node.</returns>
        public MethodNode CreateMethod(RequestContext context, CreateMethodSettings settings)
        {
            NodeId targetNodeId;

            // create method.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            // If the stored node is not a MethodNode, null is returned and no argument properties
            // are created.
            MethodNode target = FindInMemoryNode(targetNodeId) as MethodNode;

            if (target != null)
            {
                // set the user data.
                target.UserData = settings.NodeData;

                // update modelling rule.
                if (!NodeId.IsNull(settings.ModellingRuleId))
                {
                    target.ModellingRuleId = settings.ModellingRuleId;
                }

                // add the input arguments if provided.
                if (settings.InputArguments != null)
                {
                    // The argument list becomes a read-only, one-dimensional HasProperty child of
                    // the method, created through CreateVariable.
                    CreateVariableSettings variableSettings = new CreateVariableSettings();
                    variableSettings.ParentNodeId = target.NodeId;
                    variableSettings.ReferenceTypeId = ReferenceTypeIds.HasProperty;
                    variableSettings.BrowseName = new QualifiedName(BrowseNames.InputArguments);
                    variableSettings.TypeDefinitionId = VariableTypeIds.PropertyType;
                    variableSettings.DataType = DataTypeIds.Argument;
                    variableSettings.ValueRank = ValueRanks.OneDimension;
                    variableSettings.AccessLevel = AccessLevels.CurrentRead;
                    variableSettings.Value = new Variant(settings.InputArguments);

                    VariableNode variable = CreateVariable(context, variableSettings);

                    if (!NodeId.IsNull(settings.ModellingRuleId))
                    {
                        // Argument properties become Mandatory only when the method itself has a
                        // modelling rule, so they are instantiated along with it.
                        variable.ModellingRuleId = ObjectIds.ModellingRule_Mandatory;
                    }
                }

                // add the output arguments if provided.
                if (settings.OutputArguments != null)
                {
                    CreateVariableSettings variableSettings = new CreateVariableSettings();
                    variableSettings.ParentNodeId = target.NodeId;
                    variableSettings.ReferenceTypeId = ReferenceTypeIds.HasProperty;
                    variableSettings.BrowseName = new QualifiedName(BrowseNames.OutputArguments);
                    variableSettings.TypeDefinitionId = VariableTypeIds.PropertyType;
                    variableSettings.DataType = DataTypeIds.Argument;
                    variableSettings.ValueRank = ValueRanks.OneDimension;
                    variableSettings.AccessLevel = AccessLevels.CurrentRead;
                    variableSettings.Value = new Variant(settings.OutputArguments);

                    // The output arguments follow the same rules as the input arguments above.
                    VariableNode variable = CreateVariable(context, variableSettings);

                    if (!NodeId.IsNull(settings.ModellingRuleId))
                    {
                        variable.ModellingRuleId = ObjectIds.ModellingRule_Mandatory;
                    }
                }

                // set the parent for white listing.
                if (settings.ParentAsOwner)
                {
                    target.ParentNodeId = settings.ParentNodeId;
                }
            }

            return target;
        }

        #endregion

        #region CreateView

        /// <summary>
        /// Creates the view.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The view node.</returns>
        public ViewNode CreateView(RequestContext context, CreateViewSettings settings)
        {
            NodeId targetNodeId;

            // create view.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            ViewNode target = FindInMemoryNode(targetNodeId) as ViewNode;

            if (target != null)
            {
                // set the user data.
                target.UserData = settings.NodeData;

                // set the parent for white listing.
                if (settings.ParentAsOwner)
                {
                    target.ParentNodeId = settings.ParentNodeId;
                }
            }

            return target;
        }

        #endregion

        #region CreateObjectType

        /// <summary>
        /// Creates the object type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The object type node.</returns>
        public ObjectTypeNode CreateObjectTypeNode(RequestContext context, CreateObjectTypeSettings settings)
        {
            NodeId targetNodeId;

            // create object type.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            // If the stored node is not an ObjectTypeNode, null is returned and UserData is not
            // set.
            ObjectTypeNode target = FindInMemoryNode(targetNodeId) as ObjectTypeNode;

            if (target != null)
            {
                // set the user data.
                target.UserData = settings.NodeData;
            }

            return target;
        }

        #endregion

        #region CreateVariableType

        /// <summary>
        /// Creates the variable type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The variable type node.</returns>
        public VariableTypeNode CreateVariableTypeNode(RequestContext context, CreateVariableTypeSettings settings)
        {
            NodeId targetNodeId;

            // create variable type.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            VariableTypeNode target = FindInMemoryNode(targetNodeId) as VariableTypeNode;

            if (target != null)
            {
                // set the user data.
                target.UserData = settings.NodeData;
            }

            return target;
        }

        #endregion

        #region CreateDataType

        /// <summary>
        /// Creates the data type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The data type node.</returns>
        public DataTypeNode CreateDataTypeNode(RequestContext context, CreateDataTypeSettings settings)
        {
            NodeId targetNodeId;

            // create data type.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            DataTypeNode target = FindInMemoryNode(targetNodeId) as DataTypeNode;

            if (target != null)
            {
                // set the user data.
                target.UserData = settings.NodeData;
            }

            return target;
        }

        #endregion

        #region CreateReferenceType

        /// <summary>
        /// Creates the reference type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>The reference type node.</returns>
        public ReferenceTypeNode CreateReferenceTypeNode(RequestContext context, CreateReferenceTypeSettings settings)
        {
            NodeId targetNodeId;

            // create reference type.
            StatusCode status = AddNode(context, settings.Settings, out targetNodeId);

            if (status.IsBad())
            {
                throw new StatusException(status);
            }

            ReferenceTypeNode target = FindInMemoryNode(targetNodeId) as ReferenceTypeNode;

            if (target != null)
            {
                // set the user data.
                target.UserData = settings.NodeData;
            }

            return target;
        }

        /// <summary>
        /// Updates the node with standard attributes.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="nodeId">The Node Id.</param>
        /// <param name="browseName">The browse name.</param>
        /// <param name="attributes">The attributes.</param>
        private void UpdateNode(Node node, NodeId nodeId, QualifiedName browseName, NodeAttributes attributes)
        {
            // A null nodeId is replaced by one generated from the browse name and node class in
            // the default namespace.
            node.NodeId = (NodeId.IsNull(nodeId))
                ? CreateNodeId(null, browseName, NodeClassFromAttributes(attributes), this.DefaultNamespaceIndex)
                : nodeId;

            node.BrowseName = browseName;

            // assume we use the browse name (without namespace) as the display name.
            node.DisplayName = (LocalizedText)node.BrowseName.Name;

            // update optional properties.
            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.DisplayName) != 0)
            {
                // Each optional attribute is applied only when its bit is set in
                // SpecifiedAttributes.
                node.DisplayName = attributes.DisplayName;
            }

            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.Description) != 0)
            {
                node.Description = attributes.Description;
            }

            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.WriteMask) != 0)
            {
                node.WriteMask = attributes.WriteMask;
            }

            if ((attributes.SpecifiedAttributes & (uint)NodeAttributesMask.UserWriteMask) != 0)
            {
                node.UserWriteMask = attributes.UserWriteMask;
            }
        }

        #endregion

        #endregion
    }
}
