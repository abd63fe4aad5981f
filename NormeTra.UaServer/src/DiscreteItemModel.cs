/*
 * Models a discrete data item that adds nothing to DataItemModel except its own type definition
 * attribute, plus a generic subclass with a T-typed value. Both copy constructors pass the
 * template down to DataItemModel, so the definition and precision are copied there; the generic
 * one then copies Value through its typed property.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2372, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class DiscreteItemModel : DataItemModel
    {
                
        #region Constructors
        public DiscreteItemModel()
        :
            this(null)
        {
        }

        public DiscreteItemModel(DiscreteItemModel template) 
        :
            base(template)
        {                     
        }
        #endregion      
    }

    #region DiscreteItemModel<T> Class
    public class DiscreteItemModel<T> : DiscreteItemModel
    {
        #region Constructors
        public DiscreteItemModel()
        :
            this(null)
        {
        }

        public DiscreteItemModel(DiscreteItemModel<T> template) 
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
                // With nothing stored this gives default(T); a stored object of another type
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
