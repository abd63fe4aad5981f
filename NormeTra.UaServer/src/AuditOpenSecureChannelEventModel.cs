using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditOpenSecureChannelEventModel Class
    #if (!OPCUA_EXCLUDE_AuditOpenSecureChannelEventModel)

    /// <summary>
    /// A client object for the AuditOpenSecureChannelEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2060U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditOpenSecureChannelEventModel : AuditChannelEventModel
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
        /// Gets or sets the RequestedLifetime.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.Double RequestedLifetime { get; set; }
        
        /// <summary>
        /// Gets or sets the RequestType.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.SecurityTokenRequestType RequestType { get; set; }
        
        /// <summary>
        /// Gets or sets the SecurityMode.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public NormeTra.UaBase.MessageSecurityMode SecurityMode { get; set; }
        
        /// <summary>
        /// Gets or sets the SecurityPolicyUri.
        /// </summary>
        [UaInstanceDeclaration(NamespaceUri="http://opcfoundation.org/UA/")]
        public System.String SecurityPolicyUri { get; set; }        
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditOpenSecureChannelEventModel"/> class.
        /// </summary>
        public AuditOpenSecureChannelEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditOpenSecureChannelEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditOpenSecureChannelEventModel(AuditOpenSecureChannelEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
            
                this.ClientCertificate = template.ClientCertificate == null ? null : template.ClientCertificate.Clone() as System.Byte[];
                this.ClientCertificateThumbprint = template.ClientCertificateThumbprint == null ? null : template.ClientCertificateThumbprint.Clone() as System.String;
                this.RequestedLifetime = template.RequestedLifetime;
                this.RequestType = template.RequestType;
                this.SecurityMode = template.SecurityMode;
                this.SecurityPolicyUri = template.SecurityPolicyUri == null ? null : template.SecurityPolicyUri.Clone() as System.String;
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
                        
            if (m_FieldHandles.RequestedLifetime == 0)
            {
                m_FieldHandles.RequestedLifetime = e.Manager.CreateFieldHandle("RequestedLifetime");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.RequestedLifetime))
            {
                e.Set(m_FieldHandles.RequestedLifetime, this.RequestedLifetime);
            }
                        
            if (m_FieldHandles.RequestType == 0)
            {
                m_FieldHandles.RequestType = e.Manager.CreateFieldHandle("RequestType");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.RequestType))
            {
                e.Set(m_FieldHandles.RequestType, (int)this.RequestType);
            }
                        
            if (m_FieldHandles.SecurityMode == 0)
            {
                m_FieldHandles.SecurityMode = e.Manager.CreateFieldHandle("SecurityMode");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.SecurityMode))
            {
                e.Set(m_FieldHandles.SecurityMode, (int)this.SecurityMode);
            }
                        
            if (m_FieldHandles.SecurityPolicyUri == 0)
            {
                m_FieldHandles.SecurityPolicyUri = e.Manager.CreateFieldHandle("SecurityPolicyUri");
            }
            
            if (e.Manager.IsSubscribed(m_FieldHandles.SecurityPolicyUri))
            {
                e.Set(m_FieldHandles.SecurityPolicyUri, this.SecurityPolicyUri);
            }

        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
            public Int32 ClientCertificate;
            public Int32 ClientCertificateThumbprint;
            public Int32 RequestType;
            public Int32 RequestedLifetime;
            public Int32 SecurityMode;
            public Int32 SecurityPolicyUri;
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
