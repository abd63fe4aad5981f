using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditHistoryDeleteEventModel Class
    #if (!OPCUA_EXCLUDE_AuditHistoryDeleteEventModel)

    /// <summary>
    /// A client object for the AuditHistoryDeleteEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 3012U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditHistoryDeleteEventModel : AuditHistoryUpdateEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the UpdatedNode.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.NodeId UpdatedNode { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryDeleteEventModel"/> class.
        /// </summary>
        public AuditHistoryDeleteEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditHistoryDeleteEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditHistoryDeleteEventModel(AuditHistoryDeleteEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.UpdatedNode = template.UpdatedNode == null ? null : template.UpdatedNode.Clone() as NormeTra.UaBase.NodeId;
            }
        }
                
        /// <summary>
        /// Updates the event.
        /// </summary>
        /// <param name="e">The eventInstance.</param>
        public override void UpdateEvent(GenericEvent e)
        {
            // update base event first
            base.UpdateEvent(e);
            
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
                        
            if (m_FieldHandles.UpdatedNode == 0)
            {
                m_FieldHandles.UpdatedNode = e.Manager.CreateFieldHandle("UpdatedNode");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.UpdatedNode))
            {
                e.Set(m_FieldHandles.UpdatedNode, this.UpdatedNode);
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 UpdatedNode;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
