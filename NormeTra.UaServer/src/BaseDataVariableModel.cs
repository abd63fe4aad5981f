/*
 * Models the base data variable type as a thin layer over BaseVariableModel that adds no members
 * of its own, with a generic subclass exposing the value as T. Both constructors pass the template
 * up the chain; the generic one then copies Value through its typed property, so the object-typed
 * base.Value holds the data for both views.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 63, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class BaseDataVariableModel : BaseVariableModel
    {
                
        #region Constructors
        public BaseDataVariableModel()
        :
            this(null)
        {
        }

        public BaseDataVariableModel(BaseDataVariableModel template) 
        :
            base(template)
        {                     
        }
        #endregion      
    }

    #region BaseDataVariableModel<T> Class
    /// <summary>
    /// Hides the inherited Value with a T-typed one; code holding a BaseDataVariableModel reference
    /// still sees the object-typed property over the same storage.
    /// </summary>
    public class BaseDataVariableModel<T> : BaseDataVariableModel
    {
        #region Constructors
        public BaseDataVariableModel()
        :
            this(null)
        {
        }

        public BaseDataVariableModel(BaseDataVariableModel<T> template) 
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
                // Returns default(T) when nothing is stored; throws InvalidCastException if the
                // stored object is not a T.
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
