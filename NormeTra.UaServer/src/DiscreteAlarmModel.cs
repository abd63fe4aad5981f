namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region DiscreteAlarmModel Class
    /// <summary>
    /// Represents an alarm on a discrete value/boolean variable.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=10523,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class DiscreteAlarmModel : AlarmConditionModel
    {
        /// <summary>
        /// This type adds no fields. The cache is kept for uniformity with subclasses.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public DiscreteAlarmModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public DiscreteAlarmModel(DiscreteAlarmModel template) :
            base(template)
        {
            // The empty cache is shared with the template.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

        }
        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the specified event with instance values.
        /// </summary>
        public override void UpdateEvent(GenericEvent e)
        {
            // All fields come from the alarm condition base.
            base.UpdateEvent(e);

            // initialize handlers.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
        }
        #endregion

        /// <summary>
        /// This cache is empty because the type declares no fields.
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
