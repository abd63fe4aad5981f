#region Using Directives

using System;
using NormeTra.UaBase;
using NormeTra.UaServer;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// The base event type for all events.
    /// </summary>
    [UaTypeDefinition]
    public class BaseEventModel : ModelControllerBase
    {
        #region Class FieldHandle Declaration
        /// <summary>
        /// Cached field handles, one per event field. A value of 0 means the handle has not been
        /// requested from the filter manager yet.
        /// </summary>
        private class FieldHandle
        {
            public int NodeId;
            public int EventId;
            public int EventType;
            public int SourceNode;
            public int SourceName;
            public int Time;
            public int ReceiveTime;
            public int LocalTime;
            public int Message;
            public int Severity;
        }
        #endregion
        
        #region Private Fields
        /// <summary>
        /// Created lazily on the first UpdateEvent call and shared with copies made by the copy
        /// constructor, so handles are requested once per template chain.
        /// </summary>
        private BaseEventModel.FieldHandle m_FieldHandles;
        #endregion 

        /// <summary>
        /// Initializes the object.
        /// </summary>
        public BaseEventModel()
        {
        }

        /// <summary>
        /// The copy constructor.
        /// </summary>
        public BaseEventModel(BaseEventModel template)
        {
            // Shares the template's handle cache rather than copying it. Handles set later on
            // either object are seen by both, which assumes both use the same filter manager.
            m_FieldHandles = (template != null) ? template.m_FieldHandles : null;

            if (template != null)
            {
                NodeId = template.NodeId;
                EventId = template.EventId;
                EventType = template.EventType;
                SourceNode = template.SourceNode;
                SourceName = template.SourceName;
                Time = template.Time;
                ReceiveTime = template.ReceiveTime;
                LocalTime = template.LocalTime;
                Message = template.Message;
                Severity = template.Severity;
            }
        }
        
        #region Public Properties
        /// <summary>
        /// The unique identifier for an object that generates events.
        /// </summary>
        [UaInstanceDeclarationAttribute(AttributeId = 1U)]
        public NodeId NodeId { get; set; }
        
        /// <summary>
        /// An identifier for a specific occurrence of an event.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public byte[] EventId { get; set; }
        
        /// <summary>
        /// The identifier for the event.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public NodeId EventType { get; set; }
        
        /// <summary>
        /// The source of the event.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public NodeId SourceNode { get; set; }
        
        /// <summary>
        /// A description of the source of the event.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public string SourceName { get; set; }
        
        /// <summary>
        /// The time the event occurred.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public DateTime Time { get; set; }
        
        /// <summary>
        /// When the server received the event from the underlying device or another server.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public DateTime ReceiveTime { get; set; }
        
        /// <summary>
        /// The time zone where the event originated and the daylight savings time status.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public TimeZoneDataType LocalTime { get; set; }
        
        /// <summary>
        /// A localized description of the event.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public LocalizedText Message { get; set; }
        
        /// <summary>
        /// An indication of the urgency of the event.
        /// </summary>
        [UaInstanceDeclarationAttribute()]
        public UInt16 Severity { get; set; }
        #endregion
        
        #region Public Properties - Browse Model
        #region Public Properties - Browse Model - Event Fields
        /// <summary>
        /// Gets or sets the model used to control access to an event.
        /// </summary>
        public INodeAccessInfo NodeAccessInfo  { get; set; }
        #endregion
        #endregion
        
        #region Auto-Generate EventId & Time
        /// <summary>
        /// Creates a new EventId and sets the Time property to The current time.
        /// </summary>
        public void NewId()
        {
            // Time and ReceiveTime read the clock separately, so they can differ by a few ticks.
            this.EventId = Guid.NewGuid().ToByteArray();
            this.Time = DateTime.UtcNow;
            this.ReceiveTime = DateTime.UtcNow;
        }
        #endregion
        
        #region CreateEvent Functions
        /// <summary>
        /// Creates the an event from an instance of the type.
        /// </summary>
        [Obsolete("Generating an event from a model object needs a new EventId. Check the code and use the " +
            "overload that takes an EventId.")]
        public virtual GenericEvent CreateEvent(FilterManager manager)
        {
            // Passing false still generates a new EventId when EventId is null, because of the
            // check in the two-argument overload.
            return CreateEvent(manager, false);
        }

        /// <summary>
        /// Creates an event from an instance of the type.
        /// </summary>
        public virtual GenericEvent CreateEvent(FilterManager manager, bool autoGenerateEventIdAndTime)
        {
            // A missing EventId always gets a new one. Time and ReceiveTime are reset together
            // with it, so any caller-set times are overwritten in that case.
            if (autoGenerateEventIdAndTime || EventId == null)
            {
                EventId = Guid.NewGuid().ToByteArray();
                Time = DateTime.UtcNow;
                ReceiveTime = DateTime.UtcNow;
            }

            // Throws ArgumentNullException when manager is null.
            GenericEvent e = new GenericEvent(manager);
                        
            UpdateEvent(e);
            
            // set the node access info.
            e.NodeAccessInfo = this.NodeAccessInfo;
            
            // all done.
            return e;
        }
        
        /// <summary>
        /// Updates the event.
        /// </summary>
        public virtual void UpdateEvent(GenericEvent e)
        {
            // Handles are obtained from the manager of the first event passed in. Later events are
            // expected to come from a manager that gives the same handle numbers.
            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
            
            // NodeId
            if (m_FieldHandles.NodeId == 0)
            {
                // NodeId gets a handle created with a null path, unlike the other fields, which
                // use their browse names.
                m_FieldHandles.NodeId = e.Manager.CreateFieldHandle(null);
            }
            // Only subscribed fields are copied into the field table. Unsubscribed fields return
            // Variant.Null from Get.
            if (e.Manager.IsSubscribed(m_FieldHandles.NodeId))
            {
                e.Set(m_FieldHandles.NodeId, (Variant)NodeId);
            }
            
            // EventId
            e.EventId = EventId;
            // The typed EventId property on the event is set whether or not the field is
            // subscribed. The same holds for EventType, SourceNode and Time.
            if (m_FieldHandles.EventId == 0)
            {
                m_FieldHandles.EventId = e.Manager.CreateFieldHandle("EventId");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.EventId))
            {
                e.Set(m_FieldHandles.EventId, (Variant)EventId);
            }
            
            // EventType
            e.EventType = EventType;
            if (m_FieldHandles.EventType == 0)
            {
                m_FieldHandles.EventType = e.Manager.CreateFieldHandle("EventType");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.EventType))
            {
                e.Set(m_FieldHandles.EventType, (Variant)EventType);
            }
            
            // SourceNode
            e.SourceNode = SourceNode;
            if (m_FieldHandles.SourceNode == 0)
            {
                m_FieldHandles.SourceNode = e.Manager.CreateFieldHandle("SourceNode");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.SourceNode))
            {
                e.Set(m_FieldHandles.SourceNode, (Variant)SourceNode);
            }
            
            // SourceName
            if (m_FieldHandles.SourceName == 0)
            {
                m_FieldHandles.SourceName = e.Manager.CreateFieldHandle("SourceName");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.SourceName))
            {
                e.Set(m_FieldHandles.SourceName, (Variant)SourceName);
            }
            
            // Time
            e.Time = Time;
            if (m_FieldHandles.Time == 0)
            {
                m_FieldHandles.Time = e.Manager.CreateFieldHandle("Time");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.Time))
            {
                e.Set(m_FieldHandles.Time, (Variant)Time);
            }
            
            // ReceiveTime
            if (m_FieldHandles.ReceiveTime == 0)
            {
                m_FieldHandles.ReceiveTime = e.Manager.CreateFieldHandle("ReceiveTime");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.ReceiveTime))
            {
                e.Set(m_FieldHandles.ReceiveTime, (Variant)ReceiveTime);
            }
            
            // LocalTime
            if (m_FieldHandles.LocalTime == 0)
            {
                m_FieldHandles.LocalTime = e.Manager.CreateFieldHandle("LocalTime");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.LocalTime))
            {
                // LocalTime is a structure, so it goes through the IEncodeable overload, which
                // wraps it in a Variant.
                e.Set(m_FieldHandles.LocalTime, (IEncodeable)LocalTime);
            }
            
            // Message
            if (m_FieldHandles.Message == 0)
            {
                m_FieldHandles.Message = e.Manager.CreateFieldHandle("Message");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.Message))
            {
                e.Set(m_FieldHandles.Message, (Variant)Message);
            }
            
            // Severity
            if (m_FieldHandles.Severity == 0)
            {
                m_FieldHandles.Severity = e.Manager.CreateFieldHandle("Severity");
            }
            if (e.Manager.IsSubscribed(m_FieldHandles.Severity))
            {
                e.Set(m_FieldHandles.Severity, (Variant)Severity);
            }
        }
        #endregion
    }
}
