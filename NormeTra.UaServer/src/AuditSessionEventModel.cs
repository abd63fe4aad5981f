using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditSessionEventModel Class
    #if (!OPCUA_EXCLUDE_AuditSessionEventModel)

    /// <summary>
    /// A client object for the AuditSessionEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2069U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditSessionEventModel : AuditSecurityEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the SessionId.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.NodeId SessionId { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditSessionEventModel"/> class.
        /// </summary>
        public AuditSessionEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditSessionEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditSessionEventModel(AuditSessionEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.SessionId = template.SessionId == null ? null : template.SessionId.Clone() as NormeTra.UaBase.NodeId;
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
                        
            if (m_FieldHandles.SessionId == 0)
            {
                m_FieldHandles.SessionId = e.Manager.CreateFieldHandle("SessionId");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.SessionId))
            {
                e.Set(m_FieldHandles.SessionId, this.SessionId);
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 SessionId;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
