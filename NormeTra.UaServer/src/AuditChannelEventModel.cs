using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditChannelEventModel Class
    #if (!OPCUA_EXCLUDE_AuditChannelEventModel)

    /// <summary>
    /// A client object for the AuditChannelEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2059U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditChannelEventModel : AuditSecurityEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the SecureChannelId.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.String SecureChannelId { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditChannelEventModel"/> class.
        /// </summary>
        public AuditChannelEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditChannelEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditChannelEventModel(AuditChannelEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.SecureChannelId = template.SecureChannelId == null ? null : template.SecureChannelId.Clone() as System.String;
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
                        
            if (m_FieldHandles.SecureChannelId == 0)
            {
                m_FieldHandles.SecureChannelId = e.Manager.CreateFieldHandle("SecureChannelId");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.SecureChannelId))
            {
                e.Set(m_FieldHandles.SecureChannelId, this.SecureChannelId);
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 SecureChannelId;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
