// Stand-in for the SDK base (NormeTra.UaBase): builds the OPC Binary and XML Schema type dictionaries of the data types defined at run time (OPC UA Part 3 / Part 5).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace NormeTra.UaBase
{
    /// <summary>
    /// Collects the data types of one schema namespace and writes its two type dictionaries.
    /// </summary>
    public class SchemaBuilder
    {
        private const string BinarySchemaNamespace = "http://opcfoundation.org/BinarySchema/";
        private const string XmlSchemaNamespace = "http://www.w3.org/2001/XMLSchema";

        private string m_namespaceUriForSchema;
        private List<GenericDataType> m_dataTypes = new List<GenericDataType>();

        public SchemaBuilder(string namespaceUriForNodes, string namespaceUriForSchema)
        {
            m_namespaceUriForSchema = namespaceUriForSchema;
        }

        /// <summary>
        /// The node of the OPC Binary dictionary.
        /// </summary>
        public NodeId BinaryDictionaryId { get; set; }

        /// <summary>
        /// The node of the XML Schema dictionary.
        /// </summary>
        public NodeId XmlDictionaryId { get; set; }

        /// <summary>
        /// Adds a data type; one with the same name replaces it.
        /// </summary>
        public void Add(GenericDataType dataType)
        {
            m_dataTypes.RemoveAll(existing => existing.Name == dataType.Name);
            m_dataTypes.Add(dataType);
        }

        /// <summary>
        /// Returns the OPC Binary type dictionary of the data types.
        /// </summary>
        public byte[] GetBinaryDictionary()
        {
            return Write(writer =>
            {
                writer.WriteStartElement("opc", "TypeDictionary", BinarySchemaNamespace);
                writer.WriteAttributeString("xmlns", "tns", null, m_namespaceUriForSchema);
                writer.WriteAttributeString("xmlns", "ua", null, Namespaces.OpcUa);
                writer.WriteAttributeString("DefaultByteOrder", "LittleEndian");
                writer.WriteAttributeString("TargetNamespace", m_namespaceUriForSchema);

                foreach (GenericDataType dataType in m_dataTypes)
                {
                    GenericEnumeratedDataType enumeration = dataType as GenericEnumeratedDataType;

                    if (enumeration != null)
                    {
                        writer.WriteStartElement("EnumeratedType", BinarySchemaNamespace);
                        writer.WriteAttributeString("Name", dataType.Name.Name);
                        writer.WriteAttributeString("LengthInBits", "32");

                        foreach (GenericEnumeratedValue value in enumeration)
                        {
                            writer.WriteStartElement("EnumeratedValue", BinarySchemaNamespace);
                            writer.WriteAttributeString("Name", value.Name);
                            writer.WriteAttributeString("Value", value.Value.ToString());
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                        continue;
                    }

                    writer.WriteStartElement("StructuredType", BinarySchemaNamespace);
                    writer.WriteAttributeString("Name", dataType.Name.Name);
                    writer.WriteAttributeString("BaseType", "ua:ExtensionObject");
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            });
        }

        /// <summary>
        /// Returns the XML Schema of the data types.
        /// </summary>
        public byte[] GetXmlDictionary()
        {
            return Write(writer =>
            {
                writer.WriteStartElement("xs", "schema", XmlSchemaNamespace);
                writer.WriteAttributeString("xmlns", "tns", null, m_namespaceUriForSchema);
                writer.WriteAttributeString("targetNamespace", m_namespaceUriForSchema);
                writer.WriteAttributeString("elementFormDefault", "qualified");

                foreach (GenericDataType dataType in m_dataTypes)
                {
                    GenericEnumeratedDataType enumeration = dataType as GenericEnumeratedDataType;

                    if (enumeration != null)
                    {
                        writer.WriteStartElement("simpleType", XmlSchemaNamespace);
                        writer.WriteAttributeString("name", dataType.Name.Name);
                        writer.WriteStartElement("restriction", XmlSchemaNamespace);
                        writer.WriteAttributeString("base", "xs:string");

                        foreach (GenericEnumeratedValue value in enumeration)
                        {
                            writer.WriteStartElement("enumeration", XmlSchemaNamespace);
                            writer.WriteAttributeString("value", value.Name + "_" + value.Value);
                            writer.WriteEndElement();
                        }

                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }
                    else
                    {
                        writer.WriteStartElement("complexType", XmlSchemaNamespace);
                        writer.WriteAttributeString("name", dataType.Name.Name);
                        writer.WriteStartElement("sequence", XmlSchemaNamespace);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                    }

                    writer.WriteStartElement("element", XmlSchemaNamespace);
                    writer.WriteAttributeString("name", dataType.Name.Name);
                    writer.WriteAttributeString("type", "tns:" + dataType.Name.Name);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            });
        }

        private static byte[] Write(Action<XmlWriter> content)
        {
            using (MemoryStream ostrm = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(ostrm, new XmlWriterSettings() { Encoding = new UTF8Encoding(false), Indent = true }))
                {
                    writer.WriteStartDocument();
                    content(writer);
                    writer.WriteEndDocument();
                }

                return ostrm.ToArray();
            }
        }
    }
}
