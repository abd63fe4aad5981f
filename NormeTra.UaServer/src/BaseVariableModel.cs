/*
 * Defines the root variable model: the value lives in an object-typed Value property marked as the
 * instance's value, and the generic subclass layers a T-typed view over it. The parameterless
 * constructors chain to the template constructors with null. The typed getter turns a missing
 * value into default(T) instead of null.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 62, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class BaseVariableModel : ModelControllerBase
    {
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public object Value {get; set;}

        #region Constructors
        public BaseVariableModel()
        :
            this(null)
        {
        }

        public BaseVariableModel(BaseVariableModel template) 
        {                     
        }
        #endregion
    }

    #region BaseVariableModel<T> Class
    public class BaseVariableModel<T> : BaseVariableModel
    {
        #region Constructors
        public BaseVariableModel()
        :
            this(null)
        {
        }

        /// <summary>
        /// No base constructor is named, so the parameterless BaseVariableModel constructor runs
        /// first; Value is the only member copied here.
        /// </summary>
        public BaseVariableModel(BaseVariableModel<T> template) 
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
                // Example: with T = int and nothing stored the getter yields 0; storing a string
                // and reading it as int throws InvalidCastException.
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
