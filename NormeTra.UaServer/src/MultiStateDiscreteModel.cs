/*
 * Models a discrete item whose states are named by an array of localized strings, plus a generic
 * subclass exposing the value as T. The copy constructor lets DataItemModel copy its members, then
 * copies the string array; the generic one copies Value afterwards. The typed and untyped Value
 * share one stored object.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2376, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class MultiStateDiscreteModel : DiscreteItemModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public LocalizedText[] EnumStrings {get; set;}

        #region Constructors
        public MultiStateDiscreteModel()
        :
            this(null)
        {
        }

        public MultiStateDiscreteModel(MultiStateDiscreteModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                // Array.Clone is shallow: the new model gets its own array, so replacing an entry
                // leaves the template alone, but both arrays point at the same LocalizedText
                // objects.
                EnumStrings = (LocalizedText[])((template.EnumStrings != null)?template.EnumStrings.Clone():null);
            }
        }
        #endregion
    }

    #region MultiStateDiscreteModel<T> Class
    public class MultiStateDiscreteModel<T> : MultiStateDiscreteModel
    {
        #region Constructors
        public MultiStateDiscreteModel()
        :
            this(null)
        {
        }

        public MultiStateDiscreteModel(MultiStateDiscreteModel<T> template) 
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
                // A missing value becomes default(T), e.g. 0 for T = uint; any other stored type
                // throws InvalidCastException.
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
