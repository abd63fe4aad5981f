/*
 * Describes an audit event for a history update of events, holding the filter, the new and old
 * field lists, the update mode and the updated node, and copies them into a GenericEvent. The
 * template constructor copies each value, cloning the reference types, and shares the template's
 * handle cache. UpdateEvent first runs the base chain, then handles the five fields in the same
 * way: it requests a handle once per field name, caches it, and sets the value only if the manager
 * reports a subscription. Arrays and the filter are wrapped with the Variant constructor, the node
 * with a cast, and the enum as its integer.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditHistoryEventUpdateEventModel Class
    [UaTypeDefinition(NodeId = 2999U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditHistoryEventUpdateEventModel : AuditHistoryUpdateEventModel
    {
        #region Constructors
        public AuditHistoryEventUpdateEventModel() : this(null)
        {
        }

        public AuditHistoryEventUpdateEventModel(AuditHistoryEventUpdateEventModel template)
            : base(template)
        {
            // The FieldHandle object is shared, so the five cached handles are reused by the copy
            // as well.
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                // The cast uses as, so if Clone returned some other type, Filter would become null
                // rather than throwing.
                this.Filter = (template.Filter == null)?null:template.Filter.Clone() as EventFilter;
                // Array.Clone is shallow: the new array holds the same HistoryEventFieldList
                // objects, so replacing an element affects one instance, but changing an element
                // object affects both.
                this.NewValues = (template.NewValues == null)?null:template.NewValues.Clone() as HistoryEventFieldList[];
                this.OldValues = (template.OldValues == null)?null:template.OldValues.Clone() as HistoryEventFieldList[];
                // The enum is a value type and is copied by assignment.
                this.PerformInsertReplace = template.PerformInsertReplace;
                this.UpdatedNode = (template.UpdatedNode == null)?null:template.UpdatedNode.Clone() as NodeId;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public EventFilter Filter { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public HistoryEventFieldList[] NewValues { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public HistoryEventFieldList[] OldValues { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public PerformUpdateType PerformInsertReplace { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public NodeId UpdatedNode { get; set;}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
            public int Filter {get; set;}
            public int NewValues {get; set;}
            public int OldValues {get; set;}
            public int PerformInsertReplace {get; set;}
            public int UpdatedNode {get; set;}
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
            // Each of the five handles is created lazily with the 0 check; after the first
            // UpdateEvent none of these checks calls the manager again.
            if (m_FieldHandles.Filter == 0) {m_FieldHandles.Filter = e.Manager.CreateFieldHandle("Filter");}
            if (e.Manager.IsSubscribed(m_FieldHandles.Filter))
            {
                e.Set(m_FieldHandles.Filter, new Variant(Filter));
            }
            if (m_FieldHandles.NewValues == 0) {m_FieldHandles.NewValues = e.Manager.CreateFieldHandle("NewValues");}
            if (e.Manager.IsSubscribed(m_FieldHandles.NewValues))
            {
                // Field lists travel as an array Variant; unsubscribed fields are never set on the
                // event.
                e.Set(m_FieldHandles.NewValues, new Variant(NewValues));
            }
            if (m_FieldHandles.OldValues == 0) {m_FieldHandles.OldValues = e.Manager.CreateFieldHandle("OldValues");}
            if (e.Manager.IsSubscribed(m_FieldHandles.OldValues))
            {
                e.Set(m_FieldHandles.OldValues, new Variant(OldValues));
            }
            if (m_FieldHandles.PerformInsertReplace == 0) {m_FieldHandles.PerformInsertReplace = e.Manager.CreateFieldHandle("PerformInsertReplace");}
            if (e.Manager.IsSubscribed(m_FieldHandles.PerformInsertReplace))
            {
                // The enum is cast to int before conversion, so the event carries the member's
                // underlying integer, not the enum type.
                e.Set(m_FieldHandles.PerformInsertReplace, (Variant)(int)PerformInsertReplace);
            }
            if (m_FieldHandles.UpdatedNode == 0) {m_FieldHandles.UpdatedNode = e.Manager.CreateFieldHandle("UpdatedNode");}
            if (e.Manager.IsSubscribed(m_FieldHandles.UpdatedNode))
            {
                e.Set(m_FieldHandles.UpdatedNode, (Variant)UpdatedNode);
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
