// Stand-in for the SDK base (NormeTra.UaBase): descriptions of data types defined at run time, for the type dictionaries of a namespace.
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace NormeTra.UaBase
{
    /// <summary>
    /// The kind of a data type defined at run time.
    /// </summary>
    public enum GenericDataTypeClass
    {
        Structure,
        Enumeration,
        Union
    }

    /// <summary>
    /// A data type defined at run time; its name is the name in the type dictionary and the
    /// namespace of that dictionary.
    /// </summary>
    public abstract class GenericDataType
    {
        public XmlQualifiedName Name { get; set; }
        public GenericDataTypeClass TypeClass { get; set; }
    }

    /// <summary>
    /// A structure (or union) defined at run time.
    /// </summary>
    public class GenericStructureDataType : GenericDataType
    {
        public ExpandedNodeId DataTypeId { get; set; }
        public ExpandedNodeId BinaryEncodingNodeId { get; set; }
        public ExpandedNodeId XmlEncodingNodeId { get; set; }
    }

    /// <summary>
    /// An enumeration defined at run time: a list of named values.
    /// </summary>
    public class GenericEnumeratedDataType : GenericDataType, IEnumerable<GenericEnumeratedValue>
    {
        private List<GenericEnumeratedValue> m_values = new List<GenericEnumeratedValue>();

        public GenericEnumeratedDataType()
        {
            TypeClass = GenericDataTypeClass.Enumeration;
        }

        public ExpandedNodeId DataTypeId { get; set; }

        public void Add(GenericEnumeratedValue value)
        {
            m_values.Add(value);
        }

        public IEnumerator<GenericEnumeratedValue> GetEnumerator()
        {
            return m_values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_values.GetEnumerator();
        }
    }

    /// <summary>
    /// A named value of an enumeration.
    /// </summary>
    public class GenericEnumeratedValue
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
