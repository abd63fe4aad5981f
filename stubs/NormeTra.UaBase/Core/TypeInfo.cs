// Stand-in for the SDK base (NormeTra.UaBase): the type of a value as OPC UA sees it (built-in type and value rank).
using System;
using System.Xml;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The built-in type and value rank (-1 scalar, 1 one-dimensional array) of a value.
    /// </summary>
    public sealed class TypeInfo : IEquatable<TypeInfo>
    {
        public TypeInfo(BuiltInType builtInType, int valueRank)
        {
            BuiltInType = builtInType;
            ValueRank = valueRank;
        }

        public BuiltInType BuiltInType { get; private set; }
        public int ValueRank { get; private set; }

        /// <summary>
        /// Type infos of scalar values.
        /// </summary>
        public static class Scalars
        {
            public static readonly TypeInfo DateTime = new TypeInfo(BuiltInType.DateTime, -1);
            public static readonly TypeInfo LocalizedText = new TypeInfo(BuiltInType.LocalizedText, -1);
            public static readonly TypeInfo ExtensionObject = new TypeInfo(BuiltInType.ExtensionObject, -1);
        }

        /// <summary>
        /// Type infos of one-dimensional arrays.
        /// </summary>
        public static class Arrays
        {
            public static readonly TypeInfo String = new TypeInfo(BuiltInType.String, 1);
            public static readonly TypeInfo ExtensionObject = new TypeInfo(BuiltInType.ExtensionObject, 1);
        }

        /// <summary>
        /// The type info of a value: null for null, a scalar type, or an array (rank 1, or the
        /// array's rank) of the element type; byte[] is a scalar ByteString. Returns null for a
        /// value of no built-in type.
        /// </summary>
        public static TypeInfo Construct(object value)
        {
            if (value == null)
            {
                return new TypeInfo(BuiltInType.Null, -1);
            }

            Type type = value.GetType();
            int valueRank = -1;

            if (type != typeof(byte[]) && type.IsArray)
            {
                valueRank = type.GetArrayRank();
                type = type.GetElementType();
            }

            BuiltInType builtInType = GetBuiltInType(type);

            if (builtInType == BuiltInType.Null)
            {
                return null;
            }

            return new TypeInfo(builtInType, valueRank);
        }

        /// <summary>
        /// The built-in type a .NET type stands for, or Null.
        /// </summary>
        internal static BuiltInType GetBuiltInType(Type type)
        {
            if (type == typeof(bool)) return BuiltInType.Boolean;
            if (type == typeof(sbyte)) return BuiltInType.SByte;
            if (type == typeof(byte)) return BuiltInType.Byte;
            if (type == typeof(short)) return BuiltInType.Int16;
            if (type == typeof(ushort)) return BuiltInType.UInt16;
            if (type == typeof(int)) return BuiltInType.Int32;
            if (type == typeof(uint)) return BuiltInType.UInt32;
            if (type == typeof(long)) return BuiltInType.Int64;
            if (type == typeof(ulong)) return BuiltInType.UInt64;
            if (type == typeof(float)) return BuiltInType.Float;
            if (type == typeof(double)) return BuiltInType.Double;
            if (type == typeof(string)) return BuiltInType.String;
            if (type == typeof(DateTime)) return BuiltInType.DateTime;
            if (type == typeof(Guid) || type == typeof(Uuid)) return BuiltInType.Guid;
            if (type == typeof(byte[])) return BuiltInType.ByteString;
            if (typeof(XmlElement).IsAssignableFrom(type)) return BuiltInType.XmlElement;
            if (type == typeof(NodeId)) return BuiltInType.NodeId;
            if (type == typeof(ExpandedNodeId)) return BuiltInType.ExpandedNodeId;
            if (type == typeof(StatusCode)) return BuiltInType.StatusCode;
            if (type == typeof(QualifiedName)) return BuiltInType.QualifiedName;
            if (type == typeof(LocalizedText)) return BuiltInType.LocalizedText;
            if (type == typeof(ExtensionObject) || typeof(IEncodeable).IsAssignableFrom(type)) return BuiltInType.ExtensionObject;
            if (type == typeof(DataValue)) return BuiltInType.DataValue;
            if (type == typeof(Variant) || type == typeof(object)) return BuiltInType.Variant;
            if (type == typeof(DiagnosticInfo)) return BuiltInType.DiagnosticInfo;
            if (type.IsEnum) return BuiltInType.Enumeration;
            return BuiltInType.Null;
        }

        public bool Equals(TypeInfo other)
        {
            return other != null && BuiltInType == other.BuiltInType && ValueRank == other.ValueRank;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TypeInfo);
        }

        public override int GetHashCode()
        {
            return ((int)BuiltInType * 31) ^ ValueRank;
        }

        public override string ToString()
        {
            return (ValueRank >= 0) ? BuiltInType + "[]" : BuiltInType.ToString();
        }
    }
}
