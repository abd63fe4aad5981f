/*
 * Models a two-state discrete item whose value is a bool, with localized texts for the false and
 * true states. The copy constructor copies both texts through LocalizedText.Clone after the base
 * chain runs, and the typed Value turns a missing stored value into false.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2373, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class TwoStateDiscreteModel : DiscreteItemModel
    {
        [UaInstanceDeclaration(IsValue = true, NamespaceUri = "http://opcfoundation.org/UA/")]
        public bool Value
        {
            get
            {
                // Without this check, unboxing null to bool would throw NullReferenceException; a
                // stored non-bool object still throws InvalidCastException on the next line.
                if (base.Value == null) return (bool)default;

                return (bool)base.Value;
            }

            set
            {
                base.Value = value;                
            }
        }

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public LocalizedText FalseState {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public LocalizedText TrueState {get; set;}

        #region Constructors
        public TwoStateDiscreteModel()
        :
            this(null)
        {
        }

        public TwoStateDiscreteModel(TwoStateDiscreteModel template) 
        :
            base(template)
        {                     
            if (template != null)
            {
                // A null template text stays null; otherwise LocalizedText.Clone supplies the
                // copy.
                FalseState = (LocalizedText)((template.FalseState != null)?template.FalseState.Clone():null);
                TrueState = (LocalizedText)((template.TrueState != null)?template.TrueState.Clone():null);
            }
        }
        #endregion
    }
}
