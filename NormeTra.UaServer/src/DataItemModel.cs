/*
 * Models a data item that adds a definition string and an optional value precision to
 * BaseDataVariableModel; the generic subclass exposes the value as T. The copy constructor runs
 * the base chain first, then copies the two members, leaving each unset when the template's is
 * null. The generic constructor copies Value last, through the typed property, into the shared
 * object-typed base.Value.
 */
using System.Xml.Serialization;
using System;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2365, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class DataItemModel : BaseDataVariableModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public string Definition {get; set;}

        /// <summary>
        /// Nullable, so "no precision given" is kept apart from a precision of 0.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public System.Nullable<double> ValuePrecision {get; set;}

        #region Constructors
        public DataItemModel()
        :
            this(null)
        {
        }

        public DataItemModel(DataItemModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                if (template.Definition != null)
                {
                    Definition = (string)template.Definition.Clone();
                }
                if (template.ValuePrecision != null)
                {
                    // Nullable<double> is copied by value; skipping the null case leaves the new
                    // model's default, which is also null.
                    ValuePrecision = template.ValuePrecision;
                }
            }
        }
        #endregion
    }

    #region DataItemModel<T> Class
    public class DataItemModel<T> : DataItemModel
    {
        #region Constructors
        public DataItemModel()
        :
            this(null)
        {
        }

        public DataItemModel(DataItemModel<T> template) 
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
                // Example: T = double with nothing stored returns 0.0; a stored boxed int fails
                // the cast to double and throws InvalidCastException, since unboxing needs the
                // exact type.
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
