/*
 * Adds the called method's id and input arguments to audit events for method calls and writes them
 * into a GenericEvent. It is the direct base of AuditConditionEventModel, so every condition audit
 * model shown here passes through its UpdateEvent. Template copies clone the argument array and
 * the node id and share the template's handle cache. Fields are written after the AuditEventModel
 * base, each through a handle that is created once and used only when subscribed.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditUpdateMethodEventModel Class
    [UaTypeDefinition(NodeId = 2127U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditUpdateMethodEventModel : AuditEventModel
    {
        #region Constructors
        public AuditUpdateMethodEventModel() : this(null)
        {
        }

        public AuditUpdateMethodEventModel(AuditUpdateMethodEventModel template)
            : base(template)
        {
            // The copy and the template share one FieldHandle object.
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                // The cloned array is new, but its elements are the same values as in the
                // template's array.
                this.InputArguments = (template.InputArguments == null)?null:template.InputArguments.Clone() as Variant[];
                this.MethodId = (template.MethodId == null)?null:template.MethodId.Clone() as NodeId;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public Variant[] InputArguments { get; set;}
        
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public NodeId MethodId { get; set;}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
            public int InputArguments {get; set;}
            public int MethodId {get; set;}
        }
        #endregion

        #region Public Methods
        /// <summary>Used to update an event with the field values stored in the object.</summary>
        public override void UpdateEvent(GenericEvent e)
        {
            // This runs before the two fields below, so AuditEventModel writes its fields first.
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }
            // The "InputArguments" handle is requested only while the cached value is 0.
            if (m_FieldHandles.InputArguments == 0) {m_FieldHandles.InputArguments = e.Manager.CreateFieldHandle("InputArguments");}
            if (e.Manager.IsSubscribed(m_FieldHandles.InputArguments))
            {
                // The argument array is wrapped with the Variant constructor as a single array
                // value.
                e.Set(m_FieldHandles.InputArguments, new Variant(InputArguments));
            }
            if (m_FieldHandles.MethodId == 0) {m_FieldHandles.MethodId = e.Manager.CreateFieldHandle("MethodId");}
            if (e.Manager.IsSubscribed(m_FieldHandles.MethodId))
            {
                e.Set(m_FieldHandles.MethodId, (Variant)MethodId);
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
