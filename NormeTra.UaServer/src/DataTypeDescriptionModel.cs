/*
 * Models a data type description variable whose value is a string and which adds a data type
 * version and a dictionary fragment held as bytes. The copy constructor copies both members after
 * the base chain runs, leaving them null when the template's are null. The value itself is read
 * and written through the inherited object-typed Value.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 69, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class DataTypeDescriptionModel : BaseDataVariableModel
    {
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public string Value
        {
            get
            {
                // Plain cast: null gives null, and a non-string object throws
                // InvalidCastException.
                return (string)base.Value;
            }

            set
            {
                base.Value = value;                
            }
        }

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string DataTypeVersion {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public byte[] DictionaryFragment {get; set;}

        #region Constructors
        public DataTypeDescriptionModel()
        :
            this(null)
        {
        }

        public DataTypeDescriptionModel(DataTypeDescriptionModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                if (template.DataTypeVersion != null)
                {
                    DataTypeVersion = (string)template.DataTypeVersion.Clone();
                }
                if (template.DictionaryFragment != null)
                {
                    // Array.Clone makes a new array; because bytes are values, later changes to
                    // either array do not reach the other.
                    DictionaryFragment = (byte[])template.DictionaryFragment.Clone();
                }
            }
        }
        #endregion
    }
}
