namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region SystemOffNormalAlarmModel Class
    /// <summary>
    /// Represents an off normal alarm that can also indicate system failures.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=11753,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class SystemOffNormalAlarmModel : OffNormalAlarmModel
    {
        /// <summary>
        /// This type adds no fields of its own.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public SystemOffNormalAlarmModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public SystemOffNormalAlarmModel(SystemOffNormalAlarmModel template) :
            base(template)
        {
            // The empty handle cache is shared with the template.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

        }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the specified event with instance values.
        /// </summary>
        public override void UpdateEvent(GenericEvent e)
        {
            // All values come from the off-normal alarm and its ancestors.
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
