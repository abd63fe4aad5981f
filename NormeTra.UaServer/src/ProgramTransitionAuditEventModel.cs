/*
 * Models an audit event type with node 3806 in the standard OPC UA namespace. It adds to
 * AuditUpdateStateEventModel a Transition variable, which holds a value and an Id. The
 * constructors always give Transition an instance, either a fresh one or one built from the
 * template's Transition. UpdateEvent fills the base fields first and then writes two fields:
 * Transition from Transition.Value, and the nested Transition/Id field from Transition.Id. Each
 * has its own cached handle and its own subscription check.
 */
namespace NormeTra.UaServer
{
    #region Using Directives

    using NormeTra.UaBase;
    #endregion
    
    #region ProgramTransitionAuditEventModel Class
    [UaTypeDefinitionAttribute(
        NodeId=3806,
        NamespaceUri="http://opcfoundation.org/UA/")]
    public class ProgramTransitionAuditEventModel : AuditUpdateStateEventModel
    {
        /// <summary>
        /// Handle cache for the Transition field and its nested Id field, separate from the
        /// AuditUpdateStateEventModel cache.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #region Constructors
        /// <summary>
        /// Initializes the object.
        /// </summary>
        public ProgramTransitionAuditEventModel() :
            this(template: null)
        {
            // do nothing
        }

        /// <summary>
        /// initializes the object with a template
        /// </summary>
        /// <param name="template">the template.</param>
        public ProgramTransitionAuditEventModel(ProgramTransitionAuditEventModel template) :
            base(template)
        {
            // Shared by reference, so handles created through the copy also fill the template's
            // cache.
            m_FieldHandles = template != null ? template.m_FieldHandles : null;

            // UpdateEvent reads Transition.Value and Transition.Id without a null check, so the
            // constructor always assigns an instance here.
            if (template == null)
            {
                Transition = new FiniteTransitionVariableModel();
            }
            else
            {
                // A new variable is built from the template's Transition through
                // FiniteTransitionVariableModel's template constructor, so the two events do not
                // hold the same Transition instance.
                Transition = new FiniteTransitionVariableModel(template.Transition);
            }
        }
        #endregion
        
        #region Public Properties
        [UaInstanceDeclarationAttribute(
            NamespaceUri = "http://opcfoundation.org/UA/")]
        public FiniteTransitionVariableModel Transition { get; set; }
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

            #region Transition
            // Zero means not yet requested; the plain name is used for the parent field.
            if (m_FieldHandles.Transition == 0)
            {
                m_FieldHandles.Transition = e.Manager.CreateFieldHandle("Transition");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Transition))
            {
                // The value of the Transition variable is set, not the variable object.
                e.Set(m_FieldHandles.Transition, Transition.Value);
            }
            #endregion
            #region Transition_Id
            if (m_FieldHandles.Transition_Id == 0)
            {
                // The nested field is named by a path that e.ToPath builds from the parent and
                // child names, not by a plain name.
                m_FieldHandles.Transition_Id = e.Manager.CreateFieldHandle(e.ToPath("Transition", "Id"));
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Transition_Id))
            {
                // Because the two fields are checked separately, a subscriber may receive the Id
                // without the value, or the value without the Id.
                e.Set(m_FieldHandles.Transition_Id, Transition.Id);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Two handle slots, one for Transition and one for its Id, both zero until first use.
        /// </summary>
        private class FieldHandle
        {
            /// <summary>
            /// .ctor
            /// </summary>
            public FieldHandle() {}

            public int Transition;
            public int Transition_Id;
        }
    }
    #endregion
}
