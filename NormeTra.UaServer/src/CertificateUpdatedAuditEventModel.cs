/*
 * Describes an audit event type with node 12620 in the standard OPC UA namespace, derived from
 * AuditUpdateMethodEventModel, that records a certificate group and a certificate type as NodeIds.
 * Copies made from a template clone both NodeIds and share the template's handle cache.
 * UpdateEvent delegates to the base first. It then fills CertificateGroup and then
 * CertificateType, each through a handle created from the event's manager on first use, and sets
 * each only when subscribed.
 */
namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region CertificateUpdatedAuditEventModel Class
    [UaTypeDefinitionAttribute(
        NodeId=12620,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class CertificateUpdatedAuditEventModel : AuditUpdateMethodEventModel
    {
        /// <summary>
        /// Handle cache for the two NodeId fields; it is private, so base classes keep their
        /// handles in their own separate caches.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public CertificateUpdatedAuditEventModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public CertificateUpdatedAuditEventModel(CertificateUpdatedAuditEventModel template) :
            base(template)
        {
            // The reference is shared, so any handle created through the copy also fills the
            // template's cache, and the reverse.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                // A null group stays null; otherwise the value comes from Clone cast with as,
                // which yields null if the clone is not a NodeId.
                CertificateGroup = (template.CertificateGroup == null) ? null : template.CertificateGroup.Clone() as NodeId;
                CertificateType = (template.CertificateType == null) ? null : template.CertificateType.Clone() as NodeId;
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId CertificateGroup { get; set; }

        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId CertificateType { get; set; }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the specified event with instance values.
        /// </summary>
        public override void UpdateEvent(GenericEvent e)
        {
            base.UpdateEvent(e);

            // initialize handlers.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

            #region CertificateGroup
            // Zero means no handle yet; the name lookup happens only on the first call per cache.
            if (m_FieldHandles.CertificateGroup == 0)
            {
                m_FieldHandles.CertificateGroup = e.Manager.CreateFieldHandle("CertificateGroup");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.CertificateGroup))
            {
                // Set without a Variant wrapper and without a null check, so a null group is still
                // written when subscribed.
                e.Set(m_FieldHandles.CertificateGroup, CertificateGroup);
            }
            #endregion
            #region CertificateType
            if (m_FieldHandles.CertificateType == 0)
            {
                m_FieldHandles.CertificateType = e.Manager.CreateFieldHandle("CertificateType");
            }

            // Checked separately from CertificateGroup, so a subscriber may receive one field
            // without the other.
            if (e.Manager.IsSubscribed(m_FieldHandles.CertificateType))
            {
                e.Set(m_FieldHandles.CertificateType, CertificateType);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Two handle slots that start at zero and are filled lazily by UpdateEvent.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int CertificateGroup;
            public int CertificateType;
        }
    }
    #endregion
}
