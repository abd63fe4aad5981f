/*
 * Adds a SetpointNode reference to ExclusiveLimitAlarmModel for an alarm type with node 9764 in
 * the standard OPC UA namespace. The template constructor clones the setpoint NodeId and shares
 * the template's field handle cache. UpdateEvent runs the base chain first, so inherited fields
 * are set before SetpointNode. The SetpointNode handle is created once, and the value is written
 * only when a subscriber asks for it.
 */
namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region ExclusiveDeviationAlarmModel Class
    /// <summary>
    /// An alarm for a deviation from a setpoint.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=9764,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class ExclusiveDeviationAlarmModel : ExclusiveLimitAlarmModel
    {
        /// <summary>
        /// Handle cache for SetpointNode alone; each class level keeps handles for its own fields
        /// in its own private cache.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public ExclusiveDeviationAlarmModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public ExclusiveDeviationAlarmModel(ExclusiveDeviationAlarmModel template) :
            base(template)
        {
            // Shared by reference, so a handle created through either instance is reused by the
            // other.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                // Null stays null; otherwise the clone is cast with as, which yields null rather
                // than throwing if the type does not match.
                SetpointNode = (template.SetpointNode == null) ? null : template.SetpointNode.Clone() as NodeId;
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public NodeId SetpointNode { get; set; }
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

            #region SetpointNode
            // Zero means the handle has not been requested; once set, it is kept for all later
            // events.
            if (m_FieldHandles.SetpointNode == 0)
            {
                m_FieldHandles.SetpointNode = e.Manager.CreateFieldHandle("SetpointNode");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.SetpointNode))
            {
                // The NodeId is set directly with no null check, so an unset setpoint is still
                // written when subscribed.
                e.Set(m_FieldHandles.SetpointNode, SetpointNode);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// One handle slot that starts at zero until the first UpdateEvent.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int SetpointNode;
        }
    }
    #endregion
}
