/*
 * Extends the transition event model with an intermediate result and writes it into outgoing
 * events. The constructor shares the template's field-handle cache. UpdateEvent first lets
 * TransitionEventModel fill its own fields, then adds the intermediate result when it is
 * subscribed.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2378, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class ProgramTransitionEventModel : TransitionEventModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public object IntermediateResult {get; set;}

        #region Constructors
        public ProgramTransitionEventModel()
        :
            this(null)
        {
        }

        public ProgramTransitionEventModel(ProgramTransitionEventModel template) 
        :
            base(template)
        {                     
            // Shares the template's FieldHandle object rather than a copy, so handles fetched
            // later by either instance are seen by both; this m_FieldHandles is separate from the
            // private one in TransitionEventModel.
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;
            
            if (template != null)
            {
                IntermediateResult = template.IntermediateResult;
            }
        }
        #endregion

        #region IEventModel Methods
        public override void UpdateEvent(GenericEvent e)
        {
            // Runs first so the inherited state and transition fields are set before this type
            // adds its own.
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

            // 0 is the unset default of an int field, so the handle is requested from e.Manager
            // only once per cache object.
            if (m_FieldHandles.IntermediateResult == 0)
            {
                m_FieldHandles.IntermediateResult = e.Manager.CreateFieldHandle("IntermediateResult");
            }

            // Only subscribed fields are set, so no Variant is built for a field nobody reads.
            if (e.Manager.IsSubscribed(m_FieldHandles.IntermediateResult))
            {
                e.Set(m_FieldHandles.IntermediateResult, new Variant(IntermediateResult, null));
            }
        }
        #endregion
        
        #region Private Fields
        /// <summary>
        /// Holds the handle fetched lazily from e.Manager; one instance may be shared between a
        /// model and the copies made from it.
        /// </summary>
        private class FieldHandle
        {
            public int IntermediateResult;		
        }
        
        private FieldHandle m_FieldHandles;
        #endregion
    }
}
