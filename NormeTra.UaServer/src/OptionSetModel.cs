/*
 * Models an option set variable with a bit mask of flags and localized names for the options, plus
 * a generic subclass exposing the value as T. The copy constructor copies both arrays after the
 * base chain runs, leaving each null when the template's is null. The generic constructor then
 * copies Value through the typed property onto the shared object-typed storage.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 11487, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class OptionSetModel : BaseDataVariableModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public bool[] BitMask {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public LocalizedText[] OptionSetValues {get; set;}

        #region Constructors
        public OptionSetModel()
        :
            this(null)
        {
        }

        public OptionSetModel(OptionSetModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                if (template.BitMask != null)
                {
                    // Array.Clone on bool[] gives a fully separate copy, since its elements are
                    // values.
                    BitMask = (bool[])template.BitMask.Clone();
                }
                // Shallow copy: the new array is separate but holds the template's LocalizedText
                // references.
                OptionSetValues = (LocalizedText[])((template.OptionSetValues != null)?template.OptionSetValues.Clone():null);
            }
        }
        #endregion
    }

    #region OptionSetModel<T> Class
    public class OptionSetModel<T> : OptionSetModel
    {
        #region Constructors
        public OptionSetModel()
        :
            this(null)
        {
        }

        public OptionSetModel(OptionSetModel<T> template) 
        :
            base(template)
        {
            if (template != null)
            {
                Value = template.Value;
            }          
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public new T Value
        {
            get
            {
                // Returns default(T) if nothing is stored; throws InvalidCastException when the
                // stored type differs from T.
                return (T)(base.Value ?? (T)default);
            }

            set
            {
                base.Value = value;
            }
        }
        #endregion       
    }
    #endregion
}
