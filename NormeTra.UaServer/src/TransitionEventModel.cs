/*
 * Models a transition event that names the state it left, the state it entered and the transition
 * taken, each as its own variable model, and copies them into generic events. The constructor
 * always gives the event three child models, either built from the template's children through
 * their copy constructors or freshly created, and it reuses the template's field-handle cache.
 * UpdateEvent runs the base event update first, then for each child writes its value and its Id
 * into the event. It fetches each field handle on first use and writes only fields that are
 * subscribed.
 */
using System.Xml.Serialization;
using NormeTra.UaBase;
using NormeTra.UaModel;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    [UaTypeDefinition(NodeId = 2311, NamespaceUri = "http://opcfoundation.org/UA/")]
    public class TransitionEventModel : BaseEventModel
    {
        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public StateVariableModel FromState {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public StateVariableModel ToState {get; set;}

        [UaInstanceDeclaration(NamespaceUri = "http://opcfoundation.org/UA/")]
        public TransitionVariableModel Transition {get; set;}

        #region Constructors
        public TransitionEventModel()
        :
            this(null)
        {
        }

        public TransitionEventModel(TransitionEventModel template) 
        :
            base(template)
        {                     
            // The cache object is shared with the template, so copies made from one configured
            // event reuse its handles instead of requesting them again.
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;
            
            if (template != null)
            {
                // Each child is rebuilt from the template's child, so the new event does not share
                // the child model objects themselves.
                FromState = new StateVariableModel(template.FromState);
                ToState = new StateVariableModel(template.ToState);
                Transition = new TransitionVariableModel(template.Transition);
            }
            else
            {
                // Non-null children let UpdateEvent read FromState, ToState and Transition without
                // null checks, as long as no caller sets them to null through the public setters.
                FromState = new StateVariableModel();
                ToState = new StateVariableModel();
                Transition = new TransitionVariableModel();
            }
        }
        #endregion

        #region IEventModel Methods
        public override void UpdateEvent(GenericEvent e)
        {
            // Base fields are written before this type's fields; ProgramTransitionEventModel
            // follows the same order to add its own field last.
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

            // Each handle is requested once: 0 is the default of an unset int field and means it
            // has not been fetched yet.
            if (m_FieldHandles.FromState == 0)
            {
                m_FieldHandles.FromState = e.Manager.CreateFieldHandle("FromState");
            }

            // The child's Value is passed to e.Set as it is, while its Id below is wrapped in a
            // new Variant.
            if (e.Manager.IsSubscribed(m_FieldHandles.FromState))
            {
                e.Set(m_FieldHandles.FromState, FromState.Value);
            }

            if (m_FieldHandles.FromState_Id == 0)
            {
                // e.ToPath combines FromState and Id into the path passed to CreateFieldHandle;
                // ToState and Transition below follow the same pattern.
                m_FieldHandles.FromState_Id = e.Manager.CreateFieldHandle(e.ToPath("FromState", "Id"));
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.FromState_Id))
            {
                e.Set(m_FieldHandles.FromState_Id, new Variant(FromState.Id, null));
            }

            if (m_FieldHandles.ToState == 0)
            {
                m_FieldHandles.ToState = e.Manager.CreateFieldHandle("ToState");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ToState))
            {
                e.Set(m_FieldHandles.ToState, ToState.Value);
            }

            if (m_FieldHandles.ToState_Id == 0)
            {
                m_FieldHandles.ToState_Id = e.Manager.CreateFieldHandle(e.ToPath("ToState", "Id"));
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.ToState_Id))
            {
                e.Set(m_FieldHandles.ToState_Id, new Variant(ToState.Id, null));
            }

            if (m_FieldHandles.Transition == 0)
            {
                m_FieldHandles.Transition = e.Manager.CreateFieldHandle("Transition");
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Transition))
            {
                e.Set(m_FieldHandles.Transition, Transition.Value);
            }

            if (m_FieldHandles.Transition_Id == 0)
            {
                m_FieldHandles.Transition_Id = e.Manager.CreateFieldHandle(e.ToPath("Transition", "Id"));
            }

            if (e.Manager.IsSubscribed(m_FieldHandles.Transition_Id))
            {
                e.Set(m_FieldHandles.Transition_Id, new Variant(Transition.Id, null));
            }
        }
        #endregion
        
        #region Private Fields
        /// <summary>
        /// Holds one cached handle for each event field that UpdateEvent writes; every field stays
        /// 0 until its handle is fetched.
        /// </summary>
        private class FieldHandle
        {
            public int FromState;	
            public int FromState_Id;	
            public int ToState;	
            public int ToState_Id;	
            public int Transition;	
            public int Transition_Id;		
        }
        
        private FieldHandle m_FieldHandles;
        #endregion
    }
}
