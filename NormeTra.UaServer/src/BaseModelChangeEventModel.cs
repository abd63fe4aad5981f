namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region BaseModelChangeEventModel Class
    [UaTypeDefinitionAttribute(
        NodeId=2132,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class BaseModelChangeEventModel : BaseEventModel
    {
        /// <summary>
        /// This type adds no fields. The handle cache is kept for uniformity with derived types.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public BaseModelChangeEventModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public BaseModelChangeEventModel(BaseModelChangeEventModel template) :
            base(template)
        {
            // The cache is shared with the template. Derived model change events keep their own
            // separate caches.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

        }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the specified event with instance values.
        /// </summary>
        public override void UpdateEvent(GenericEvent e)
        {
            // All values come from the base event.
            base.UpdateEvent(e);

            // initialize handlers.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
        }
        #endregion

        /// <summary>
        /// This cache is empty because the type has no fields of its own.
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
