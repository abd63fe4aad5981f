using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditCreateSessionEventModel Class
    #if (!OPCUA_EXCLUDE_AuditCreateSessionEventModel)

    /// <summary>
    /// A client object for the AuditCreateSessionEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2071U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditCreateSessionEventModel : AuditSessionEventModel
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the ClientCertificate.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.Byte[] ClientCertificate { get; set; }
        
        /// <summary>
        /// Gets or sets the ClientCertificateThumbprint.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.String ClientCertificateThumbprint { get; set; }
        
        /// <summary>
        /// Gets or sets the RevisedSessionTimeout.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.Double RevisedSessionTimeout { get; set; }
        
        /// <summary>
        /// Gets or sets the SecureChannelId.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.String SecureChannelId { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditCreateSessionEventModel"/> class.
        /// </summary>
        public AuditCreateSessionEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditCreateSessionEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditCreateSessionEventModel(AuditCreateSessionEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.ClientCertificate = template.ClientCertificate == null ? null : template.ClientCertificate.Clone() as System.Byte[];
                this.ClientCertificateThumbprint = template.ClientCertificateThumbprint == null ? null : template.ClientCertificateThumbprint.Clone() as System.String;
                this.RevisedSessionTimeout = template.RevisedSessionTimeout;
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
                        
            if (m_FieldHandles.ClientCertificate == 0)
            {
                m_FieldHandles.ClientCertificate = e.Manager.CreateFieldHandle("ClientCertificate");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.ClientCertificate))
            {
                e.Set(m_FieldHandles.ClientCertificate, this.ClientCertificate);
            }
                        
            if (m_FieldHandles.ClientCertificateThumbprint == 0)
            {
                m_FieldHandles.ClientCertificateThumbprint = e.Manager.CreateFieldHandle("ClientCertificateThumbprint");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.ClientCertificateThumbprint))
            {
                e.Set(m_FieldHandles.ClientCertificateThumbprint, this.ClientCertificateThumbprint);
            }
                        
            if (m_FieldHandles.RevisedSessionTimeout == 0)
            {
                m_FieldHandles.RevisedSessionTimeout = e.Manager.CreateFieldHandle("RevisedSessionTimeout");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.RevisedSessionTimeout))
            {
                e.Set(m_FieldHandles.RevisedSessionTimeout, this.RevisedSessionTimeout);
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
            public Int32 ClientCertificate;
            public Int32 ClientCertificateThumbprint;
            public Int32 RevisedSessionTimeout;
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
