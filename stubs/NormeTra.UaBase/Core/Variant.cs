// Stand-in for the SDK base (NormeTra.UaBase): the OPC UA Variant (a value of any built-in type, scalar or array).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NormeTra.UaBase
{
    /// <summary>
    /// A value together with its type info. A structure (IEncodeable) given as an
    /// ExtensionObject is wrapped into an ExtensionObject; a Variant given as the value is taken
    /// as is rather than nested.
    /// </summary>
    public struct Variant : IEquatable<Variant>
    {
        private readonly object m_value;
        private readonly TypeInfo m_typeInfo;

        /// <summary>
        /// The type info is worked out from the value.
        /// </summary>
        public Variant(object value)
            : this(value, null)
        {
        }

        /// <summary>
        /// A null type info is worked out from the value.
        /// </summary>
        public Variant(object value, TypeInfo typeInfo)
        {
            if (value is Variant)
            {
                Variant variant = (Variant)value;
                m_value = variant.m_value;
                m_typeInfo = typeInfo ?? variant.m_typeInfo;
                return;
            }

            if (typeInfo != null && typeInfo.BuiltInType == BuiltInType.ExtensionObject)
            {
                value = WrapStructures(value);
            }

            m_value = value;
            m_typeInfo = typeInfo ?? TypeInfo.Construct(value);
        }

        /// <summary>
        /// The null value.
        /// </summary>
        public static readonly Variant Null = new Variant(null, new TypeInfo(BuiltInType.Null, -1));

        public object Value { get { return m_value; } }

        /// <summary>
        /// Null only for a value of no built-in type.
        /// </summary>
        public TypeInfo TypeInfo { get { return m_typeInfo; } }

        public BuiltInType DataType { get { return (m_typeInfo != null) ? m_typeInfo.BuiltInType : BuiltInType.Null; } }
        public int ValueRank { get { return (m_typeInfo != null) ? m_typeInfo.ValueRank : -1; } }
        public bool IsNull { get { return m_value == null; } }

        /// <summary>
        /// The length of an array value, -1 for a scalar (or null).
        /// </summary>
        public int ArrayLength
        {
            get
            {
                Array array = m_value as Array;
                return (array != null && !(m_value is byte[])) ? array.Length : -1;
            }
        }

        /// <summary>
        /// The value as T, the number of an enumeration as that enumeration, the structure of an extension object
        /// (or an array of them) as T, or the default.
        /// </summary>
        public T GetValue<T>(T defaultValue)
        {
            if (m_value is T)
            {
                return (T)m_value;
            }

            if (m_value != null && typeof(T).IsEnum && (m_value is int || m_value.GetType().IsEnum))
            {
                return (T)Enum.ToObject(typeof(T), Convert.ToInt32(m_value, CultureInfo.InvariantCulture));
            }

            if (m_value is ExtensionObject && ((ExtensionObject)m_value).Body is T)
            {
                return (T)((ExtensionObject)m_value).Body;
            }

            ExtensionObject[] extensions = m_value as ExtensionObject[];

            if (extensions != null && typeof(T).IsArray)
            {
                Array structures = Array.CreateInstance(typeof(T).GetElementType(), extensions.Length);

                for (int ii = 0; ii < extensions.Length; ii++)
                {
                    object body = (extensions[ii] != null) ? extensions[ii].Body : null;

                    if (body != null && !structures.GetType().GetElementType().IsInstanceOfType(body))
                    {
                        return defaultValue;
                    }

                    structures.SetValue(body, ii);
                }

                return (T)(object)structures;
            }

            return defaultValue;
        }

        public bool ToBoolean() { return Convert.ToBoolean(m_value, CultureInfo.InvariantCulture); }
        public byte ToByte() { return Convert.ToByte(m_value, CultureInfo.InvariantCulture); }
        public int ToInt32() { return Convert.ToInt32(m_value, CultureInfo.InvariantCulture); }
        public uint ToUInt32() { return Convert.ToUInt32(m_value, CultureInfo.InvariantCulture); }
        public ulong ToUInt64() { return Convert.ToUInt64(m_value, CultureInfo.InvariantCulture); }
        public double ToDouble() { return Convert.ToDouble(m_value, CultureInfo.InvariantCulture); }
        public DateTime ToDateTime() { return (m_value == null) ? DateTime.MinValue : Convert.ToDateTime(m_value, CultureInfo.InvariantCulture); }
        public byte[] ToByteString() { return (byte[])m_value; }
        public byte[][] ToByteStringArray() { return (byte[][])m_value; }

        /// <summary>
        /// A NodeId value, or an ExpandedNodeId that is not absolute; otherwise null.
        /// </summary>
        public NodeId ToNodeId()
        {
            ExpandedNodeId expandedNodeId = m_value as ExpandedNodeId;

            if (expandedNodeId != null && !expandedNodeId.IsAbsolute)
            {
                return (NodeId)expandedNodeId;
            }

            return m_value as NodeId;
        }

        /// <summary>
        /// A LocalizedText value, or a string as a text without locale; otherwise null.
        /// </summary>
        public LocalizedText ToLocalizedText()
        {
            string text = m_value as string;
            return (text != null) ? new LocalizedText(text) : m_value as LocalizedText;
        }

        public override string ToString()
        {
            if (m_value == null)
            {
                return String.Empty;
            }

            IFormattable formattable = m_value as IFormattable;
            return (formattable != null) ? formattable.ToString(null, CultureInfo.InvariantCulture) : m_value.ToString();
        }

        public bool Equals(Variant other)
        {
            return TypeUtils.IsEqual(m_value, other.m_value);
        }

        public override bool Equals(object obj)
        {
            return (obj is Variant) && Equals((Variant)obj);
        }

        public override int GetHashCode()
        {
            return (m_value != null && !(m_value is Array)) ? m_value.GetHashCode() : 0;
        }

        public static implicit operator Variant(bool value) { return new Variant(value); }
        public static implicit operator Variant(byte value) { return new Variant(value); }
        public static implicit operator Variant(ushort value) { return new Variant(value); }
        public static implicit operator Variant(int value) { return new Variant(value); }
        public static implicit operator Variant(uint value) { return new Variant(value); }
        public static implicit operator Variant(double value) { return new Variant(value); }
        public static implicit operator Variant(string value) { return new Variant(value); }
        public static implicit operator Variant(DateTime value) { return new Variant(value); }
        public static implicit operator Variant(byte[] value) { return new Variant(value); }
        public static implicit operator Variant(NodeId value) { return new Variant(value); }
        public static implicit operator Variant(LocalizedText value) { return new Variant(value); }
        public static implicit operator Variant(StatusCode value) { return new Variant(value); }
        public static implicit operator Variant(string[] value) { return new Variant(value); }
        public static implicit operator Variant(LocalizedText[] value) { return new Variant(value); }
        public static implicit operator Variant(List<int> value) { return new Variant(value?.ToArray()); }
        public static implicit operator Variant(List<byte[]> value) { return new Variant(value?.ToArray()); }
        public static implicit operator Variant(List<NodeId> value) { return new Variant(value?.ToArray()); }
        public static implicit operator Variant(List<StatusCode> value) { return new Variant(value?.ToArray()); }

        public static bool operator ==(Variant a, Variant b) { return a.Equals(b); }
        public static bool operator !=(Variant a, Variant b) { return !a.Equals(b); }

        private static object WrapStructures(object value)
        {
            IEncodeable encodeable = value as IEncodeable;

            if (encodeable != null)
            {
                return new ExtensionObject(encodeable);
            }

            Array array = value as Array;

            if (array != null && !(value is ExtensionObject[]) && typeof(IEncodeable).IsAssignableFrom(array.GetType().GetElementType()))
            {
                ExtensionObject[] wrapped = new ExtensionObject[array.Length];

                for (int ii = 0; ii < array.Length; ii++)
                {
                    wrapped[ii] = (array.GetValue(ii) != null) ? new ExtensionObject(array.GetValue(ii)) : null;
                }

                return wrapped;
            }

            return value;
        }
    }
}
