/*
 * Carries the ShelvingTime of an audit condition shelving event as a double and writes it into a
 * GenericEvent. A template copy takes the template's ShelvingTime and shares its handle cache.
 * UpdateEvent writes the inherited fields through the base chain first, then creates the
 * ShelvingTime handle on first use and sets the value only when it is subscribed.
 */
using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AuditConditionShelvingEventModel Class
    [UaTypeDefinition(NodeId = 11093U, NamespaceUri = Namespaces.OpcUa)]
    public class AuditConditionShelvingEventModel : AuditConditionEventModel
    {
        #region Constructors
        public AuditConditionShelvingEventModel() : this(null)
        {
        }

        public AuditConditionShelvingEventModel(AuditConditionShelvingEventModel template)
            : base(template)
        {
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template != null)
            {
                // A double copies by value, so no Clone is needed, unlike the reference-typed
                // fields in sibling models.
                this.ShelvingTime = template.ShelvingTime;
            }
        }
        #endregion

        #region Public Properties
        [UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
        public double ShelvingTime { get; set;}
        #endregion

        #region FieldHandle Class
        class FieldHandle
        {
            public int ShelvingTime {get; set;}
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
            // Each instance asks the manager for this handle once; a cached non-zero value skips
            // the call.
            if (m_FieldHandles.ShelvingTime == 0) {m_FieldHandles.ShelvingTime = e.Manager.CreateFieldHandle("ShelvingTime");}
            if (e.Manager.IsSubscribed(m_FieldHandles.ShelvingTime))
            {
                // An unset ShelvingTime is sent as 0.0 when subscribed.
                e.Set(m_FieldHandles.ShelvingTime, (Variant)ShelvingTime);
            }
        }
        #endregion
        
        #region Private Fields
        private FieldHandle m_FieldHandles = null;
        #endregion
    }
    #endregion
}
