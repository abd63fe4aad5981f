// Stand-in for the SDK base (NormeTra.UaBase): helpers on values and built-in types (deep compare and copy, defaults, type tests).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace NormeTra.UaBase
{
    public static partial class TypeUtils
    {
        /// <summary>
        /// Deep equality: arrays and lists element by element, structures by IsEqual, extension
        /// objects by type id and body, variants by their values, XML by its text.
        /// </summary>
        public static bool IsEqual(object value1, object value2)
        {
            if (value1 is Variant) value1 = ((Variant)value1).Value;
            if (value2 is Variant) value2 = ((Variant)value2).Value;

            if (ReferenceEquals(value1, value2))
            {
                return true;
            }

            if (value1 == null || value2 == null)
            {
                return false;
            }

            IEncodeable encodeable = value1 as IEncodeable;

            if (encodeable != null)
            {
                return encodeable.IsEqual(value2 as IEncodeable);
            }

            ExtensionObject extension1 = value1 as ExtensionObject;

            if (extension1 != null)
            {
                ExtensionObject extension2 = value2 as ExtensionObject;
                return extension2 != null && extension1.TypeId == extension2.TypeId && IsEqual(extension1.Body, extension2.Body);
            }

            XmlElement xml = value1 as XmlElement;

            if (xml != null)
            {
                XmlElement other = value2 as XmlElement;
                return other != null && xml.OuterXml == other.OuterXml;
            }

            if (!(value1 is string) && value1 is IList && value2 is IList)
            {
                IList list1 = (IList)value1;
                IList list2 = (IList)value2;

                if (list1.Count != list2.Count)
                {
                    return false;
                }

                for (int ii = 0; ii < list1.Count; ii++)
                {
                    if (!IsEqual(list1[ii], list2[ii]))
                    {
                        return false;
                    }
                }

                return true;
            }

            return value1.Equals(value2);
        }

        /// <summary>
        /// A deep copy: arrays and lists are copied element by element, cloneable values cloned,
        /// immutable values (strings, ids, names, texts, value types) returned as they are.
        /// </summary>
        public static object Clone(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is Variant)
            {
                Variant variant = (Variant)value;
                return new Variant(Clone(variant.Value), variant.TypeInfo);
            }

            Array array = value as Array;

            if (array != null)
            {
                Array copy = (Array)array.Clone();

                if (!array.GetType().GetElementType().IsValueType)
                {
                    int[] indices = new int[array.Rank];

                    for (int ii = 0; ii < array.Length; ii++)
                    {
                        int remainder = ii;

                        for (int dimension = array.Rank - 1; dimension >= 0; dimension--)
                        {
                            indices[dimension] = remainder % array.GetLength(dimension);
                            remainder /= array.GetLength(dimension);
                        }

                        copy.SetValue(Clone(array.GetValue(indices)), indices);
                    }
                }

                return copy;
            }

            XmlNode xml = value as XmlNode;

            if (xml != null)
            {
                return xml.CloneNode(true);
            }

            ICloneable cloneable = value as ICloneable;

            if (cloneable != null && !(value is string))
            {
                return cloneable.Clone();
            }

            IList list = value as IList;

            if (list != null && value.GetType().GetConstructor(Type.EmptyTypes) != null)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());

                foreach (object element in list)
                {
                    copy.Add(Clone(element));
                }

                return copy;
            }

            return value;
        }

        /// <summary>
        /// The default value of a scalar of the type: 0 for numbers (and enumerations), false,
        /// DateTime.MinValue, Guid.Empty, Good, the null ids; null for the other types.
        /// </summary>
        public static object GetDefaultValue(BuiltInType type)
        {
            switch (type)
            {
                case BuiltInType.Boolean: return false;
                case BuiltInType.SByte: return (sbyte)0;
                case BuiltInType.Byte: return (byte)0;
                case BuiltInType.Int16: return (short)0;
                case BuiltInType.UInt16: return (ushort)0;
                case BuiltInType.Int32: return 0;
                case BuiltInType.UInt32: return 0u;
                case BuiltInType.Int64: return 0L;
                case BuiltInType.UInt64: return 0UL;
                case BuiltInType.Float: return 0f;
                case BuiltInType.Double: return 0d;
                case BuiltInType.DateTime: return DateTime.MinValue;
                case BuiltInType.Guid: return Guid.Empty;
                case BuiltInType.NodeId: return NodeId.Null;
                case BuiltInType.ExpandedNodeId: return ExpandedNodeId.Null;
                case BuiltInType.StatusCode: return new StatusCode(StatusCodes.Good);
                case BuiltInType.Enumeration: return 0;
            }

            return null;
        }

        /// <summary>
        /// True for the types held as .NET value types: Boolean, the numbers, DateTime, Guid,
        /// StatusCode and enumerations.
        /// </summary>
        public static bool IsValueType(BuiltInType type)
        {
            return (type >= BuiltInType.Boolean && type <= BuiltInType.Double)
                || type == BuiltInType.DateTime
                || type == BuiltInType.Guid
                || type == BuiltInType.StatusCode
                || type == BuiltInType.Enumeration;
        }

        /// <summary>
        /// True for SByte through Double.
        /// </summary>
        public static bool IsNumericType(BuiltInType type)
        {
            return type >= BuiltInType.SByte && type <= BuiltInType.Double;
        }

        /// <summary>
        /// True when the array dimensions fit the value rank: none given, or one length per
        /// dimension of a fixed rank, any number for OneOrMoreDimensions (0) and Any (-2), at most
        /// one for ScalarOrOneDimension (-3), none for a scalar.
        /// </summary>
        public static bool ValidateArrayDimensions(int valueRank, IList<uint> arrayDimensions)
        {
            if (arrayDimensions == null || arrayDimensions.Count == 0)
            {
                return true;
            }

            switch (valueRank)
            {
                case -3: return arrayDimensions.Count == 1;
                case -2: return true;
                case -1: return false;
                case 0: return true;
                default: return arrayDimensions.Count == valueRank;
            }
        }
    }
}
