/*
 * Models a discrete item that maps values to enum entries and carries the current value's text,
 * with a generic subclass for a T-typed value. The copy constructor runs the base chain, then
 * copies the enum value array and the text; the generic constructor copies Value last. Both Value
 * properties refer to the same object stored in BaseVariableModel.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 11238, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class MultiStateValueDiscreteModel : DiscreteItemModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public EnumValueType[] EnumValues {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public LocalizedText ValueAsText {get; set;}

        #region Constructors
        public MultiStateValueDiscreteModel()
        :
            this(null)
        {
        }

        public MultiStateValueDiscreteModel(MultiStateValueDiscreteModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                // Shallow array copy: a new array holding the template's EnumValueType references,
                // so the element objects are shared between the two models.
                EnumValues = (EnumValueType[])((template.EnumValues != null)?template.EnumValues.Clone():null);
                // A null template text stays null; otherwise LocalizedText.Clone supplies the
                // copy.
                ValueAsText = (LocalizedText)((template.ValueAsText != null)?template.ValueAsText.Clone():null);
            }
        }
        #endregion
    }

    #region MultiStateValueDiscreteModel<T> Class
    public class MultiStateValueDiscreteModel<T> : MultiStateValueDiscreteModel
    {
        #region Constructors
        public MultiStateValueDiscreteModel()
        :
            this(null)
        {
        }

        public MultiStateValueDiscreteModel(MultiStateValueDiscreteModel<T> template) 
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
                // Example: T = long with nothing stored returns 0; a stored boxed int is not a
                // long, so the cast throws InvalidCastException.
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
