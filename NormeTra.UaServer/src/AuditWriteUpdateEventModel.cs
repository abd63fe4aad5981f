/*
 * Records the details of an audit event for a write (the attribute id, the index range, and the
 * new and old values) and writes them into a GenericEvent. The template constructor copies all
 * four, sharing the value objects, and reuses the template's handle cache. UpdateEvent runs the
 * AuditUpdateEventModel base first. It then handles each field the same way: it fetches a handle
 * by name on first use and sets the value only when a subscriber asked for that field.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditWriteUpdateEventModel Class
    [UaTypeDefinition(NodeId = 2100U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditWriteUpdateEventModel : AuditUpdateEventModel
    {
        #region Constructors
        public AuditWriteUpdateEventModel() : this(null)
        {
        }

        public AuditWriteUpdateEventModel(AuditWriteUpdateEventModel template)
            : base(template)
        {
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                // uint is copied by value.
                this.AttributeId = template.AttributeId;
                // string.Clone returns the same instance; because strings are immutable, the copy
                // and the template cannot diverge through it.
                this.IndexRange = (template.IndexRange == null)?null:template.IndexRange.Clone() as string;
                // NewValue and OldValue are plain object references, so both instances refer to
                // the same value objects.
                this.NewValue = template.NewValue;
                this.OldValue = template.OldValue;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public uint AttributeId { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public string IndexRange { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public object NewValue { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public object OldValue { get; set;}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
            public int AttributeId {get; set;}
            public int IndexRange {get; set;}
            public int NewValue {get; set;}
            public int OldValue {get; set;}
        }
        #endregion

        #region Public Methods
        /// <summary>Used to update an event with the field values stored in the object.</summary>
        public override void UpdateEvent(GenericEvent e)
        {
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
            // The four handles are created once per handle cache, which copies from a template
            // share.
            if (m_FieldHandles.AttributeId == 0) {m_FieldHandles.AttributeId = e.Manager.CreateFieldHandle("AttributeId");}
            if (e.Manager.IsSubscribed(m_FieldHandles.AttributeId))
            {
                // The uint is cast to a Variant, so the unsigned type carries over to the event
                // field.
                e.Set(m_FieldHandles.AttributeId, (Variant)AttributeId);
            }
            if (m_FieldHandles.IndexRange == 0) {m_FieldHandles.IndexRange = e.Manager.CreateFieldHandle("IndexRange");}
            if (e.Manager.IsSubscribed(m_FieldHandles.IndexRange))
            {
                // A null IndexRange is still passed to the cast when the field is subscribed.
                e.Set(m_FieldHandles.IndexRange, (Variant)IndexRange);
            }
            if (m_FieldHandles.NewValue == 0) {m_FieldHandles.NewValue = e.Manager.CreateFieldHandle("NewValue");}
            if (e.Manager.IsSubscribed(m_FieldHandles.NewValue))
            {
                // NewValue is typed object, so it goes through the Variant constructor rather than
                // a typed cast.
                e.Set(m_FieldHandles.NewValue, new Variant(NewValue));
            }
            if (m_FieldHandles.OldValue == 0) {m_FieldHandles.OldValue = e.Manager.CreateFieldHandle("OldValue");}
            if (e.Manager.IsSubscribed(m_FieldHandles.OldValue))
            {
                e.Set(m_FieldHandles.OldValue, new Variant(OldValue));
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
