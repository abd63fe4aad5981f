/*
 * Keeps an in-memory address space of nodes and serves requests against it. CreateTypeDictionary
 * must run first for a schema namespace URI: it creates a pair of binary and XML dictionary
 * variables and stores a SchemaBuilder in m_dictionaries. CreateGenericDataType then looks that
 * builder up, adds a structure or enumeration to it, creates the data type node with its encodings
 * and description variables, and rewrites both dictionary values. Both methods hold
 * InMemoryNodeLock while touching m_dictionaries. Browse-handle requests resolve the cached Node
 * stored in the handle and read its metadata or a CopyNode snapshot under m_lock, and history
 * reads start by building a transaction handle.
 */
namespace NormeTra.UaServer 
{
    using System;
    using System.Xml;

    using NormeTra.UaBase;
    using NormeTra.UaSchema;
    using System.Linq;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    #region BaseNodeManager Class
    /// <summary>
    /// The base class for node managers that manage a in-memory address space.
    /// </summary>
    /// <remarks>
    /// Most methods of this class are thread safe and acquire a lock before they access a node cache.
    /// Applications must acquire the lock if they work directly with the node cache.
    /// </remarks>
    /// <seealso cref="BaseNodeManager"/>
    public partial class BaseNodeManager : INodeAccessInfoFactory, IAdvancedNodeManager, IHistoryReadDataManager, IHistoryUpdateDataManager, INodeManagerEx, INodeManager, IIOManager, IEventManagerEx, IEventManager, INotifierManagerCallback, IConditionMethods, IAcknowledgeableConditionMethods, IShelvedStateMachineMethods, IMethodManager, INodeManagementManager, IHistoryReadEventManager, IHistoryUpdateEventManager, IDisposable, IObjectMappingManager, IUserAccessManager
    { 
        #region INodeAccessInfoFactory Members
        /// <see cref="NormeTra.UaBase.INodeAccessInfoFactory.NodeAccessInfoFromShema(NormeTra.UaSchema.NodeAccessInfo)"/>
        public virtual INodeAccessInfo NodeAccessInfoFromShema(NormeTra.UaSchema.NodeAccessInfo nodeAccessInfo)
        {
            // Counts group and user entries together, with a null array counting as zero. For
            // example, one group and one user give 2 and are converted, while two groups and one
            // user give 3 and are rejected.
            int cnt = 0;
            if (nodeAccessInfo.Group != null) { cnt = nodeAccessInfo.Group.Length; }
            if (nodeAccessInfo.User != null) { cnt += nodeAccessInfo.User.Length; }
            // At most two combined entries are accepted; the schema entry is then wrapped in a
            // NodeAccessInfo that resolves scopes through the server's ScopeMapper.
            if (cnt <= 2)
            {
                return new NormeTra.UaBase.NodeAccessInfo(nodeAccessInfo, Server.ScopeMapper);
            }
            else
            {
                // The IncludeWarning check keeps the message from being formatted when warning
                // tracing is off; the counts are logged again with the same null handling as
                // above.
                if(TraceBase<TraceServerInternalModuleInfo>.IncludeWarning)
                    TraceBase<TraceServerInternalModuleInfo>.Warning("NodeAccessInfo with {0} groups and {1} users ignored when importing NodeSet XML file.",
                        nodeAccessInfo.Group != null ? nodeAccessInfo.Group.Length : 0,
                        nodeAccessInfo.User != null ? nodeAccessInfo.User.Length : 0);
                // Returning null tells the importing caller that no access info is attached for
                // this node.
                return null;
            }
            
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Maps a schema namespace URI to the SchemaBuilder for its dictionaries. It is created on
        /// first use by CreateTypeDictionary, read by CreateGenericDataType, and accessed under
        /// InMemoryNodeLock by both.
        /// </summary>
        private Dictionary<string, SchemaBuilder> m_dictionaries;
        private NotifierManager m_notifiers;
        private NodeIdGenerationSettings m_nodeIdGenerationSettings;
        private ServerManager m_server;
        private Dictionary<NodeId, Node> m_nodes;
        private CrossReferenceManager m_crossReferences;
        private DataSamplingManager m_samplingManager;
        private Dictionary<NodeAttributeId, NodeAttributeConfiguration> m_configuredNodes;
        private Dictionary<NodeAttributeId, List<DataMonitoredItem>> m_dataMonitoredItems;
        private Dictionary<NodeId, List<EventMonitoredItem>> m_eventMonitoredItems;
        private string[] m_namespaceUris;
        private ushort[] m_namespaceIndexes;
        private int m_defaultNamespaceIndex;
        private Dictionary<NodeId, MappedNode> m_conditions;
        private Dictionary<NodeId, IMethodDispatcher> m_methodDispatchers;
        #endregion
        /// <summary>
        /// Flag to disable access checks in Attribute Service Read on INodeManager level
        /// </summary>
        public bool DisableAttributeReadAccessCheck;

        #region CreateDictionaryTypes
        /// <summary>
        /// Create a dictionary for the XmlSchema and Binary in the namespace.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="settings">The settings.</param>
        /// <returns>SchemaBuilder</returns>
        public SchemaBuilder CreateTypeDictionary(RequestContext context, CreateTypeDictionarySettings settings)
        {
            // Checked before taking the lock, because the settings' URIs are needed for the
            // duplicate check and the node ids.
            if (settings == null) throw new ArgumentNullException("settings");

            // The whole method runs under one lock, so the duplicate check, namespace
            // registration, node creation and the final Add act as one step; two concurrent calls
            // with the same schema URI cannot both pass ContainsKey.
            lock (InMemoryNodeLock)
            {
                // The map is created lazily, so a manager that never defines dictionaries never
                // allocates it.
                if (m_dictionaries == null)
                {
                    m_dictionaries = new Dictionary<string, SchemaBuilder>();
                }

                // Keyed by the schema namespace URI, so each schema namespace gets exactly one
                // pair of dictionary variables; a second request for it throws before any node is
                // created.
                if (m_dictionaries.ContainsKey(settings.NamespaceUriForSchema))
                {
                    throw new ArgumentException("A dictionary with the same Namespace URI already exists.", "settings");
                }

                // A null or empty NamespaceUriForNodes falls back to the first namespace URI of
                // this manager, so the dictionary nodes land in its default namespace.
                string namespaceUriForNodes = String.IsNullOrEmpty(settings.NamespaceUriForNodes)?NamespaceUris[0]:settings.NamespaceUriForNodes;
                
                // Position of the URI in the server-wide namespace table, or -1 when it is not
                // registered yet.
                int index = Server.NamespaceUris.IndexOf(namespaceUriForNodes);

                if (index >= 0)
                {
                    // An already registered URI is usable only if its index is one of this
                    // manager's own indexes; otherwise its nodes would belong to another manager.
                    if (!NamespaceIndexes.Contains((ushort)index))
                    {
                        throw new ArgumentException("The NamespaceUri already belongs to another NodeManager.", "settings");
                    }
                }
                else
                {
                    // An unknown URI is registered now, and the returned index is used for both
                    // dictionary node ids below.
                    index = AddNamespaceUri(namespaceUriForNodes);
                }

                // The builder accumulates the type descriptions that later become the binary and
                // XML dictionary values.
                SchemaBuilder builder = new SchemaBuilder(namespaceUriForNodes, settings.NamespaceUriForSchema);

                // The binary dictionary variable goes under the OPC Binary type system. Its
                // requested NodeId keeps the IdType and Identifier from settings but takes the
                // namespace index resolved above, so identifier X with index 3 becomes X in
                // namespace 3.
                CreateVariableSettings variable = new CreateVariableSettings()
                {
                    ParentNodeId = ObjectIds.OPCBinarySchema_TypeSystem,
                    ReferenceTypeId = ReferenceTypeIds.HasComponent,
                    RequestedNodeId = new NodeId(settings.BinaryDictionaryNodeId.IdType, settings.BinaryDictionaryNodeId.Identifier, (ushort)index),
                    BrowseName = settings.BrowseName,
                    AccessLevel = AccessLevels.CurrentRead,
                    DataType = NormeTra.UaBase.DataTypeIds.ByteString,
                    ValueRank = ValueRanks.Scalar,
                    MinimumSamplingInterval = 0,
                    Historizing = false,
                    TypeDefinitionId = VariableTypeIds.DataTypeDictionaryType,
                    OptionalBrowsePaths = new string[] { "NamespaceUri" },
                };

                // OptionalBrowsePaths makes CreateVariable add the optional NamespaceUri property,
                // which gets its default value on the next line.
                var output = CreateVariable(context, variable);
                SetVariableDefaultValue(output.NodeId, "NamespaceUri", (Variant)settings.NamespaceUriForSchema);
                // CreateGenericDataType uses the stored id as the parent of description variables
                // and as the target when writing the dictionary bytes.
                builder.BinaryDictionaryId = output.NodeId;

                // Same layout for the XML dictionary, placed under the XML Schema type system with
                // the same browse name and the XmlDictionaryNodeId identifier.
                variable = new CreateVariableSettings()
                {
                    ParentNodeId = ObjectIds.XmlSchema_TypeSystem,
                    ReferenceTypeId = ReferenceTypeIds.HasComponent,
                    RequestedNodeId = new NodeId(settings.XmlDictionaryNodeId.IdType, settings.XmlDictionaryNodeId.Identifier, (ushort)index),
                    BrowseName = settings.BrowseName,
                    AccessLevel = AccessLevels.CurrentRead,
                    DataType = NormeTra.UaBase.DataTypeIds.ByteString,
                    ValueRank = ValueRanks.Scalar,
                    MinimumSamplingInterval = 0,
                    Historizing = false,
                    TypeDefinitionId = VariableTypeIds.DataTypeDictionaryType,
                    OptionalBrowsePaths = new string[] { "NamespaceUri" },
                };

                output = CreateVariable(context, variable);
                SetVariableDefaultValue(output.NodeId, "NamespaceUri", (Variant)settings.NamespaceUriForSchema);
                builder.XmlDictionaryId = output.NodeId;

                // The builder is registered only after both dictionary variables were created and
                // filled in.
                m_dictionaries.Add(settings.NamespaceUriForSchema, builder);
                return builder;
            }
        }

        /// <summary>
        /// Creates the generic data type.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="dataType">Type of the data.</param>
        /// <param name="namespaceIndex">Index of the namespace.</param>
        /// <exception cref="ArgumentNullException">dataType</exception>
        /// <exception cref="ArgumentException">
        /// A datatype name must be provided. - dataType
        /// or
        /// A datatype id must be provided. - dataType
        /// or
        /// A dictionary for the Namespace URI must be created first. - settings
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">A valid namespace index must be provided. - namespaceIndex</exception>
        public void CreateGenericDataType(
            RequestContext context,
            GenericDataType dataType,
            ushort namespaceIndex)
        {
            // The type needs a name; its Namespace selects the dictionary and its Name becomes the
            // browse name.
            if (dataType == null) throw new ArgumentNullException("dataType");

            if (dataType.Name == null)
            {
                throw new ArgumentException("A datatype name must be provided.", "dataType");
            }

            // namespaceIndex must be a valid position in the request's namespace table; index 5
            // with 5 entries is rejected.
            if (context.NamespaceUris.Count <= namespaceIndex)
            {
                throw new ArgumentOutOfRangeException("A valid namespace index must be provided.", "namespaceIndex");
            }

            // Every id on the type is rebased into this URI, whatever namespace it carried before.
            string namespaceUri = context.NamespaceUris[namespaceIndex];

            // These stay null unless the structure or enumeration branch below derives them.
            ExpandedNodeId dataTypeId = null;
            ExpandedNodeId binaryEncodingId = null;
            ExpandedNodeId xmlEncodingId = null;
            List<IEncodeable> enumValues = null;

            // Structures carry a data type id and two encoding ids; enumerations carry only a data
            // type id plus values.
            GenericStructureDataType structureDataType = dataType as GenericStructureDataType;

            if (structureDataType != null)
            {
                // Rewrites the caller's ids in place as ExpandedNodeIds in namespaceUri, keeping
                // IdType and Identifier; a null id stays null. The later factory.Add and type
                // mapping therefore see the rebased ids.
                structureDataType.DataTypeId = dataTypeId = (structureDataType.DataTypeId != null) ? new ExpandedNodeId(structureDataType.DataTypeId.IdType, structureDataType.DataTypeId.Identifier, namespaceUri) : null;
                structureDataType.BinaryEncodingNodeId = binaryEncodingId = (structureDataType.BinaryEncodingNodeId != null) ? new ExpandedNodeId(structureDataType.BinaryEncodingNodeId.IdType, structureDataType.BinaryEncodingNodeId.Identifier, namespaceUri) : null;
                structureDataType.XmlEncodingNodeId = xmlEncodingId = (structureDataType.XmlEncodingNodeId != null) ? new ExpandedNodeId(structureDataType.XmlEncodingNodeId.IdType, structureDataType.XmlEncodingNodeId.Identifier, namespaceUri) : null;
            }
            else
            {
                GenericEnumeratedDataType enumeratedDataType = dataType as GenericEnumeratedDataType;

                if (enumeratedDataType != null)
                {
                    // Enumerations get no encoding ids, so no encoding objects or description
                    // variables are added for them below.
                    enumeratedDataType.DataTypeId = dataTypeId = (enumeratedDataType.DataTypeId != null) ? new ExpandedNodeId(enumeratedDataType.DataTypeId.IdType, enumeratedDataType.DataTypeId.Identifier, namespaceUri) : null;

                    // Each named value becomes an EnumValueType with DisplayName set to the name
                    // and Value to the number; together they become the EnumValues property value.
                    enumValues = new List<IEncodeable>();

                    foreach (GenericEnumeratedValue value in enumeratedDataType)
                    {
                        enumValues.Add(new EnumValueType() { DisplayName = value.Name, Value = value.Value });
                    }
                }
            }

            // Also reached when the type is neither a structure nor an enumeration, because
            // dataTypeId then stays null.
            if (dataTypeId == null)
            {
                throw new ArgumentException("A datatype id must be provided.", "dataType");
            }

            SchemaBuilder factory = null;

            // Held until the dictionary values are rewritten, so the builder contents and the
            // nodes change together.
            lock (InMemoryNodeLock)
            {
                // The lookup uses dataType.Name.Namespace, not namespaceIndex, so
                // CreateTypeDictionary must already have run with that schema URI.
                if (m_dictionaries == null || !m_dictionaries.TryGetValue(dataType.Name.Namespace, out factory))
                {
                    throw new ArgumentException("A dictionary for the Namespace URI must be created first.", "settings");
                }

                // The type is added to the builder on every call, including calls where the type
                // node already exists below.
                factory.Add(dataType);

                // Converted with the request's namespace table, the same table that namespaceUri
                // came from.
                NodeId nodeId = dataTypeId.ToNodeId(context.NamespaceUris);
                string name = dataType.Name.Name;

                // An existing node is reused; node creation, type registration, mapping and
                // EnumValues run only when the node is missing.
                Node typeNode = FindInMemoryNode(nodeId);

                if (typeNode == null)
                {
                    // Structure is the default supertype; Enumeration and Union replace it, and
                    // any other type class stays under Structure.
                    NodeId parentTypeId = DataTypeIds.Structure;

                    switch (dataType.TypeClass)
                    {
                        case GenericDataTypeClass.Enumeration: { parentTypeId = DataTypeIds.Enumeration; break; }
                        case GenericDataTypeClass.Union: { parentTypeId = DataTypeIds.Union; break; }
                    }

                    // create a new type in address space.
                    CreateDataTypeSettings createType = new CreateDataTypeSettings()
                    {
                        ParentNodeId = parentTypeId,
                        ReferenceTypeId = ReferenceTypeIds.HasSubtype,
                        RequestedNodeId = nodeId,
                        BrowseName = new QualifiedName(name, dataTypeId.ToNodeId(Server.NamespaceUris).NamespaceIndex)
                    };

                    // Created as a HasSubtype child of the chosen supertype; the browse name's
                    // namespace index comes from the server's namespace table, while the NodeId
                    // was resolved with the request's table.
                    typeNode = CreateDataTypeNode(context, createType);
                    // Registers the new type together with its supertype in the server's type
                    // manager.
                    Server.TypeManager.RegisterType(typeNode.NodeId, createType.ParentNodeId);

                    if (structureDataType != null)
                    {
                        // Adds the structure definition to the encodeable factory of the server's
                        // message context.
                        Server.MessageContext.Factory.AddGenericDataTypeMapping(structureDataType);
                    }

                    if (enumValues != null)
                    {
                        // EnumValues is a one-dimensional EnumValueType property of the type node;
                        // no NodeId is requested for it.
                        CreateVariableSettings createValue = new CreateVariableSettings()
                        {
                            ParentNodeId = typeNode.NodeId,
                            ReferenceTypeId = ReferenceTypeIds.HasProperty,
                            RequestedNodeId = null,
                            BrowseName = "EnumValues",
                            AccessLevel = AccessLevels.CurrentRead,
                            DataType = DataTypeIds.EnumValueType,
                            ValueRank = ValueRanks.OneDimension,
                            MinimumSamplingInterval = 0,
                            Historizing = false,
                            TypeDefinitionId = VariableTypeIds.PropertyType,
                            Value = new Variant(enumValues)
                        };

                        CreateVariable(context, createValue);
                    }
                }

                // add bsd encoding if a structured datatype 
                if (structureDataType != null)
                {
                    // Runs even when the type node already existed; AddEncoding skips nodes that
                    // exist and returns early when an encoding id is null, so a structure without
                    // a BinaryEncodingNodeId gets no binary encoding.
                    AddEncoding(context, typeNode.NodeId, name, "Default Binary", binaryEncodingId != null ? binaryEncodingId.ToNodeId(context.NamespaceUris) : null, factory.BinaryDictionaryId);
                    AddEncoding(context, typeNode.NodeId, name, "Default XML", xmlEncodingId != null ? xmlEncodingId.ToNodeId(context.NamespaceUris) : null, factory.XmlDictionaryId);                    
                }

                // Both dictionary values are regenerated from the builder after every added type,
                // so readers always get all types added so far.
                SetVariableDefaultValue(factory.BinaryDictionaryId, factory.GetBinaryDictionary());
                SetVariableDefaultValue(factory.XmlDictionaryId, factory.GetXmlDictionary());
            }
        }

        /// <summary>
        /// Adds the encoding.
        /// </summary>
        /// <remarks>
        /// adds the intances in the address space required to encode for
        /// UA Binary and Xml.
        /// 
        /// if the dictionaryId or encodingId are NodeId.Null the encoding
        /// is considers non-existent.
        /// </remarks>
        /// <param name="context">The context.</param>
        /// <param name="dataTypeId">The data type unique identifier.</param>
        /// <param name="dataTypeName">Name of the data type in TypeDictionary.</param>
        /// <param name="encodingName">Name of the encoding in address space.</param>
        /// <param name="encodingId">The encoding unique identifier der dictionary</param>
        /// <param name="dictionaryId">The node identifier to the EncodingDictionary</param>
        private void AddEncoding(
            RequestContext context,
            NodeId dataTypeId,
            string dataTypeName,
            QualifiedName encodingName,
            NodeId encodingId,
            NodeId dictionaryId)
        {
            // check if dictionary or encoding Ids are null, consider encoding not available.
            if (NodeId.IsNull(dictionaryId) || NodeId.IsNull(encodingId)) return;
          
            
            // create encoding id. 
            Node encoding = FindInMemoryNode(encodingId);

            // The encoding object is created only when missing: a HasEncoding child of the data
            // type of DataTypeEncodingType, then registered with the type manager against that
            // data type.
            if (encoding == null)
            {
                CreateObjectSettings createEncoding = new CreateObjectSettings()
                {
                    ParentNodeId = dataTypeId,
                    ReferenceTypeId = ReferenceTypeIds.HasEncoding,
                    RequestedNodeId = encodingId,
                    BrowseName = encodingName,
                    TypeDefinitionId = ObjectTypeIds.DataTypeEncodingType,
                };

                // create object node
                encoding = CreateObject(context, createEncoding);

                // register the encoding type with the server.
                Server.TypeManager.RegisterEncoding(encoding.NodeId, dataTypeId);
            }
            
            // The description id is the dictionary's identifier text, a dot and the type name, in
            // the dictionary's namespace; dictionary identifier "Dict" in namespace 2 with type
            // "Point" gives the string id "Dict.Point" in namespace 2.
            NodeId descriptionId = new NodeId(dictionaryId.Identifier.ToString() + "." + dataTypeName, dictionaryId.NamespaceIndex);
            Node schema = FindInMemoryNode(descriptionId);

            // create description of datatype in dictionary if not exists
            if (schema == null)
            {
                // A String variable under the dictionary whose value is the type name, typed
                // DataTypeDescriptionType.
                CreateVariableSettings createSchema = new CreateVariableSettings()
                {
                    ParentNodeId = dictionaryId,
                    ReferenceTypeId = ReferenceTypeIds.HasComponent,
                    RequestedNodeId = descriptionId,
                    BrowseName = new QualifiedName(dataTypeName, dictionaryId.NamespaceIndex),
                    AccessLevel = AccessLevels.CurrentRead,
                    DataType = DataTypeIds.String,
                    ValueRank = ValueRanks.Scalar,
                    MinimumSamplingInterval = 0,
                    Historizing = false,
                    TypeDefinitionId = VariableTypeIds.DataTypeDescriptionType,
                    Value = dataTypeName
                };

                // create variable node
                schema = CreateVariable(context, createSchema);

                // Links the encoding to the newly created description with a HasDescription
                // reference; this happens in the same branch that creates the description.
                AddReference(context, encoding.NodeId, ReferenceTypeIds.HasDescription, false, schema.NodeId, true);
            }
        }
        #endregion

        #region IAdvancedNodeManager Members

        /// <summary>
        /// Gets the operations supported by the node manager.
        /// </summary>
        /// <value>
        /// The supported methods.
        /// </value>
        public virtual AdvancedNodeManagerMethods SupportedMethods
        {
            // Claims four operations: node metadata, node attributes, attribute read and attribute
            // write.
            get { return AdvancedNodeManagerMethods.GetNodeMetadata | AdvancedNodeManagerMethods.GetNodeAttributes | AdvancedNodeManagerMethods.ReadAttribute | AdvancedNodeManagerMethods.WriteAttribute; }
        }

        /// <summary>
        /// Returns the node metadata for the specified handle.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="browseHandle">The browse handle.</param>
        /// <param name="fieldsToReturn">The fields to return.</param>
        /// <param name="nodeClassFilter">An additional filter, if not zero only nodes of this NodeClass are returned</param>
        /// <returns>
        /// The requested metadata. Null if the node does not exist.
        /// </returns>
        /// <exception cref="ArgumentException">Thrown if a argument is invalid.</exception>
        /// <exception cref="ServiceResultException">Thrown if an error occurs while processing the request.</exception>
        /// <see cref="IAdvancedNodeManager.GetNodeMetadata(RequestContext,BrowseHandle,NodeMetadataMask,NodeClass)"/>
        public virtual NodeMetadata GetNodeMetadata(
            RequestContext context,
            BrowseHandle browseHandle,
            NodeMetadataMask fieldsToReturn,
            NodeClass nodeClassFilter)
        {
            // Both arguments are required; all later failures are reported by returning null.
            if (context == null) throw new ArgumentNullException("context");
            if (browseHandle == null) throw new ArgumentNullException("browseHandle");

            // A handle issued by another node manager yields null instead of an exception.
            if (browseHandle.NodeManager != this)
            {
                return null;
            }
            
            // The user access manager is asked only when one is configured and the request is not
            // the default server context; a denial returns null, the same as a missing node.
            if (browseHandle.UserAccessManager != null && !context.IsDefaultServerContext)
            {
                // If a user access manager is configured, we check it
                if (!browseHandle.UserAccessManager.HasAccess(context, browseHandle))
                {
                    return null;
                }
            }

            // this implementation uses the BrowseHandle.UserData property to point directory to 
            // the node in the cache.
            Node node = browseHandle.UserData as Node;

            // A handle whose UserData is not a Node yields null.
            if (node == null)
            {
                return null;
            }

            // The node's fields are read under m_lock so they are not seen mid-change.
            lock (m_lock)
            { 
                // check node class.
                if (nodeClassFilter != NodeClass.Unspecified && (nodeClassFilter & node.NodeClass) == 0)
                {
                    return null;
                }

                // NodeId, NodeClass, BrowseName and DisplayName are always filled, whatever
                // fieldsToReturn asks for.
                NodeMetadata metadata = new NodeMetadata()
                {
                    NodeId = node.NodeId,
                    NodeClass = node.NodeClass,
                    BrowseName = node.BrowseName,
                    DisplayName = node.DisplayName,
                };
                
                // check for translation to end user proper language.
                if ((fieldsToReturn & NodeMetadataMask.DisplayName) != 0)
                {
                    // The display name is translated to the preferred locales only when requested;
                    // otherwise the stored text is returned unchanged.
                    metadata.DisplayName = Server.ResourceManager.Translate(context.PreferredLocales, metadata.DisplayName);
                }

                // fill in type definition.
                if ((fieldsToReturn & NodeMetadataMask.TypeDefinition) != 0)
                {
                    InstanceNode instance = node as InstanceNode;

                    // Methods are excluded even though they are InstanceNodes, so they never
                    // report a type definition.
                    if (instance != null && instance.NodeClass != NodeClass.Method)
                    {
                        metadata.TypeDefinitionId = instance.TypeDefinitionId;
                    }
                }

                // fill in data type and value rank.
                if ((fieldsToReturn & NodeMetadataMask.DataType) != 0)
                {
                    // Only Variable nodes supply DataType, ValueRank and ArrayDimensions; other
                    // classes leave these unset.
                    VariableNode variable = node as VariableNode;

                    if (variable != null)
                    {
                        metadata.DataTypeId = variable.DataType;
                        metadata.ValueRank = variable.ValueRank;
                        metadata.ArrayDimensions = variable.ArrayDimensions;
                    }
                }

                return metadata;
            }
        }

        /// <summary>
        /// Returns the node attributes for a node.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="browseHandle">The browse handle.</param>
        /// <param name="expectedNodeClass">An expected node class, Unspecified if any class is OK</param>
        /// <returns>
        /// A copy of the node. Null if the node does not exist.
        /// </returns>
        /// <exception cref="ArgumentException">Thrown if a argument is invalid.</exception>
        /// <exception cref="ServiceResultException">Thrown if an error occurs while processing the request.</exception>
        public virtual Node GetNodeAttributes(RequestContext context, BrowseHandle browseHandle, NodeClass expectedNodeClass)
        {
            // Same checks as GetNodeMetadata, each failing case after the null checks returning
            // null.
            if (context == null) throw new ArgumentNullException("context");
            if (browseHandle == null) throw new ArgumentNullException("browseHandle");

            if (browseHandle.NodeManager != this)
            {
                return null;
            }

            if (browseHandle.UserAccessManager != null && !context.IsDefaultServerContext)
            {
                if (!browseHandle.UserAccessManager.HasAccess(context, browseHandle))
                {
                    return null;
                }
            }

            // this implementation uses the BrowseHandle.UserData property to point directory to 
            // the node in the cache.
            Node node = browseHandle.UserData as Node;

            if (node == null)
            {
                return null;
            }

            lock (m_lock)
            {
                // check node class.
                if (expectedNodeClass != NodeClass.Unspecified && expectedNodeClass != node.NodeClass)
                {
                    return null;
                }

                // copyValue is false, so the copy's Variant Value is assigned from the cached node
                // instead of being cloned.
                return CopyNode(node, false);
            }            
        }

        /// <summary>
        /// Reads the attribute identified by the node handle.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <returns>The value of the attribute.</returns>
        public virtual DataValue ReadAttribute(RequestContext context, NodeAttributeHandle nodeHandle)
        {
            // Delegates to the full Read with both extra arguments passed as null.
            return Read(context, nodeHandle, (string)null, (QualifiedName)null);
        }

        /// <summary>
        /// Writes the attribute identified by the node handle.
        /// </summary>
        /// <param name="context">The request context.</param>
        /// <param name="nodeHandle">The node handle.</param>
        /// <param name="valueToWrite">The value to write.</param>
        /// <returns>The result of the write operation.</returns>
        public virtual StatusCode? WriteAttribute(RequestContext context, NodeAttributeHandle nodeHandle, Variant valueToWrite)
        {
            // The variant is wrapped in a DataValue with no other fields set before calling Write.
            return Write(context, nodeHandle, (string)null, new DataValue() { WrappedValue = valueToWrite });
        }

        // SupportedMethods does not claim the four members below, so the internal client resolves the
        // browse path itself; they do the same for callers holding a node handle.
        public virtual T ReadValue<T>(RequestContext context, NodeAttributeHandle nodeHandle, QualifiedName componentName, T defaultValue) => Server.InternalClient.ReadValue<T>(context, nodeHandle.NodeId, componentName, defaultValue);
        public virtual T ReadValue<T>(RequestContext context, NodeAttributeHandle nodeHandle, QualifiedName[] browsePath, T defaultValue) => Server.InternalClient.ReadValue<T>(context, nodeHandle.NodeId, browsePath, defaultValue);
        public virtual StatusCode WriteValue(RequestContext context, NodeAttributeHandle nodeHandle, QualifiedName componentName, Variant valueToWrite) => Server.InternalClient.WriteValue(context, nodeHandle.NodeId, componentName, valueToWrite);
        public virtual StatusCode WriteValue(RequestContext context, NodeAttributeHandle nodeHandle, QualifiedName[] browsePath, Variant valueToWrite) => Server.InternalClient.WriteValue(context, nodeHandle.NodeId, browsePath, valueToWrite);

        #endregion

        #region Protected Methods

        /// <summary>
        /// Returns a copy of the node.
        /// </summary>
        /// <param name="source">The source node.</param>
        /// <param name="copyValue">if set to <c>true</c> a copy of the value is made.</param>
        /// <returns>A copy of the node.</returns>
        protected Node CopyNode(Node source, bool copyValue)
        {
            Node target = null;

            // Each branch copies the attributes of its class; the attributes common to all nodes
            // are copied after the switch.
            switch (source.NodeClass)
            {
                case NodeClass.Object:
                    {
                        ObjectNode instance = (ObjectNode)source;

                        target = new ObjectNode()
                        {
                            EventNotifier = instance.EventNotifier,
                            TypeDefinitionId = instance.TypeDefinitionId,
                            ModellingRuleId = instance.ModellingRuleId,
                        };

                        break;
                    }

                case NodeClass.Variable:
                    {
                        VariableNode instance = (VariableNode)source;

                        VariableNode copy = new VariableNode();

                        // With copyValue set, the Variant is deep-cloned through TypeUtils.Clone;
                        // otherwise the same Variant is assigned.
                        if (copyValue)
                        {
                            copy.Value = (Variant)TypeUtils.Clone(instance.Value);
                        }
                        else
                        {
                            copy.Value = instance.Value;
                        }

                        copy.DataType = instance.DataType;
                        copy.ValueRank = instance.ValueRank;
                        copy.ArrayDimensions = instance.ArrayDimensions;
                        copy.AccessLevel = instance.AccessLevel;
                        copy.UserAccessLevel = instance.UserAccessLevel;
                        copy.MinimumSamplingInterval = instance.MinimumSamplingInterval;
                        copy.Historizing = instance.Historizing;
                        copy.TypeDefinitionId = instance.TypeDefinitionId;
                        copy.ModellingRuleId = instance.ModellingRuleId;
                     
                        target = copy;
                        break;
                    }

                case NodeClass.Method:
                    {
                        MethodNode instance = (MethodNode)source;

                        MethodNode method = new MethodNode()
                        {
                            Executable = instance.Executable,
                            UserExecutable = instance.UserExecutable,
                            TypeDefinitionId = instance.TypeDefinitionId,
                            ModellingRuleId = instance.ModellingRuleId
                        };

                        target = method;
                        break;
                    }

                case NodeClass.View:
                    {
                        ViewNode instance = (ViewNode)source;

                        ViewNode view = new ViewNode()
                        {
                            EventNotifier = instance.EventNotifier,
                            ContainsNoLoops = instance.ContainsNoLoops,
                            ModellingRuleId = instance.ModellingRuleId
                        };

                        target = view;
                        break;
                    }

                case NodeClass.ObjectType:
                    {
                        ObjectTypeNode instance = (ObjectTypeNode)source;

                        ObjectTypeNode type = new ObjectTypeNode()
                        {
                            IsAbstract = instance.IsAbstract,
                            SuperTypeId = instance.SuperTypeId
                        };

                        target = type;
                        break;
                    }

                case NodeClass.VariableType:
                    {
                        VariableTypeNode instance = (VariableTypeNode)source;

                        // A VariableType's Value is always cloned, regardless of copyValue.
                        VariableTypeNode type = new VariableTypeNode()
                        {
                            Value = (Variant)TypeUtils.Clone(instance.Value),
                            DataType = instance.DataType,
                            ValueRank = instance.ValueRank,
                            ArrayDimensions = instance.ArrayDimensions,
                            IsAbstract = instance.IsAbstract,
                            SuperTypeId = instance.SuperTypeId
                        };

                        target = type;
                        break;
                    }

                case NodeClass.DataType:
                    {
                        DataTypeNode instance = (DataTypeNode)source;

                        DataTypeNode type = new DataTypeNode()
                        {
                            IsAbstract = instance.IsAbstract,
                            SuperTypeId = instance.SuperTypeId
                        };

                        target = type;
                        break;
                    }

                case NodeClass.ReferenceType:
                    {
                        ReferenceTypeNode instance = (ReferenceTypeNode)source;

                        ReferenceTypeNode type = new ReferenceTypeNode()
                        {
                            IsAbstract = instance.IsAbstract,
                            Symmetric = instance.Symmetric,
                            InverseName = instance.InverseName,
                            SuperTypeId = instance.SuperTypeId
                        };

                        target = type;
                        break;
                    }

                // Any other class, including Unspecified, gets a plain Node with only the common
                // attributes.
                default:
                    {
                        target = new Node();
                        break;
                    }
            }

            // Applied to every branch's target, so each copy keeps the identity, names,
            // description and both write masks.
            target.NodeId = source.NodeId;
            target.NodeClass = source.NodeClass;
            target.BrowseName = source.BrowseName;
            target.DisplayName = source.DisplayName;
            target.Description = source.Description;
            target.WriteMask = source.WriteMask;
            target.UserWriteMask = source.UserWriteMask;

            return target;
        }
        #endregion     

        #region IHistoryReadDataManager Members

        /// <see cref="IHistoryReadDataManager.BeginHistoryReadDataTransaction(RequestContext,uint,TimestampsToReturn,TransactionType,HistoryReadDetails,Delegate,Object,out HistoryDataTransactionHandle)"/>
        public StatusCode BeginHistoryReadDataTransaction(
            RequestContext context,
            uint totalItemCountHint,
            TimestampsToReturn timestampsToReturn,
            TransactionType transactionType,
            HistoryReadDetails details,
            Delegate callback,
            object callbackData,
            out HistoryDataTransactionHandle handle)
        {
            // The IncludeProgramFlow check keeps the trace call from doing work when flow tracing
            // is off.
            if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
            {
                TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("=> BaseNodeManager.BeginHistoryReadDataTransaction()");
            }

            try
            {
                // The handle records the context, transaction type, callback and callback data; no
                // node is looked up or checked here, so Good is returned whenever the handle is
                // built.
                handle = new HistoryDataTransactionHandle(context, transactionType, callback, callbackData);
                // The item count is only a hint stored on the handle, along with the read details.
                handle.ExpectedItemCount = totalItemCountHint; 
                handle.Details = details;

                return StatusCodes.Good;
            }
            finally
            {
                // Inside finally, so the exit trace is written even when building the handle
                // throws.
                if (TraceBase<TraceServerInternalModuleInfo>.IncludeProgramFlow)
                {
                    TraceBase<TraceServerInternalModuleInfo>.ProgramFlow("<= BaseNodeManager.BeginHistoryReadDataTransaction()");
                }
            }
        }
        #endregion
    }
    #endregion
}
