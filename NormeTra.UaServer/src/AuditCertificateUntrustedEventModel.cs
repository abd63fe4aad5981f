using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    #region AuditCertificateUntrustedEventModel Class
    #if (!OPCUA_EXCLUDE_AuditCertificateUntrustedEventModel)

    /// <summary>
    /// A client object for the AuditCertificateUntrustedEventType Object.
    /// </summary>
    [UaTypeDefinition(NodeId = 2087U, NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditCertificateUntrustedEventModel : AuditCertificateEventModel
    {
        #region Public Properties
        #endregion

        #region Event Management Functions

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditCertificateUntrustedEventModel"/> class.
        /// </summary>
        public AuditCertificateUntrustedEventModel() : this(null) {}

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditCertificateUntrustedEventModel"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        public AuditCertificateUntrustedEventModel(AuditCertificateUntrustedEventModel template) : base(template) 
        {
            if (template != null)
            {
                m_FieldHandles = template.m_FieldHandles;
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
        }
        
        /// <summary>
        /// A cache of the field handles.
        /// </summary>
        class FieldHandle
        {
        }
        #endregion

        #region Private Fields
        private FieldHandle m_FieldHandles;
        #endregion
    }
    #endif
    #endregion
}
