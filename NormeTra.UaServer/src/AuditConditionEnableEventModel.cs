/*
 * Represents an audit condition enable event that adds no fields of its own, so the fields written
 * into a GenericEvent come from the base chain. The template constructor passes the template up
 * and shares its handle cache.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditConditionEnableEventModel Class
    [UaTypeDefinition(NodeId = 2803U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditConditionEnableEventModel : AuditConditionEventModel
    {
        #region Constructors
        public AuditConditionEnableEventModel() : this(null)
        {
        }

        public AuditConditionEnableEventModel(AuditConditionEnableEventModel template)
            : base(template)
        {
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;
        }
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
        }
        #endregion

        #region Public Methods
        /// <summary>Used to update an event with the field values stored in the object.</summary>
        public override void UpdateEvent(GenericEvent e)
        {
            // Every field this type contributes comes from this call, which runs
            // AuditConditionEventModel and then AuditUpdateMethodEventModel.
            base.UpdateEvent(e);

            // The FieldHandle allocated here holds no handles, and nothing after it writes to the
            // event.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
