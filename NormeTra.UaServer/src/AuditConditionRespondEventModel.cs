/*
 * Carries the SelectedResponse integer of an audit condition respond event and writes it into a
 * GenericEvent after the base chain has written the inherited fields. Copies built from a template
 * take its SelectedResponse and share its cached field handles. The SelectedResponse handle is
 * requested from the event manager once and then reused, and the value is set only if a subscriber
 * asked for it.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditConditionRespondEventModel Class
    [UaTypeDefinition(NodeId = 8927U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditConditionRespondEventModel : AuditConditionEventModel
    {
        #region Constructors
        public AuditConditionRespondEventModel() : this(null)
        {
        }

        public AuditConditionRespondEventModel(AuditConditionRespondEventModel template)
            : base(template)
        {
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                // An int is a value type, so plain assignment is a full copy.
                this.SelectedResponse = template.SelectedResponse;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public int SelectedResponse { get; set;}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
            public int SelectedResponse {get; set;}
        }
        #endregion

        #region Public Methods
        /// <summary>Used to update an event with the field values stored in the object.</summary>
        public override void UpdateEvent(GenericEvent e)
        {
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
            // On the first call the handle is 0, so CreateFieldHandle runs. If it returned, for
            // example, 5, later calls see 5 and skip the request.
            if (m_FieldHandles.SelectedResponse == 0) {m_FieldHandles.SelectedResponse = e.Manager.CreateFieldHandle("SelectedResponse");}
            if (e.Manager.IsSubscribed(m_FieldHandles.SelectedResponse))
            {
                // The default 0 is still written when the field is subscribed and SelectedResponse
                // was never set.
                e.Set(m_FieldHandles.SelectedResponse, (Variant)SelectedResponse);
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
