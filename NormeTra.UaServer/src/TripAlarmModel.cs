namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region TripAlarmModel Class
    /// <summary>
    /// A trip alarm on a value.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=10751,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class TripAlarmModel : OffNormalAlarmModel
    {
        /// <summary>
        /// This type adds no fields to the off-normal alarm.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public TripAlarmModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public TripAlarmModel(TripAlarmModel template) :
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
