/*
 * Carries the old and new state identifiers of an audit event type with node 2315 in the standard
 * OPC UA namespace and copies them into a GenericEvent. UpdateEvent runs the
 * AuditUpdateMethodEventModel step first. Then it handles NewStateId and OldStateId in that order:
 * for each it gets or reuses a field handle from the event's manager and sets the value only if
 * that field is subscribed. Both states are typed as Object, so each is wrapped in a Variant
 * before being set.
 */
namespace NormeTra.UaServer
{
    #region Using Directives
    using System;

    using NormeTra.UaBase;
    
    #endregion
    
    #region AuditUpdateStateEventModel Class

    /// <summary>
    /// An audit event that reports a state change made by a method call.
    /// </summary>
    [UaTypeDefinitionAttribute(
        NodeId=2315,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class AuditUpdateStateEventModel : AuditUpdateMethodEventModel
    {
        /// <summary>
        /// Private to this level, so it is a separate field from the same-named caches in base and
        /// derived classes; each level stores handles only for its own fields.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public AuditUpdateStateEventModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public AuditUpdateStateEventModel(AuditUpdateStateEventModel template) :
            base(template)
        {
            // The template's cache object is shared by reference, so handles created through
            // either instance serve both.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            if (template != null)
            {
                // Both states are assigned directly without Clone, so this instance holds the same
                // objects as the template.
                NewStateId = template.NewStateId;
                OldStateId = template.OldStateId;
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public Object NewStateId { get; set; }

        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public Object OldStateId { get; set; }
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

            #region NewStateId
            // Zero marks a missing handle; the handle is requested by name once per cache object.
            if (m_FieldHandles.NewStateId == 0)
            {
                m_FieldHandles.NewStateId = e.Manager.CreateFieldHandle("NewStateId");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.NewStateId))
            {
                // The untyped Object is wrapped in a Variant; there is no null check, so a null
                // state is still wrapped and set when subscribed.
                e.Set(m_FieldHandles.NewStateId, new Variant(NewStateId, null));
            }
            #endregion
            #region OldStateId
            if (m_FieldHandles.OldStateId == 0)
            {
                m_FieldHandles.OldStateId = e.Manager.CreateFieldHandle("OldStateId");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.OldStateId))
            {
                // Same steps as for NewStateId, run after it with its own handle and its own
                // subscription check.
                e.Set(m_FieldHandles.OldStateId, new Variant(OldStateId, null));
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// One integer handle per state field, each starting at zero until UpdateEvent fills it.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int NewStateId;
            public int OldStateId;
        }
    }
    #endregion
}
