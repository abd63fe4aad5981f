/*
 * Holds up to four optional limits (HighHigh, High, Low, LowLow) for an alarm type with node 2955
 * in the standard OPC UA namespace, built on AlarmConditionModel. Each limit is a nullable double,
 * and null means the limit is not defined. The template constructor copies only defined limits,
 * and UpdateEvent skips undefined ones entirely, neither creating a handle nor setting a value.
 * Base fields are always written first. Each defined limit follows in the order HighHigh, High,
 * Low, LowLow, with a cached handle, and is set only when subscribed.
 */
namespace NormeTra.UaServer
{
    #region Using Directives
    using System;

    using NormeTra.UaBase;
    #endregion
    
    #region LimitAlarmModel Class
    /// <summary>
    /// An alarm for a value with up to 4 defined limits.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=2955,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class LimitAlarmModel : AlarmConditionModel
    {
        /// <summary>
        /// Handle cache for the four limits; it is separate from the private cache that
        /// AlarmConditionModel keeps for its own fields.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public LimitAlarmModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public LimitAlarmModel(LimitAlarmModel template) :
            base(template)
        {
            // Shared with the template by reference, so limit handles created through one instance
            // are reused by the other.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                // A new instance starts with every limit null, so skipping null limits gives the
                // same result as copying all four.
                if (template.HighHighLimit != null)
                {
                    HighHighLimit = template.HighHighLimit;
                }

                if (template.HighLimit != null)
                {
                    HighLimit = template.HighLimit;
                }

                if (template.LowLimit != null)
                {
                    LowLimit = template.LowLimit;
                }

                if (template.LowLowLimit != null)
                {
                    LowLowLimit = template.LowLowLimit;
                }
            }
        }
        #endregion
        
        #region Public Properties
        /// <summary>
        /// The high high limit when the alarm is raised.
        /// </summary>
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public Double? HighHighLimit { get; set; }

        /// <summary>
        /// The high limit when the alarm is raised.
        /// </summary>
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public Double? HighLimit { get; set; }

        /// <summary>
        /// The low limit when the alarm is raised.
        /// </summary>
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public Double? LowLimit { get; set; }

        /// <summary>
        /// The low low limit when the alarm is raised.
        /// </summary>
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public Double? LowLowLimit { get; set; }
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

            #region HighHighLimit
            // Example: with HighLimit = 80 and the other three null, only the HighLimit handle is
            // created and only 80.0 is set; this method sets no value for the other three limits.
            if (HighHighLimit != null)
            {
                // The handle is created lazily inside the null check, so a limit that was null on
                // earlier calls gets its handle on the first call where it has a value.
                if (m_FieldHandles.HighHighLimit == 0)
                {
                    m_FieldHandles.HighHighLimit = e.Manager.CreateFieldHandle("HighHighLimit");
                }

                if (e.Manager.IsSubscribed(m_FieldHandles.HighHighLimit))
                {
                    // Reading Value cannot throw here because the enclosing check has already
                    // ruled out null.
                    e.Set(m_FieldHandles.HighHighLimit, HighHighLimit.Value);
                }
            }
            #endregion
            #region HighLimit
            // Same steps as HighHighLimit, each with its own handle and its own subscription
            // check.
            if (HighLimit != null)
            {
                if (m_FieldHandles.HighLimit == 0)
                {
                    m_FieldHandles.HighLimit = e.Manager.CreateFieldHandle("HighLimit");
                }

                if (e.Manager.IsSubscribed(m_FieldHandles.HighLimit))
                {
                    e.Set(m_FieldHandles.HighLimit, HighLimit.Value);
                }
            }
            #endregion
            #region LowLimit
            // Same steps for LowLimit; a null LowLimit leaves its handle slot at zero.
            if (LowLimit != null)
            {
                if (m_FieldHandles.LowLimit == 0)
                {
                    m_FieldHandles.LowLimit = e.Manager.CreateFieldHandle("LowLimit");
                }

                if (e.Manager.IsSubscribed(m_FieldHandles.LowLimit))
                {
                    e.Set(m_FieldHandles.LowLimit, LowLimit.Value);
                }
            }
            #endregion
            #region LowLowLimit
            // Last of the four; the order HighHigh, High, Low, LowLow is the order in which
            // handles are first created.
            if (LowLowLimit != null)
            {
                if (m_FieldHandles.LowLowLimit == 0)
                {
                    m_FieldHandles.LowLowLimit = e.Manager.CreateFieldHandle("LowLowLimit");
                }

                if (e.Manager.IsSubscribed(m_FieldHandles.LowLowLimit))
                {
                    // Unwrapped like the other limits; the double is set directly, with no Variant
                    // wrapper.
                    e.Set(m_FieldHandles.LowLowLimit, LowLowLimit.Value);
                }
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Four handle slots; any limit that has been null on every call so far still has zero
        /// here.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int HighHighLimit;
            public int HighLimit;
            public int LowLimit;
            public int LowLowLimit;
        }
    }
    #endregion
}
