// Stand-in for the OPC UA SDK base (NormeTra.UaBase): the base of the encodeable structures, and the OPC UA binary encoder and decoder.
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Base of the structures that travel in extension objects. Two structures are equal when they have the same type
    /// and equal fields.
    /// </summary>
    public abstract class EncodeableObject : IEncodeable
    {
        /// <summary>
        /// The DataType node of the structure.
        /// </summary>
        public abstract ExpandedNodeId TypeId { get; }

        /// <summary>
        /// The id of a DataType node of namespace 0.
        /// </summary>
        protected static ExpandedNodeId DataTypeId(uint id)
        {
            return new ExpandedNodeId(new NodeId(id, 0));
        }

        /// <summary>
        /// Compares the public fields of two structures of the same type.
        /// </summary>
        public virtual bool IsEqual(IEncodeable encodeable)
        {
            if (Object.ReferenceEquals(this, encodeable))
            {
                return true;
            }

            if (encodeable == null || encodeable.GetType() != GetType())
            {
                return false;
            }

            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length > 0 || !property.CanRead)
                {
                    continue;
                }

                if (!FieldEquals(property.GetValue(this, null), property.GetValue(encodeable, null)))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool FieldEquals(object value1, object value2)
        {
            if (Object.ReferenceEquals(value1, value2))
            {
                return true;
            }

            if (value1 == null || value2 == null)
            {
                return false;
            }

            IEncodeable encodeable1 = value1 as IEncodeable;

            if (encodeable1 != null)
            {
                return encodeable1.IsEqual(value2 as IEncodeable);
            }

            if (!(value1 is string) && value1 is IEnumerable && value2 is IEnumerable)
            {
                IEnumerator enumerator1 = ((IEnumerable)value1).GetEnumerator();
                IEnumerator enumerator2 = ((IEnumerable)value2).GetEnumerator();

                while (true)
                {
                    bool more1 = enumerator1.MoveNext();
                    bool more2 = enumerator2.MoveNext();

                    if (more1 != more2)
                    {
                        return false;
                    }

                    if (!more1)
                    {
                        return true;
                    }

                    if (!FieldEquals(enumerator1.Current, enumerator2.Current))
                    {
                        return false;
                    }
                }
            }

            return value1.Equals(value2);
        }

        /// <summary>
        /// Writes the fields in the OPC UA binary encoding. Only structures that are written to streams implement it.
        /// </summary>
        internal virtual void Encode(BinaryEncoder encoder)
        {
            throw new StatusException(StatusCodes.BadEncodingError);
        }

        /// <summary>
        /// Reads the fields in the OPC UA binary encoding. Only structures that are read from streams implement it.
        /// </summary>
        internal virtual void Decode(BinaryDecoder decoder)
        {
            throw new StatusException(StatusCodes.BadDecodingError);
        }

        /// <summary>
        /// Applies the data encoding a client asked for in a Read (Part 4, ReadValueId dataEncoding). Only structures have
        /// data encodings, and only "Default Binary" and "Default XML" of namespace 0 are known. The value stays a
        /// decoded structure: the server has no wire encoding of its own.
        /// </summary>
        public static StatusCode ApplyDataEncoding(MessageContext context, QualifiedName dataEncoding, ref object value)
        {
            if (QualifiedName.IsNull(dataEncoding))
            {
                return StatusCodes.Good;
            }

            if (!IsStructure(value))
            {
                return StatusCodes.BadDataEncodingInvalid;
            }

            if (dataEncoding.NamespaceIndex != 0 || (dataEncoding.Name != "Default Binary" && dataEncoding.Name != "Default XML"))
            {
                return StatusCodes.BadDataEncodingUnsupported;
            }

            return StatusCodes.Good;
        }

        private static bool IsStructure(object value)
        {
            if (value is ExtensionObject || value is IEncodeable)
            {
                return true;
            }

            Array array = value as Array;

            if (array != null)
            {
                Type elementType = array.GetType().GetElementType();
                return typeof(ExtensionObject).IsAssignableFrom(elementType) || typeof(IEncodeable).IsAssignableFrom(elementType);
            }

            return false;
        }
    }

    /// <summary>
    /// Writes structures to a stream in the OPC UA binary encoding (Part 6).
    /// </summary>
    public class BinaryEncoder
    {
        private readonly BinaryWriter m_writer;

        public BinaryEncoder(Stream stream, MessageContext context)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            m_writer = new BinaryWriter(stream, Encoding.UTF8);
        }

        /// <summary>
        /// Writes the fields of a structure (no extension object header).
        /// </summary>
        public void WriteEncodeable(string fieldName, IEncodeable value, Type systemType)
        {
            EncodeableObject encodeable = value as EncodeableObject;

            if (encodeable == null)
            {
                throw new StatusException(StatusCodes.BadEncodingError);
            }

            encodeable.Encode(this);
            m_writer.Flush();
        }

        internal void WriteUInt32(uint value)
        {
            m_writer.Write(value);
        }

        internal void WriteByteString(byte[] value)
        {
            if (value == null)
            {
                m_writer.Write(-1);
                return;
            }

            m_writer.Write(value.Length);
            m_writer.Write(value);
        }

        internal void WriteByteStringArray(System.Collections.Generic.IList<byte[]> values)
        {
            if (values == null)
            {
                m_writer.Write(-1);
                return;
            }

            m_writer.Write(values.Count);

            foreach (byte[] value in values)
            {
                WriteByteString(value);
            }
        }
    }

    /// <summary>
    /// Reads structures from a stream in the OPC UA binary encoding (Part 6).
    /// </summary>
    public class BinaryDecoder
    {
        private readonly BinaryReader m_reader;

        public BinaryDecoder(Stream stream, MessageContext context)
        {
            if (stream == null) throw new ArgumentNullException("stream");

            m_reader = new BinaryReader(stream, Encoding.UTF8);
        }

        /// <summary>
        /// Reads the fields of a structure of the given type (no extension object header).
        /// </summary>
        public IEncodeable ReadEncodeable(string fieldName, Type systemType)
        {
            if (systemType == null || !typeof(EncodeableObject).IsAssignableFrom(systemType))
            {
                throw new StatusException(StatusCodes.BadDecodingError);
            }

            EncodeableObject encodeable = (EncodeableObject)Activator.CreateInstance(systemType);

            try
            {
                encodeable.Decode(this);
            }
            catch (EndOfStreamException)
            {
                throw new StatusException(StatusCodes.BadDecodingError);
            }

            return encodeable;
        }

        internal uint ReadUInt32()
        {
            return m_reader.ReadUInt32();
        }

        internal byte[] ReadByteString()
        {
            int length = m_reader.ReadInt32();

            if (length < 0)
            {
                return null;
            }

            byte[] value = m_reader.ReadBytes(length);

            if (value.Length != length)
            {
                throw new StatusException(StatusCodes.BadDecodingError);
            }

            return value;
        }

        internal System.Collections.Generic.List<byte[]> ReadByteStringArray()
        {
            int length = m_reader.ReadInt32();

            if (length < 0)
            {
                return new System.Collections.Generic.List<byte[]>();
            }

            System.Collections.Generic.List<byte[]> values = new System.Collections.Generic.List<byte[]>();

            for (int ii = 0; ii < length; ii++)
            {
                values.Add(ReadByteString());
            }

            return values;
        }
    }
}
