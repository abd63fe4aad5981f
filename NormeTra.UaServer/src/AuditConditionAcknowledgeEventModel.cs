/*
 * Holds the Comment and EventId values of an audit condition acknowledge event and copies them
 * into a GenericEvent. The template constructor copies values from another instance. UpdateEvent
 * first lets the base chain write the inherited fields, then writes Comment, but only when the
 * event manager reports a subscription to it. Field handles are requested on first use and cached
 * in a FieldHandle object, and copies made from a template share that object.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditConditionAcknowledgeEventModel Class
    [UaTypeDefinition(NodeId = 8944U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditConditionAcknowledgeEventModel : AuditConditionEventModel
    {
        #region Constructors
        public AuditConditionAcknowledgeEventModel() : this(null)
        {
        }

        public AuditConditionAcknowledgeEventModel(AuditConditionAcknowledgeEventModel template)
            : base(template)
        {
            // Shares the template's handle cache instead of making a new one, so a handle created
            // through either instance is reused by both.
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                this.Comment = (template.Comment == null)?null:template.Comment.Clone() as LocalizedText;
                // Clone on a byte array gives a new array with the same bytes, so later changes to
                // the template's array do not reach this copy.
                this.EventId = (template.EventId == null)?null:template.EventId.Clone() as byte[];
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public LocalizedText Comment { get; set;}
        
        /// <summary>
        /// Hides the inherited EventId so this type can carry its own instance-declaration
        /// attribute; both accessors go to base.EventId, so only one value is stored.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new byte[] EventId
		{
			get { return base.EventId; }
			set { base.EventId = value; }
		}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
            public int Comment {get; set;}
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
            // A handle of 0 means it has not been created yet; the first call asks the manager for
            // the "Comment" handle and later calls reuse the cached value.
            if (m_FieldHandles.Comment == 0) {m_FieldHandles.Comment = e.Manager.CreateFieldHandle("Comment");}
            if (e.Manager.IsSubscribed(m_FieldHandles.Comment))
            {
                e.Set(m_FieldHandles.Comment, (Variant)Comment);
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
