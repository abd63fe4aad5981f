/*
 * Sits between the audit condition event models and AuditUpdateMethodEventModel, adding no fields
 * of its own. Its UpdateEvent passes the event to the base, which writes InputArguments and
 * MethodId when they are subscribed.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditConditionEventModel Class
    [UaTypeDefinition(NodeId = 2790U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditConditionEventModel : AuditUpdateMethodEventModel
    {
        #region Constructors
        public AuditConditionEventModel() : this(null)
        {
        }

        public AuditConditionEventModel(AuditConditionEventModel template)
            : base(template)
        {
            // Shares the template's handle cache; with a null template the cache stays null until
            // the first UpdateEvent.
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
            // The condition subclasses reach AuditUpdateMethodEventModel through this call.
            base.UpdateEvent(e);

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
