/*
 * Models an alarm type with node 13225 in the standard OPC UA namespace. It adds a certificate,
 * its type and an expiration date to the SystemOffNormalAlarmModel fields. The template
 * constructor copies these three values, cloning the byte array and the NodeId, and reuses the
 * template's field handle cache. UpdateEvent first lets the base chain fill its fields. It then
 * handles Certificate, CertificateType and ExpirationDate in that order, each with a handle
 * created from the event's manager on first use, and sets each only when it is subscribed.
 */
namespace NormeTra.UaServer
{
    #region Using Directives
    using System;

    using NormeTra.UaBase;
    #endregion
    
    #region CertificateExpirationAlarmModel Class
    /// <summary>
    /// A system off normal alarm that reports certificates about to expire.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=13225,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class CertificateExpirationAlarmModel : SystemOffNormalAlarmModel
    {
        /// <summary>
        /// Handle cache for this level's three fields; it is separate from the caches that base
        /// classes keep in their own private fields.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public CertificateExpirationAlarmModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public CertificateExpirationAlarmModel(CertificateExpirationAlarmModel template) :
            base(template)
        {
            // Sharing the template's cache means handles created later by either instance are
            // visible to both.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                // Array.Clone gives a new array holding the same bytes, so editing bytes in one
                // instance leaves the other unchanged; a null certificate stays null.
                Certificate = (template.Certificate == null) ? null : template.Certificate.Clone() as byte[];
                // The as cast yields null instead of throwing if Clone returns something that is
                // not a NodeId.
                CertificateType = (template.CertificateType == null) ? null : template.CertificateType.Clone() as NodeId;
                // DateTime is a value type, so plain assignment already gives this instance its
                // own copy.
                ExpirationDate = template.ExpirationDate;
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public byte[] Certificate { get; set; }

        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId CertificateType { get; set; }

        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public DateTime ExpirationDate { get; set; }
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

            #region Certificate
            // A zero handle means not yet requested; the lookup by name then happens once per
            // cache object.
            if (m_FieldHandles.Certificate == 0)
            {
                m_FieldHandles.Certificate = e.Manager.CreateFieldHandle("Certificate");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Certificate))
            {
                // The array is passed as it is, with no null check, so a null certificate is still
                // set when subscribed.
                e.Set(m_FieldHandles.Certificate, Certificate);
            }
            #endregion
            #region CertificateType
            if (m_FieldHandles.CertificateType == 0)
            {
                m_FieldHandles.CertificateType = e.Manager.CreateFieldHandle("CertificateType");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.CertificateType))
            {
                // The NodeId is passed directly, with no Variant wrapper.
                e.Set(m_FieldHandles.CertificateType, CertificateType);
            }
            #endregion
            #region ExpirationDate
            if (m_FieldHandles.ExpirationDate == 0)
            {
                m_FieldHandles.ExpirationDate = e.Manager.CreateFieldHandle("ExpirationDate");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ExpirationDate))
            {
                // ExpirationDate cannot be null; if it was never assigned, default(DateTime) is
                // what gets set when subscribed.
                e.Set(m_FieldHandles.ExpirationDate, ExpirationDate);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Three handle slots, one per added field, all zero until their first UpdateEvent.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int Certificate;
            public int CertificateType;
            public int ExpirationDate;
        }
    }
    #endregion
}
