namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region TrustListUpdatedAuditEventModel Class
    [UaTypeDefinitionAttribute(
        NodeId=12561,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class TrustListUpdatedAuditEventModel : AuditUpdateMethodEventModel
    {
        /// <summary>
        /// This type adds no event fields. The cache exists only to keep the same pattern as its
        /// siblings.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public TrustListUpdatedAuditEventModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public TrustListUpdatedAuditEventModel(TrustListUpdatedAuditEventModel template) :
            base(template)
        {
            // The empty handle cache is shared with the template, the same as in types that have
            // fields.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

        }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the specified event with instance values.
        /// </summary>
        public override void UpdateEvent(GenericEvent e)
        {
            // All fields come from the base audit method event.
            base.UpdateEvent(e);

            // initialize handlers.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
        }
        #endregion

        /// <summary>
        /// This cache has no members because the type declares no fields of its own.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

        }
    }
    #endregion
}
