using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditActivateSessionEventModel Class
    #if (!OPCUA_EXCLUDE_AuditActivateSessionEventModel)

    /// <summary>
    /// A client object for the AuditActivateSessionEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2075U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditActivateSessionEventModel : AuditSessionEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the ClientSoftwareCertificates.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.SignedSoftwareCertificate[] ClientSoftwareCertificates { get; set; }
        
        /// <summary>
        /// Gets or sets the SecureChannelId.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.String SecureChannelId { get; set; }
        
        /// <summary>
        /// Gets or sets the UserIdentityToken.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.UserIdentityToken UserIdentityToken { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditActivateSessionEventModel"/> class.
        /// </summary>
        public AuditActivateSessionEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditActivateSessionEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditActivateSessionEventModel(AuditActivateSessionEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.ClientSoftwareCertificates = template.ClientSoftwareCertificates == null ? null : template.ClientSoftwareCertificates.Clone() as NormeTra.UaBase.SignedSoftwareCertificate[];
                this.SecureChannelId = template.SecureChannelId == null ? null : template.SecureChannelId.Clone() as System.String;
                this.UserIdentityToken = template.UserIdentityToken == null ? null : template.UserIdentityToken.Clone() as NormeTra.UaBase.UserIdentityToken;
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
                        
            if (m_FieldHandles.ClientSoftwareCertificates == 0)
            {
                m_FieldHandles.ClientSoftwareCertificates = e.Manager.CreateFieldHandle("ClientSoftwareCertificates");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.ClientSoftwareCertificates))
            {
                e.Set(m_FieldHandles.ClientSoftwareCertificates, new Variant(this.ClientSoftwareCertificates));
            }
                        
            if (m_FieldHandles.SecureChannelId == 0)
            {
                m_FieldHandles.SecureChannelId = e.Manager.CreateFieldHandle("SecureChannelId");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.SecureChannelId))
            {
                e.Set(m_FieldHandles.SecureChannelId, this.SecureChannelId);
            }
                        
            if (m_FieldHandles.UserIdentityToken == 0)
            {
                m_FieldHandles.UserIdentityToken = e.Manager.CreateFieldHandle("UserIdentityToken");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.UserIdentityToken))
            {
                e.Set(m_FieldHandles.UserIdentityToken, new Variant(this.UserIdentityToken));
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 ClientSoftwareCertificates;
            public Int32 SecureChannelId;
            public Int32 UserIdentityToken;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
