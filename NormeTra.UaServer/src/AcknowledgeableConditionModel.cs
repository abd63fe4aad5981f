/*
 * Models a condition that must be acknowledged and may also need confirming. It routes Acknowledge
 * and Confirm calls, and it copies both states into outgoing events. Acknowledge and Confirm first
 * check the caller's event id and the target state. Only then do they stamp a new id, the comment,
 * the user and a transition time, set Retain, and refresh the enabled state's effective display
 * name. ResetAcked reverses both states. UpdateEvent writes the states into a GenericEvent through
 * field handles that are created lazily and cached in a FieldHandle object, which a template
 * shares with instances built from it. DispatchMethod picks a handler and maps two method
 * declarations to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
    #region AcknowledgeableConditionModel Class
    /// <summary>
    /// A type that represents a condition that needs to be acknowledged.
    /// </summary>
	/// <remarks>
	/// The condition may also require an explicit confirmation after the acknowledgment.
	/// </remarks>
    [UaTypeDefinitionAttribute(NodeId = Constants.AcknowledgeableConditionType_NumericId, NamespaceUri = Namespaces.OpcUa)]
    public class AcknowledgeableConditionModel : ConditionModel, IMethodDispatcher
    {
        #region Private Fields
        /// <summary>
        /// Null until the first UpdateEvent unless taken from a template; because FieldHandle is a
        /// class, instances built from one template share the same object, so a handle created by
        /// any of them is reused by all.
        /// </summary>
        private FieldHandle m_FieldHandles;
        #endregion

        #region Public Methods
        /// <summary>
        /// Acknowledges the condition.
        /// </summary>
		/// <remarks>
		/// This method can be called when AckedState is false. It shall put the condition into the acknowledged state.
		/// </remarks>
        public virtual StatusCode Acknowledge(RequestContext context, Byte[] eventId, LocalizedText comment)
        {
            // Three checks run in order (event id match, state present, not already acknowledged),
            // and nothing is modified unless all pass, so a rejected call leaves the condition
            // untouched.
            if ((ByteString)EventId != eventId)
            {
                return StatusCodes.BadEventIdUnknown;
            }

            if (AckedState == null)
            {
                return StatusCodes.BadNotSupported;
            }

            if (AckedState.Id)
            {
                return StatusCodes.BadConditionBranchAlreadyAcked;
            }

            // Every assignment from here on happens only after the checks above have succeeded.
            NewId();
            Comment.Value = comment;
            Comment.SourceTimestamp = Time;
            // Records the name of the user making the request as the one who acknowledged.
            ClientUserId = context.UserIdentity.UserName;
            AckedState.Value = "Acknowledged";
            AckedState.Id = true;
            AckedState.TransitionTime = Time;
            // Retain is set to true whatever its previous value was.
            Retain = true;
            // Refreshes the effective name; for example, acknowledging while a ConfirmedState
            // exists and is still false changes it from "Unacknowledged" to "Unconfirmed".
            UpdateEnabledEffectiveDisplayName();
            return StatusCodes.Good;
        }

        /// <summary>
        /// Confirms condition.
        /// </summary>
        public virtual StatusCode Confirm(RequestContext context, Byte[] eventId, LocalizedText comment)
        {
            if ((ByteString)EventId != eventId)
            {
                return StatusCodes.BadEventIdUnknown;
            }

            // Confirm never looks at AckedState, so it succeeds even while the condition is still
            // unacknowledged; only the event id and ConfirmedState itself are checked.
            if (ConfirmedState == null)
            {
                return StatusCodes.BadNotSupported;
            }

            if (ConfirmedState.Id)
            {
                return StatusCodes.BadConditionBranchAlreadyConfirmed;
            }

            NewId();
            Comment.Value = comment;
            Comment.SourceTimestamp = Time;
            ClientUserId = context.UserIdentity.UserName;
            ConfirmedState.Value = "Confirmed";
            ConfirmedState.Id = true;
            ConfirmedState.TransitionTime = Time;
            Retain = true;
            // If AckedState is still false, the effective name stays "Unacknowledged", because
            // that check comes first.
            UpdateEnabledEffectiveDisplayName();
            return StatusCodes.Good;
        }

        /// <summary>
        /// Resets the acknowledged state.
        /// </summary>
	    public virtual void ResetAcked(RequestContext context)
        {
            // Each state is reset only if it exists; unlike Acknowledge, this does not call NewId
            // and does not change the comment, user or Retain.
            if (AckedState != null)
            {
                AckedState.Value = "Unacknowledged";
                AckedState.Id = false;
                AckedState.TransitionTime = Time;
            }

            if (ConfirmedState != null)
            {
                ConfirmedState.Value = "Unconfirmed";
                ConfirmedState.Id = false;
                ConfirmedState.TransitionTime = Time;
            }

            UpdateEnabledEffectiveDisplayName();
        }
        #endregion

        #region ConditionModel Overrides
        /// <see cref="ConditionModel.UpdateEnabledEffectiveDisplayName" />
        public override void UpdateEnabledEffectiveDisplayName()
        {
            // The effective transition time is updated on every call, even when the display name
            // ends up unchanged.
            EnabledState.EffectiveTransitionTime = Time;

            // Unacknowledged takes priority over unconfirmed; the name is cleared only when every
            // state that is present is true.
            if (AckedState != null && AckedState.Id == false)
            {
                EnabledState.EffectiveDisplayName = "Unacknowledged";
                return;
            }

            if (ConfirmedState != null && ConfirmedState.Id == false)
            {
                EnabledState.EffectiveDisplayName = "Unconfirmed";
                return;
            }

            EnabledState.EffectiveDisplayName = null;
        }
        #endregion

        #region Constructors
        /// <summary>
		/// Initializes the instance.
		/// </summary>
		public AcknowledgeableConditionModel() : this((AcknowledgeableConditionModel)null) {}

		/// <summary>
		/// Assigns the defaults from a template.
		/// </summary>
		/// <remarks>
		/// Passing null initializes the instance to its builtin defaults.
		/// </remarks>
		/// <param name="template">The template to use as the to initialize the instance.</param>
		public AcknowledgeableConditionModel(AcknowledgeableConditionModel template) : base(template)
		{
            // Copies the template's handle cache by reference, or starts with none; if the
            // template's cache is still null, this instance builds its own later.
            m_FieldHandles = (template != null)?template.m_FieldHandles:null;

            if (template == null)
            {
			    // Without a template, ConfirmedState stays null, so Confirm returns
			    // BadNotSupported and events carry no confirmed fields.
			    AckedState = new TwoStateVariableModel();
			    EnabledState = new TwoStateVariableModel();
                return;
            }

			AckedState = new TwoStateVariableModel(template.AckedState);

            // A confirmed state is created only when the template has one, so confirmation support
            // follows the template.
            if (template.ConfirmedState != null)
			{
			    ConfirmedState = new TwoStateVariableModel(template.ConfirmedState);
            }

			EnabledState = new TwoStateVariableModel(template.EnabledState);
		}
        #endregion

        #region Public Properties
        /// <summary>
        /// The acknowledged state of the condition.
        /// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel AckedState { get; set; }

        /// <summary>
        /// The confirmed state of the condition.
        /// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel ConfirmedState { get; set; }

        /// <summary>
        /// <see cref="ConditionModel.EnabledState" />
        /// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new TwoStateVariableModel EnabledState
		{
			// Reads and writes go through the base property, so the base class and this class
			// always see the same object.
			get { return base.EnabledState; }
			set { base.EnabledState = value; }
		}
        #endregion

        #region ConditionModel Overrides
        /// <see cref="ConditionModel.UpdateEvent" />
        public override void UpdateEvent(GenericEvent e)
        {
            // Base fields are written before the acknowledgment fields.
            base.UpdateEvent(e);

            if (m_FieldHandles == null)
            {
                m_FieldHandles = new FieldHandle();
            }

			// A zero handle means it has not been created yet; each handle is created once and
			// then reused for later events.
			if (m_FieldHandles.AckedState == 0)
			{
				m_FieldHandles.AckedState = e.Manager.CreateFieldHandle("AckedState");
			}

			// A field is written only when some subscriber selected it, so unselected fields cost
			// only this check.
			if (e.Manager.IsSubscribed(m_FieldHandles.AckedState))
			{
				// AckedState is read without a null check, so it must be set before events are
				// built; both constructors assign it.
				e.Set(m_FieldHandles.AckedState, AckedState.Value);
			}

			if (m_FieldHandles.AckedState_Id == 0)
			{
				m_FieldHandles.AckedState_Id = e.Manager.CreateFieldHandle(e.ToPath("AckedState", "Id" ));
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.AckedState_Id))
			{
				e.Set(m_FieldHandles.AckedState_Id, AckedState.Id);
			}

			// A null transition time is left out of the event entirely rather than written as
			// empty.
			if (AckedState.TransitionTime != null)
			{
				if (m_FieldHandles.AckedState_TransitionTime == 0)
				{
					m_FieldHandles.AckedState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("AckedState", "TransitionTime" ));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.AckedState_TransitionTime))
				{
					e.Set(m_FieldHandles.AckedState_TransitionTime, AckedState.TransitionTime.Value);
				}
			}

			// When there is no ConfirmedState, this whole block is skipped and its handles stay
			// zero.
			if (ConfirmedState != null)
			{
				if (m_FieldHandles.ConfirmedState == 0)
				{
					m_FieldHandles.ConfirmedState = e.Manager.CreateFieldHandle("ConfirmedState");
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ConfirmedState))
				{
					e.Set(m_FieldHandles.ConfirmedState, ConfirmedState.Value);
				}

				if (m_FieldHandles.ConfirmedState_Id == 0)
				{
					m_FieldHandles.ConfirmedState_Id = e.Manager.CreateFieldHandle(e.ToPath("ConfirmedState", "Id" ));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ConfirmedState_Id))
				{
					e.Set(m_FieldHandles.ConfirmedState_Id, ConfirmedState.Id);
				}

				if (ConfirmedState.TransitionTime != null)
				{
					if (m_FieldHandles.ConfirmedState_TransitionTime == 0)
					{
						m_FieldHandles.ConfirmedState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("ConfirmedState", "TransitionTime" ));
					}

					if (e.Manager.IsSubscribed(m_FieldHandles.ConfirmedState_TransitionTime))
					{
						e.Set(m_FieldHandles.ConfirmedState_TransitionTime, ConfirmedState.TransitionTime.Value);
					}
				}
			}
        }
        #endregion

        #region IMethodDispatcher Members
        /// <summary>
        /// Returns the method dispatcher for the specified method.
        /// </summary>
        public override CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
        {
            // Returns the same dispatcher whatever the object or method id; the choice between
            // methods is made in DispatchMethod.
            return DispatchMethod;
        }

        /// <see cref="ConditionModel.DispatchMethod" />
        public override StatusCode DispatchMethod(
            RequestContext context, 
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            List<StatusCode> inputArgumentResults,
            List<Variant> outputArguments)
        {
            // A ConditionMethods object takes precedence; the model itself is used when none is
            // set or it does not implement the interface, and if neither implements it every call
            // is rejected as access denied.
            var handler = ConditionMethods as IAcknowledgeableConditionMethods;
            
            if (handler == null)
            {
                handler = this as IAcknowledgeableConditionMethods;
            }
            
            if (handler == null)
            {
                return StatusCodes.BadUserAccessDenied;
            }

            // Compares the declaration id with a standard-namespace node resolved through the
            // request's namespace table; this assumes at least two inputs, the event id bytes and
            // then the comment.
            if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(9111u, Namespaces.OpcUa).ToNodeId(context.NamespaceUris)))
            {
                var result = handler.Acknowledge(context, this, inputArguments[0].ToByteString(), inputArguments[1].ToLocalizedText());
                return result;
            }
            
            // Same pattern for Confirm, with the same two-argument layout.
            if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(9113u, Namespaces.OpcUa).ToNodeId(context.NamespaceUris)))
            {
                var result = handler.Confirm(context, this, inputArguments[0].ToByteString(), inputArguments[1].ToLocalizedText());
                return result;
            }
            
            // Any other method declaration falls through to the base condition's dispatcher.
            return base.DispatchMethod(context, methodHandle,inputArguments,inputArgumentResults,outputArguments);
        }
        #endregion
        
        #region Private Declarations
        /// <summary>
        /// Holds one cached event-field handle per exported value; zero marks a handle that is not
        /// created yet.
        /// </summary>
        private class FieldHandle
        {
			#region Public Members
			public int AckedState;
			public int AckedState_Id;
			public int AckedState_TransitionTime;
			public int ConfirmedState;
			public int ConfirmedState_Id;
			public int ConfirmedState_TransitionTime;
			#endregion
        }
        #endregion
    }
    #endregion
}
