/*
 * Models a condition variable that adds a source timestamp to BaseDataVariableModel, with a
 * generic subclass giving a T-typed view of the value. The copy constructor copies the timestamp
 * after the base chain has run, and the generic constructor then copies Value through its typed
 * property. Both views read and write the same object-typed base.Value.
 */
using System.Xml.Serialization;
using System;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 9002, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class ConditionVariableModel : BaseDataVariableModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public System.DateTime SourceTimestamp {get; set;}

        #region Constructors
        public ConditionVariableModel()
        :
            this(null)
        {
        }

        public ConditionVariableModel(ConditionVariableModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                // DateTime is a value type, so this is a full copy; with a null template the
                // timestamp stays default(DateTime).
                SourceTimestamp = template.SourceTimestamp;
            }
        }
        #endregion
    }

    #region ConditionVariableModel<T> Class
    public class ConditionVariableModel<T> : ConditionVariableModel
    {
        #region Constructors
        public ConditionVariableModel()
        :
            this(null)
        {
        }

        public ConditionVariableModel(ConditionVariableModel<T> template) 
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
                // A missing value maps to default(T); a value of another type throws
                // InvalidCastException on the cast.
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
