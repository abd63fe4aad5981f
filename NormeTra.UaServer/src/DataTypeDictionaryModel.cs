/*
 * Models a data type dictionary variable whose value is a byte array and which adds a data type
 * version and a namespace URI string. The copy constructor copies both strings when present after
 * the base chain runs; the typed Value casts the inherited object-typed Value.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 72, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class DataTypeDictionaryModel : BaseDataVariableModel
    {
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public byte[] Value
        {
            get
            {
                // A stored non-array object throws InvalidCastException; null comes back as null.
                return (byte[])base.Value;
            }

            set
            {
                base.Value = value;                
            }
        }

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string DataTypeVersion {get; set;}

        /// <summary>
        /// This property is unrelated to the NamespaceUri named argument in the attributes, which
        /// sets a property of the attribute itself.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string NamespaceUri {get; set;}

        #region Constructors
        public DataTypeDictionaryModel()
        :
            this(null)
        {
        }

        public DataTypeDictionaryModel(DataTypeDictionaryModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                if (template.DataTypeVersion != null)
                {
                    DataTypeVersion = (string)template.DataTypeVersion.Clone();
                }
                if (template.NamespaceUri != null)
                {
                    NamespaceUri = (string)template.NamespaceUri.Clone();
                }
            }
        }
        #endregion
    }
}
