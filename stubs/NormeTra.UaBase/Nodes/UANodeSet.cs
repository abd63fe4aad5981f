// Stand-in for the SDK base (NormeTra.UaBase): reads a NodeSet2 XML document (OPC UA Part 6, Annex F) and turns it into in-memory nodes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A NodeSet2 document: its namespaces, aliases and node elements.
    /// </summary>
    public class UANodeSet
    {
        #region Constants
        private const string NodeSetNamespace = "http://opcfoundation.org/UA/2011/03/UANodeSet.xsd";
        private const string TypesNamespace = "http://opcfoundation.org/UA/2008/02/Types.xsd";
        private const string InstanceNamespace = "http://www.w3.org/2001/XMLSchema-instance";
        #endregion

        #region Private Fields
        private List<string> m_namespaceUris = new List<string>();
        private Dictionary<string, string> m_aliases = new Dictionary<string, string>();
        private List<XmlElement> m_nodes = new List<XmlElement>();
        #endregion

        #region Reading
        /// <summary>
        /// Reads a NodeSet2 document from the stream.
        /// </summary>
        public static UANodeSet Read(Stream istrm)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;

            XmlReaderSettings settings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

            using (XmlReader reader = XmlReader.Create(istrm, settings))
            {
                document.Load(reader);
            }

            XmlElement root = document.DocumentElement;

            if (root == null || root.LocalName != "UANodeSet" || root.NamespaceURI != NodeSetNamespace)
            {
                throw new StatusException(StatusCodes.BadDecodingError);
            }

            UANodeSet nodeset = new UANodeSet();

            foreach (XmlElement element in ChildElements(root))
            {
                switch (element.LocalName)
                {
                    case "NamespaceUris":
                        {
                            foreach (XmlElement uri in ChildElements(element))
                            {
                                nodeset.m_namespaceUris.Add(uri.InnerText.Trim());
                            }

                            break;
                        }

                    case "Aliases":
                        {
                            foreach (XmlElement alias in ChildElements(element))
                            {
                                nodeset.m_aliases[alias.GetAttribute("Alias")] = alias.InnerText.Trim();
                            }

                            break;
                        }

                    case "UAObject":
                    case "UAVariable":
                    case "UAMethod":
                    case "UAView":
                    case "UAObjectType":
                    case "UAVariableType":
                    case "UADataType":
                    case "UAReferenceType":
                        {
                            nodeset.m_nodes.Add(element);
                            break;
                        }
                }
            }

            return nodeset;
        }
        #endregion

        #region Import
        /// <summary>
        /// Creates the nodes of the document. The namespaces of the document are added to the
        /// namespace table of the context and every node id, browse name and value is translated to
        /// the indexes of that table. The NodeSet2 format carries no access rights, so no
        /// permissions are returned.
        /// </summary>
        public void Import(MessageContext context, List<Node> nodes, INodeAccessInfoFactory factory, out INodeAccessInfo permissions)
        {
            permissions = null;

            ImportContext import = new ImportContext(this, context);

            foreach (XmlElement element in m_nodes)
            {
                nodes.Add(import.CreateNode(element));
            }
        }
        #endregion

        #region ImportContext Class
        /// <summary>
        /// The state of one import: the namespace mapping and the decoding limits.
        /// </summary>
        private class ImportContext
        {
            private UANodeSet m_nodeset;
            private MessageContext m_context;
            private ushort[] m_namespaceMap;

            public ImportContext(UANodeSet nodeset, MessageContext context)
            {
                m_nodeset = nodeset;
                m_context = context;

                // index 0 is always the OPC UA namespace; the others follow the document's list.
                m_namespaceMap = new ushort[nodeset.m_namespaceUris.Count + 1];

                for (int ii = 0; ii < nodeset.m_namespaceUris.Count; ii++)
                {
                    m_namespaceMap[ii + 1] = (ushort)context.NamespaceUris.GetIndexOrAppend(nodeset.m_namespaceUris[ii]);
                }
            }

            #region Nodes
            public Node CreateNode(XmlElement element)
            {
                Node node = null;

                switch (element.LocalName)
                {
                    case "UAObject":
                        {
                            node = new ObjectNode() { EventNotifier = (byte)GetUInt(element, "EventNotifier", 0) };
                            break;
                        }

                    case "UAVariable":
                        {
                            VariableNode variable = new VariableNode();
                            variable.DataType = GetNodeId(element, "DataType", DataTypeIds.BaseDataType);
                            variable.ValueRank = GetInt(element, "ValueRank", ValueRanks.Scalar);
                            variable.ArrayDimensions = GetArrayDimensions(element);
                            variable.AccessLevel = (byte)GetUInt(element, "AccessLevel", AccessLevels.CurrentRead);
                            variable.UserAccessLevel = (byte)GetUInt(element, "UserAccessLevel", AccessLevels.CurrentRead);
                            variable.MinimumSamplingInterval = GetDouble(element, "MinimumSamplingInterval", 0);
                            variable.Historizing = GetBool(element, "Historizing", false);
                            variable.Value = GetValue(element);
                            node = variable;
                            break;
                        }

                    case "UAMethod":
                        {
                            MethodNode method = new MethodNode();
                            method.Executable = GetBool(element, "Executable", true);
                            method.UserExecutable = GetBool(element, "UserExecutable", true);
                            method.MethodDeclarationId = GetNodeId(element, "MethodDeclarationId", null);
                            node = method;
                            break;
                        }

                    case "UAView":
                        {
                            node = new ViewNode()
                            {
                                ContainsNoLoops = GetBool(element, "ContainsNoLoops", false),
                                EventNotifier = (byte)GetUInt(element, "EventNotifier", 0)
                            };

                            break;
                        }

                    case "UAObjectType":
                        {
                            node = new ObjectTypeNode();
                            break;
                        }

                    case "UAVariableType":
                        {
                            VariableTypeNode variableType = new VariableTypeNode();
                            variableType.DataType = GetNodeId(element, "DataType", DataTypeIds.BaseDataType);
                            variableType.ValueRank = GetInt(element, "ValueRank", ValueRanks.Scalar);
                            variableType.ArrayDimensions = GetArrayDimensions(element);
                            variableType.Value = GetValue(element);
                            node = variableType;
                            break;
                        }

                    case "UADataType":
                        {
                            node = new DataTypeNode();
                            break;
                        }

                    case "UAReferenceType":
                        {
                            ReferenceTypeNode referenceType = new ReferenceTypeNode();
                            referenceType.Symmetric = GetBool(element, "Symmetric", false);
                            referenceType.InverseName = GetLocalizedText(FindChild(element, "InverseName"));
                            node = referenceType;
                            break;
                        }
                }

                node.NodeId = GetNodeId(element, "NodeId", null);

                if (node.NodeId == null)
                {
                    throw new StatusException(StatusCodes.BadNodeIdInvalid);
                }

                node.BrowseName = ToQualifiedName(element.GetAttribute("BrowseName"));
                node.DisplayName = GetLocalizedText(FindChild(element, "DisplayName")) ?? new LocalizedText(node.BrowseName.Name);
                node.Description = GetLocalizedText(FindChild(element, "Description"));
                node.WriteMask = GetUInt(element, "WriteMask", 0);
                node.UserWriteMask = GetUInt(element, "UserWriteMask", 0);

                TypeNode type = node as TypeNode;

                if (type != null)
                {
                    type.IsAbstract = GetBool(element, "IsAbstract", false);
                }

                InstanceNode instance = node as InstanceNode;

                if (instance != null)
                {
                    instance.ParentNodeId = GetNodeId(element, "ParentNodeId", null);
                }

                XmlElement references = FindChild(element, "References");

                if (references != null)
                {
                    foreach (XmlElement reference in ChildElements(references))
                    {
                        AddReference(node, reference);
                    }
                }

                return node;
            }

            /// <summary>
            /// Adds a reference; the type definition, modelling rule and super type go to the
            /// properties that hold them.
            /// </summary>
            private void AddReference(Node node, XmlElement reference)
            {
                NodeId referenceTypeId = ToNodeId(reference.GetAttribute("ReferenceType"));
                bool isForward = !reference.HasAttribute("IsForward") || XmlConvert.ToBoolean(reference.GetAttribute("IsForward"));
                ExpandedNodeId targetId = ToExpandedNodeId(reference.InnerText.Trim());

                InstanceNode instance = node as InstanceNode;

                if (instance != null && isForward && !targetId.IsAbsolute)
                {
                    if (referenceTypeId == ReferenceTypeIds.HasTypeDefinition)
                    {
                        instance.TypeDefinitionId = (NodeId)targetId;
                        return;
                    }

                    if (referenceTypeId == ReferenceTypeIds.HasModellingRule)
                    {
                        instance.ModellingRuleId = (NodeId)targetId;
                        return;
                    }
                }

                TypeNode type = node as TypeNode;

                if (type != null && !isForward && !targetId.IsAbsolute && referenceTypeId == ReferenceTypeIds.HasSubtype)
                {
                    type.SuperTypeId = (NodeId)targetId;
                    return;
                }

                node.AddReference(referenceTypeId, !isForward, targetId, false);
            }
            #endregion

            #region Attributes
            private NodeId GetNodeId(XmlElement element, string name, NodeId defaultValue)
            {
                return element.HasAttribute(name) ? ToNodeId(element.GetAttribute(name)) : defaultValue;
            }

            private static uint GetUInt(XmlElement element, string name, uint defaultValue)
            {
                return element.HasAttribute(name) ? XmlConvert.ToUInt32(element.GetAttribute(name)) : defaultValue;
            }

            private static int GetInt(XmlElement element, string name, int defaultValue)
            {
                return element.HasAttribute(name) ? XmlConvert.ToInt32(element.GetAttribute(name)) : defaultValue;
            }

            private static double GetDouble(XmlElement element, string name, double defaultValue)
            {
                return element.HasAttribute(name) ? XmlConvert.ToDouble(element.GetAttribute(name)) : defaultValue;
            }

            private static bool GetBool(XmlElement element, string name, bool defaultValue)
            {
                return element.HasAttribute(name) ? XmlConvert.ToBoolean(element.GetAttribute(name)) : defaultValue;
            }

            private static UInt32Collection GetArrayDimensions(XmlElement element)
            {
                string text = element.GetAttribute("ArrayDimensions");

                if (String.IsNullOrEmpty(text))
                {
                    return null;
                }

                UInt32Collection dimensions = new UInt32Collection();

                foreach (string dimension in text.Split(','))
                {
                    dimensions.Add(XmlConvert.ToUInt32(dimension.Trim()));
                }

                return dimensions;
            }

            private static LocalizedText GetLocalizedText(XmlElement element)
            {
                if (element == null)
                {
                    return null;
                }

                string locale = element.GetAttribute("Locale");

                if (String.IsNullOrEmpty(locale))
                {
                    return new LocalizedText(element.InnerText);
                }

                return new LocalizedText(null, locale, element.InnerText);
            }
            #endregion

            #region Identifiers
            /// <summary>
            /// Parses a node id or an alias and translates its namespace index.
            /// </summary>
            private NodeId ToNodeId(string text)
            {
                string aliased;

                if (m_nodeset.m_aliases.TryGetValue(text, out aliased))
                {
                    text = aliased;
                }

                return MapNodeId(NodeId.Parse(text));
            }

            private ExpandedNodeId ToExpandedNodeId(string text)
            {
                string aliased;

                if (m_nodeset.m_aliases.TryGetValue(text, out aliased))
                {
                    text = aliased;
                }

                ExpandedNodeId nodeId = ExpandedNodeId.Parse(text);

                if (nodeId.IsAbsolute)
                {
                    return nodeId;
                }

                return new ExpandedNodeId(MapNodeId((NodeId)nodeId));
            }

            private NodeId MapNodeId(NodeId nodeId)
            {
                if (nodeId == null || nodeId.NamespaceIndex == 0)
                {
                    return nodeId;
                }

                return new NodeId(nodeId.IdType, nodeId.Identifier, MapNamespaceIndex(nodeId.NamespaceIndex));
            }

            private ushort MapNamespaceIndex(ushort namespaceIndex)
            {
                if (namespaceIndex >= m_namespaceMap.Length)
                {
                    throw new StatusException(StatusCodes.BadNodeIdInvalid);
                }

                return m_namespaceMap[namespaceIndex];
            }

            /// <summary>
            /// Parses a browse name ("Name" or "index:Name") and translates its namespace index.
            /// </summary>
            private QualifiedName ToQualifiedName(string text)
            {
                QualifiedName name = QualifiedName.Parse(text);
                return new QualifiedName(name.Name, MapNamespaceIndex(name.NamespaceIndex));
            }
            #endregion

            #region Values
            /// <summary>
            /// Decodes the Value element of a Variable or VariableType.
            /// </summary>
            private Variant GetValue(XmlElement element)
            {
                XmlElement value = FindChild(element, "Value");

                if (value == null)
                {
                    return Variant.Null;
                }

                foreach (XmlElement content in ChildElements(value))
                {
                    return DecodeVariant(content);
                }

                return Variant.Null;
            }

            /// <summary>
            /// Decodes a scalar or a ListOf element of the Types schema.
            /// </summary>
            private Variant DecodeVariant(XmlElement element)
            {
                string name = element.LocalName;

                if (name.StartsWith("ListOf", StringComparison.Ordinal))
                {
                    BuiltInType elementType = ToBuiltInType(name.Substring(6));
                    List<XmlElement> items = ChildElements(element);

                    if (m_context.MaxArrayLength > 0 && items.Count > m_context.MaxArrayLength)
                    {
                        throw new StatusException(StatusCodes.BadDecodingError);
                    }

                    Array array = Array.CreateInstance(GetSystemType(elementType), items.Count);

                    for (int ii = 0; ii < items.Count; ii++)
                    {
                        array.SetValue(DecodeBuiltIn(elementType, items[ii]), ii);
                    }

                    return new Variant(array, new TypeInfo(elementType, ValueRanks.OneDimension));
                }

                BuiltInType type = ToBuiltInType(name);

                if (type == BuiltInType.Variant)
                {
                    XmlElement inner = FindChild(element, "Value");
                    return (inner != null && ChildElements(inner).Count > 0) ? DecodeVariant(ChildElements(inner)[0]) : Variant.Null;
                }

                return new Variant(DecodeBuiltIn(type, element), new TypeInfo(type, ValueRanks.Scalar));
            }

            private static BuiltInType ToBuiltInType(string name)
            {
                BuiltInType type;

                if (!Enum.TryParse<BuiltInType>(name, false, out type) || type == BuiltInType.Null || type == BuiltInType.DataValue || type == BuiltInType.DiagnosticInfo || type == BuiltInType.Enumeration)
                {
                    throw new StatusException(StatusCodes.BadDecodingError);
                }

                return type;
            }

            private static Type GetSystemType(BuiltInType type)
            {
                switch (type)
                {
                    case BuiltInType.Boolean: return typeof(bool);
                    case BuiltInType.SByte: return typeof(sbyte);
                    case BuiltInType.Byte: return typeof(byte);
                    case BuiltInType.Int16: return typeof(short);
                    case BuiltInType.UInt16: return typeof(ushort);
                    case BuiltInType.Int32: return typeof(int);
                    case BuiltInType.UInt32: return typeof(uint);
                    case BuiltInType.Int64: return typeof(long);
                    case BuiltInType.UInt64: return typeof(ulong);
                    case BuiltInType.Float: return typeof(float);
                    case BuiltInType.Double: return typeof(double);
                    case BuiltInType.String: return typeof(string);
                    case BuiltInType.DateTime: return typeof(DateTime);
                    case BuiltInType.Guid: return typeof(Guid);
                    case BuiltInType.ByteString: return typeof(byte[]);
                    case BuiltInType.XmlElement: return typeof(XmlElement);
                    case BuiltInType.NodeId: return typeof(NodeId);
                    case BuiltInType.ExpandedNodeId: return typeof(ExpandedNodeId);
                    case BuiltInType.StatusCode: return typeof(StatusCode);
                    case BuiltInType.QualifiedName: return typeof(QualifiedName);
                    case BuiltInType.LocalizedText: return typeof(LocalizedText);
                    case BuiltInType.ExtensionObject: return typeof(ExtensionObject);
                    case BuiltInType.Variant: return typeof(Variant);
                }

                throw new StatusException(StatusCodes.BadDecodingError);
            }

            /// <summary>
            /// Decodes one value of a built-in type.
            /// </summary>
            private object DecodeBuiltIn(BuiltInType type, XmlElement element)
            {
                string text = element.InnerText.Trim();

                switch (type)
                {
                    case BuiltInType.Boolean: return XmlConvert.ToBoolean(text);
                    case BuiltInType.SByte: return XmlConvert.ToSByte(text);
                    case BuiltInType.Byte: return XmlConvert.ToByte(text);
                    case BuiltInType.Int16: return XmlConvert.ToInt16(text);
                    case BuiltInType.UInt16: return XmlConvert.ToUInt16(text);
                    case BuiltInType.Int32: return XmlConvert.ToInt32(text);
                    case BuiltInType.UInt32: return XmlConvert.ToUInt32(text);
                    case BuiltInType.Int64: return XmlConvert.ToInt64(text);
                    case BuiltInType.UInt64: return XmlConvert.ToUInt64(text);
                    case BuiltInType.Float: return XmlConvert.ToSingle(text);
                    case BuiltInType.Double: return XmlConvert.ToDouble(text);
                    case BuiltInType.String: return DecodeString(element.InnerText);
                    case BuiltInType.DateTime: return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Utc);
                    case BuiltInType.Guid: return new Guid(GetChildText(element, "String") ?? text);
                    case BuiltInType.ByteString: return Convert.FromBase64String(text);
                    case BuiltInType.XmlElement: return (ChildElements(element).Count > 0) ? ChildElements(element)[0] : null;
                    case BuiltInType.NodeId: return ToNodeId(GetChildText(element, "Identifier"));
                    case BuiltInType.ExpandedNodeId: return ToExpandedNodeId(GetChildText(element, "Identifier"));
                    case BuiltInType.StatusCode: return new StatusCode(XmlConvert.ToUInt32(GetChildText(element, "Code") ?? "0"));
                    case BuiltInType.Variant: return DecodeVariant(element);

                    case BuiltInType.QualifiedName:
                        {
                            string index = GetChildText(element, "NamespaceIndex");
                            return new QualifiedName(DecodeString(GetChildText(element, "Name")), MapNamespaceIndex((index != null) ? XmlConvert.ToUInt16(index) : (ushort)0));
                        }

                    case BuiltInType.LocalizedText:
                        {
                            string locale = GetChildText(element, "Locale");
                            string body = DecodeString(GetChildText(element, "Text"));
                            return String.IsNullOrEmpty(locale) ? new LocalizedText(body) : new LocalizedText(null, locale, body);
                        }

                    case BuiltInType.ExtensionObject:
                        {
                            return DecodeExtensionObject(element);
                        }
                }

                throw new StatusException(StatusCodes.BadDecodingError);
            }

            private string DecodeString(string text)
            {
                if (text != null && m_context.MaxStringLength > 0 && text.Length > m_context.MaxStringLength)
                {
                    throw new StatusException(StatusCodes.BadDecodingError);
                }

                return text;
            }

            /// <summary>
            /// Decodes an extension object. A body whose element names a structure of this assembly
            /// becomes that structure; any other body is kept as XML.
            /// </summary>
            private ExtensionObject DecodeExtensionObject(XmlElement element)
            {
                XmlElement body = FindChild(element, "Body");
                XmlElement content = (body != null && ChildElements(body).Count > 0) ? ChildElements(body)[0] : null;

                if (content == null)
                {
                    return new ExtensionObject(null);
                }

                Type structureType = FindStructureType(content.LocalName);

                if (structureType != null)
                {
                    return new ExtensionObject(DecodeStructure(structureType, content));
                }

                return new ExtensionObject(content);
            }

            private static Type FindStructureType(string name)
            {
                Type type = typeof(UANodeSet).Assembly.GetType(typeof(UANodeSet).Namespace + "." + name, false);

                if (type == null || type.IsAbstract || !typeof(IEncodeable).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) == null)
                {
                    return null;
                }

                return type;
            }

            /// <summary>
            /// Fills the public properties of a structure from the elements of the same name.
            /// </summary>
            private object DecodeStructure(Type type, XmlElement element)
            {
                object structure = Activator.CreateInstance(type);

                foreach (XmlElement field in ChildElements(element))
                {
                    PropertyInfo property = type.GetProperty(field.LocalName, BindingFlags.Public | BindingFlags.Instance);

                    if (property == null || !property.CanWrite || IsNil(field))
                    {
                        continue;
                    }

                    property.SetValue(structure, DecodeField(property.PropertyType, field), null);
                }

                return structure;
            }

            /// <summary>
            /// Decodes a field of a structure to the type of the property.
            /// </summary>
            private object DecodeField(Type type, XmlElement element)
            {
                Type target = Nullable.GetUnderlyingType(type) ?? type;

                if (target.IsEnum)
                {
                    // the Types schema writes enumerations as "Name_Value".
                    string text = element.InnerText.Trim();
                    return Enum.ToObject(target, XmlConvert.ToInt32(text.Substring(text.LastIndexOf('_') + 1)));
                }

                BuiltInType builtInType = FindBuiltInType(target);

                if (builtInType != BuiltInType.Null)
                {
                    return DecodeBuiltIn(builtInType, element);
                }

                Type elementType = GetElementType(target);

                if (elementType != null)
                {
                    List<XmlElement> items = ChildElements(element);
                    IList list = target.IsArray ? (IList)Array.CreateInstance(elementType, items.Count) : (IList)Activator.CreateInstance(target);

                    for (int ii = 0; ii < items.Count; ii++)
                    {
                        object item = DecodeField(elementType, items[ii]);

                        if (target.IsArray)
                        {
                            list[ii] = item;
                        }
                        else
                        {
                            list.Add(item);
                        }
                    }

                    return list;
                }

                if (target.IsClass && target.GetConstructor(Type.EmptyTypes) != null)
                {
                    return DecodeStructure(target, element);
                }

                throw new StatusException(StatusCodes.BadDecodingError);
            }

            private static BuiltInType FindBuiltInType(Type type)
            {
                foreach (BuiltInType builtInType in Enum.GetValues(typeof(BuiltInType)))
                {
                    if (builtInType != BuiltInType.Null && builtInType != BuiltInType.DataValue && builtInType != BuiltInType.DiagnosticInfo && builtInType != BuiltInType.Enumeration && GetSystemType(builtInType) == type)
                    {
                        return builtInType;
                    }
                }

                return BuiltInType.Null;
            }

            /// <summary>
            /// Returns the element type of an array or list type (byte[] is a ByteString, not a list).
            /// </summary>
            private static Type GetElementType(Type type)
            {
                if (type.IsArray)
                {
                    return type.GetElementType();
                }

                for (Type current = type; current != null; current = current.BaseType)
                {
                    if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        return current.GetGenericArguments()[0];
                    }
                }

                return null;
            }

            private static bool IsNil(XmlElement element)
            {
                string nil = element.GetAttribute("nil", InstanceNamespace);
                return !String.IsNullOrEmpty(nil) && XmlConvert.ToBoolean(nil);
            }
            #endregion
        }
        #endregion

        #region Xml Helpers
        private static List<XmlElement> ChildElements(XmlElement parent)
        {
            List<XmlElement> elements = new List<XmlElement>();

            foreach (XmlNode child in parent.ChildNodes)
            {
                XmlElement element = child as XmlElement;

                if (element != null)
                {
                    elements.Add(element);
                }
            }

            return elements;
        }

        private static XmlElement FindChild(XmlElement parent, string localName)
        {
            foreach (XmlElement element in ChildElements(parent))
            {
                if (element.LocalName == localName)
                {
                    return element;
                }
            }

            return null;
        }

        private static string GetChildText(XmlElement parent, string localName)
        {
            XmlElement element = FindChild(parent, localName);
            return (element != null) ? element.InnerText.Trim() : null;
        }
        #endregion
    }
}
