/*
 * Holds the details of an audit event for a history value update (new and old data values, the
 * insert or replace mode, and the updated node) and transfers them into a GenericEvent. The
 * template constructor copies scalars, clones the arrays and the node, and shares the template's
 * handle cache. UpdateEvent calls the base first, then for each of the four fields creates a
 * handle once, caches it, and sets the value only for subscribed fields.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditHistoryValueUpdateEventModel Class
    [UaTypeDefinition(NodeId = 3006U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditHistoryValueUpdateEventModel : AuditHistoryUpdateEventModel
    {
        #region Constructors
        public AuditHistoryValueUpdateEventModel() : this(null)
        {
        }

        public AuditHistoryValueUpdateEventModel(AuditHistoryValueUpdateEventModel template)
            : base(template)
        {
            // Sharing the cache means handles requested through the template are not requested
            // again by the copy.
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                // Array.Clone is shallow, so the DataValue objects themselves are shared with the
                // template.
                this.NewValues = (template.NewValues == null)?null:template.NewValues.Clone() as DataValue[];
                this.OldValues = (template.OldValues == null)?null:template.OldValues.Clone() as DataValue[];
                this.PerformInsertReplace = template.PerformInsertReplace;
                // The cast uses as, so a Clone result of another type would leave UpdatedNode
                // null.
                this.UpdatedNode = (template.UpdatedNode == null)?null:template.UpdatedNode.Clone() as NodeId;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public DataValue[] NewValues { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public DataValue[] OldValues { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public PerformUpdateType PerformInsertReplace { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public NodeId UpdatedNode { get; set;}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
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
            // The first UpdateEvent requests all four handles; later events find non-zero values
            // and only check subscriptions.
            if (m_FieldHandles.NewValues == 0) {m_FieldHandles.NewValues = e.Manager.CreateFieldHandle("NewValues");}
            if (e.Manager.IsSubscribed(m_FieldHandles.NewValues))
            {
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
                // The PerformUpdateType member is sent as its underlying int.
                e.Set(m_FieldHandles.PerformInsertReplace, (Variant)(int)PerformInsertReplace);
            }
            if (m_FieldHandles.UpdatedNode == 0) {m_FieldHandles.UpdatedNode = e.Manager.CreateFieldHandle("UpdatedNode");}
            if (e.Manager.IsSubscribed(m_FieldHandles.UpdatedNode))
            {
                // A null UpdatedNode is still passed to the cast when subscribed; what the Variant
                // holds then depends on the conversion.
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
