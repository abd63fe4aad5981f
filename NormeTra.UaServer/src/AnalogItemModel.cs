/*
 * Models an analog data item that adds engineering units, a measured-value range and an instrument
 * range to DataItemModel, plus a generic subclass that exposes the value as T. Each copy
 * constructor first lets the base chain copy the inherited members, then copies its own members
 * from the template through Clone, leaving them null when the template's are null. The generic
 * subclass keeps its value in the inherited object-typed Value, so the typed and untyped views
 * always read the same stored object.
 */
using System.Xml.Serialization;
using System;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2368, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class AnalogItemModel : DataItemModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public EUInformation EngineeringUnits {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public Range EURange {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public Range InstrumentRange {get; set;}

        #region Constructors
        public AnalogItemModel()
        :
            this(null)
        {
        }

        public AnalogItemModel(AnalogItemModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                if (template.EngineeringUnits != null)
                {
                    EngineeringUnits = (EUInformation)template.EngineeringUnits.Clone();
                }
                // Same null rule as EngineeringUnits, written as a conditional: a null template
                // range leaves EURange null, otherwise Range.Clone supplies the copy.
                EURange = (Range)((template.EURange != null)?template.EURange.Clone():null);
                if (template.InstrumentRange != null)
                {
                    InstrumentRange = (Range)template.InstrumentRange.Clone();
                }
            }
        }
        #endregion
    }

    #region AnalogItemModel<T> Class
    /// <summary>
    /// Derives from AnalogItemModel rather than DataItemModel&lt;T&gt;, so it declares its own
    /// typed Value instead of inheriting one.
    /// </summary>
    public class AnalogItemModel<T> : AnalogItemModel
    {
        #region Constructors
        public AnalogItemModel()
        :
            this(null)
        {
        }

        public AnalogItemModel(AnalogItemModel<T> template) 
        :
            base(template)
        {
            if (template != null)
            {
                // Goes through the typed property into base.Value; a reference-type value is
                // shared with the template, not cloned.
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
                // With nothing stored this returns default(T), e.g. 0 for int or null for a class;
                // a stored object of another type makes the cast throw InvalidCastException.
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
