namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region OffNormalAlarmModel Class
    /// <summary>
    /// Represents an alarm with a discrete source that is on or off normal.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=10637,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class OffNormalAlarmModel : DiscreteAlarmModel
    {
        /// <summary>
        /// The handle cache is shared with the template and lazily filled.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public OffNormalAlarmModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public OffNormalAlarmModel(OffNormalAlarmModel template) :
            base(template)
        {
            // Handles are shared with the template, while NormalState is cloned below.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                // The NodeId is cloned so the template and the copy do not share the instance. A
                // null value stays null.
                NormalState = (template.NormalState == null) ? null : template.NormalState.Clone() as NodeId;
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId NormalState { get; set; }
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

            #region NormalState
            // A zero handle means it is unresolved. It is created once by browse name.
            if (m_FieldHandles.NormalState == 0)
            {
                m_FieldHandles.NormalState = e.Manager.CreateFieldHandle("NormalState");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.NormalState))
            {
                // A null NormalState is passed on to the event unchanged.
                e.Set(m_FieldHandles.NormalState, NormalState);
            }
            #endregion
        }
        #endregion

        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int NormalState;
        }
    }
    #endregion
}
