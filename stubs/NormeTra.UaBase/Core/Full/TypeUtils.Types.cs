// Stand-in for the SDK base (NormeTra.UaBase): the TypeUtils members that consult a type hierarchy (ITypeTable of the node model).
namespace NormeTra.UaBase
{
    public static partial class TypeUtils
    {
        // namespace-0 ids of the data types that are not built-in types themselves.
        private const uint BaseDataTypeId = 24;
        private const uint NumberId = 26;
        private const uint IntegerId = 27;
        private const uint UIntegerId = 28;
        private const uint EnumerationId = 29;

        /// <summary>
        /// The built-in type values of a data type are held as: the type itself for ids 1-25 of
        /// namespace 0 (Structure: ExtensionObject, BaseDataType: Variant), Enumeration for
        /// enumerations, otherwise the built-in type the data type derives from; Variant for the
        /// abstract number types, Null for an unknown type.
        /// </summary>
        public static BuiltInType GetBuiltInType(NodeId dataTypeId, ITypeTable typeTable)
        {
            if (NodeId.IsNull(dataTypeId))
            {
                return BuiltInType.Null;
            }

            if (dataTypeId.NamespaceIndex == 0 && dataTypeId.IdType == IdType.Numeric)
            {
                uint id = (uint)dataTypeId.Identifier;

                if (id >= 1 && id <= 25) return (BuiltInType)id;
                if (id == EnumerationId) return BuiltInType.Enumeration;
                if (id >= NumberId && id <= UIntegerId) return BuiltInType.Variant;
            }

            if (typeTable == null)
            {
                return BuiltInType.Null;
            }

            for (uint id = 1; id <= 25; id++)
            {
                if (id != BaseDataTypeId && typeTable.IsTypeOf(dataTypeId, new NodeId(id, 0)))
                {
                    return (BuiltInType)id;
                }
            }

            if (typeTable.IsTypeOf(dataTypeId, new NodeId(EnumerationId, 0)))
            {
                return BuiltInType.Enumeration;
            }

            return typeTable.IsTypeOf(dataTypeId, new NodeId(BaseDataTypeId, 0)) ? BuiltInType.Variant : BuiltInType.Null;
        }

        /// <summary>
        /// The default of a scalar of the data type; null for arrays.
        /// </summary>
        public static object GetDefaultValue(NodeId dataTypeId, int valueRank, ITypeTable typeTable)
        {
            if (valueRank != ValueRanks.Scalar)
            {
                return null;
            }

            return GetDefaultValue(GetBuiltInType(dataTypeId, typeTable));
        }

        /// <summary>
        /// The type info of the value (a Variant is looked into) when it fits the data type and
        /// value rank, otherwise null. A structure fits when its data type derives from the
        /// expected one; an Int32 fits an enumeration.
        /// </summary>
        public static TypeInfo IsInstanceOfDataType(object value, NodeId expectedDataTypeId, int expectedValueRank, NamespaceTable namespaceUris, ITypeTable typeTable)
        {
            TypeInfo typeInfo;

            if (value is Variant)
            {
                Variant variant = (Variant)value;
                value = variant.Value;
                typeInfo = variant.TypeInfo ?? TypeInfo.Construct(value);
            }
            else
            {
                typeInfo = TypeInfo.Construct(value);
            }

            if (typeInfo == null || value == null)
            {
                return null;
            }

            if (!IsValueRankOf(typeInfo.ValueRank, expectedValueRank))
            {
                return null;
            }

            if (expectedDataTypeId != null && expectedDataTypeId.NamespaceIndex == 0 && expectedDataTypeId.IdType == IdType.Numeric)
            {
                switch ((uint)expectedDataTypeId.Identifier)
                {
                    case BaseDataTypeId: return typeInfo;
                    case NumberId: return IsNumericType(typeInfo.BuiltInType) ? typeInfo : null;
                    case IntegerId: return IsSignedInteger(typeInfo.BuiltInType) ? typeInfo : null;
                    case UIntegerId: return IsUnsignedInteger(typeInfo.BuiltInType) ? typeInfo : null;
                }
            }

            BuiltInType expectedType = GetBuiltInType(expectedDataTypeId, typeTable);

            if (expectedType == BuiltInType.Enumeration)
            {
                return (typeInfo.BuiltInType == BuiltInType.Enumeration || typeInfo.BuiltInType == BuiltInType.Int32) ? typeInfo : null;
            }

            if (expectedType != typeInfo.BuiltInType)
            {
                return null;
            }

            if (expectedType == BuiltInType.ExtensionObject && !IsStructureOf(value, expectedDataTypeId, namespaceUris, typeTable))
            {
                return null;
            }

            return typeInfo;
        }

        private static bool IsValueRankOf(int actualValueRank, int expectedValueRank)
        {
            switch (expectedValueRank)
            {
                case ValueRanks.Any: return true;
                case ValueRanks.Scalar: return actualValueRank == ValueRanks.Scalar;
                case -3: return actualValueRank == ValueRanks.Scalar || actualValueRank == ValueRanks.OneDimension;
                case 0: return actualValueRank >= ValueRanks.OneDimension;
                default: return actualValueRank == expectedValueRank;
            }
        }

        private static bool IsSignedInteger(BuiltInType type)
        {
            return type == BuiltInType.SByte || type == BuiltInType.Int16 || type == BuiltInType.Int32 || type == BuiltInType.Int64;
        }

        private static bool IsUnsignedInteger(BuiltInType type)
        {
            return type == BuiltInType.Byte || type == BuiltInType.UInt16 || type == BuiltInType.UInt32 || type == BuiltInType.UInt64;
        }

        /// <summary>
        /// True when every structure in the value (scalar or array) is of the expected data type or
        /// a subtype; a structure of unknown type id counts as fitting.
        /// </summary>
        private static bool IsStructureOf(object value, NodeId expectedDataTypeId, NamespaceTable namespaceUris, ITypeTable typeTable)
        {
            if (typeTable == null || (expectedDataTypeId.NamespaceIndex == 0 && expectedDataTypeId.IdType == IdType.Numeric && (uint)expectedDataTypeId.Identifier == (uint)BuiltInType.ExtensionObject))
            {
                return true;
            }

            System.Array array = value as System.Array;

            foreach (object element in (array != null) ? (System.Collections.IEnumerable)array : new object[] { value })
            {
                ExtensionObject extension = element as ExtensionObject;
                ExpandedNodeId typeId = (extension != null) ? extension.TypeId : null;
                NodeId bodyTypeId = (typeId != null) ? typeId.ToNodeId(namespaceUris) : null;

                if (bodyTypeId != null && !typeTable.IsTypeOf(bodyTypeId, expectedDataTypeId))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
