#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Describes a type of a <see cref="CertificateGroup">CertificateGroup</see>.
    /// </summary>
	[UaTypeDefinition(
		NodeId  = 12555u,
        NamespaceUri = Namespaces.OpcUa)]
    public class CertificateGroupModel : BaseObjectModel
    {
		#region Constructors

		/// <summary>
		/// Initializes the model with default values.
		/// </summary>
        public CertificateGroupModel() :
            this((CertificateGroupModel)null)
        {
        }
        
		/// <summary>
		/// Initializes the model with a template.
		/// </summary>
        public CertificateGroupModel(CertificateGroupModel template) :
            base(template)
        {
			// A new model gets an empty trust list, so TrustList is never null after construction.
			// CertificateTypes stays null here.
			if (template == null)
			{
				TrustList = new NormeTra.UaServer.TrustListModel();
			}
            
            else
            {
				// The array is cloned, not shared, so edits to this model's array do not reach the
				// template. A null template array gives null through the ?. operator.
				CertificateTypes = ((ICloneable)template.CertificateTypes)?.Clone() as NodeId[];
				// The trust list is rebuilt from the template's list rather than referenced, so
				// the two groups' trust lists are separate objects.
				TrustList = new NormeTra.UaServer.TrustListModel(template.TrustList);
            }
        }

		#endregion
		
		#region Public Properties

		/// <summary>
		/// The certificate group that the model represents.
		/// </summary>
		public CertificateGroup Group { get; set; }

		/// <summary>
		/// Indicates the <see cref="CertificateType">CertificateType</see> used by the <see cref="CertificateGroup">CertificateGroup</see> to make trust decisions.
		/// </summary>
		/// <exclude />
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
		public NodeId[] CertificateTypes { get; set; }
		
		/// <summary>
		/// Contains the list of certificates currently trusted for the <see cref="CertificateGroup">CertificateGroup</see>.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
		public TrustListModel TrustList { get; set; }
		#endregion
    }

    #region ConditionTypeBase Class
    /// <summary>
    /// Describes a type of a <see cref="ConditionType">ConditionType</see>.
    /// </summary>
	[UaTypeDefinition(
		NodeId  = 2782u,
        NamespaceUri = Namespaces.OpcUa)]
    public class ConditionModel : BaseEventModel, IMethodDispatcher
    {
		#region Constructors

		/// <summary>
		/// Initializes the model with default values.
		/// </summary>
        public ConditionModel() :
            this((ConditionModel)null)
        {
        }
        
		/// <summary>
		/// Initializes the model with a template.
		/// </summary>
        public ConditionModel(ConditionModel template) :
            base(template)
        {
			// The field handle cache is shared by reference with the template, not copied. Handles
			// are created once per name and then reused, so models built from one template resolve
			// each event field only once.
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
			// Without a template, the four variable models are created empty so UpdateEvent and
			// the method handlers can read their members without null checks. The NodeId, text and
			// bool fields keep their defaults.
			if (template == null)
			{
				Comment = new NormeTra.UaServer.ConditionVariableModel<NormeTra.UaBase.LocalizedText>();
				EnabledState = new NormeTra.UaServer.TwoStateVariableModel();
				LastSeverity = new NormeTra.UaServer.ConditionVariableModel<ushort>();
				Quality = new NormeTra.UaServer.ConditionVariableModel<NormeTra.UaBase.StatusCode>();
			}
            
            else
            {
				// Reference-type identifiers and texts are cloned so this condition can change
				// them without altering the template. Null values stay null.
				BranchId = (template.BranchId == null) ? null : template.BranchId.Clone() as NodeId;
				ClientUserId = ((ICloneable)template.ClientUserId)?.Clone() as string;
				Comment = new NormeTra.UaServer.ConditionVariableModel<NormeTra.UaBase.LocalizedText>(template.Comment);
				ConditionClassId = (template.ConditionClassId == null) ? null : template.ConditionClassId.Clone() as NodeId;
				ConditionClassName = (template.ConditionClassName == null) ? null : template.ConditionClassName.Clone() as LocalizedText;
				ConditionName = ((ICloneable)template.ConditionName)?.Clone() as string;
				EnabledState = new NormeTra.UaServer.TwoStateVariableModel(template.EnabledState);
				LastSeverity = new NormeTra.UaServer.ConditionVariableModel<ushort>(template.LastSeverity);
				Quality = new NormeTra.UaServer.ConditionVariableModel<NormeTra.UaBase.StatusCode>(template.Quality);
				// Retain is a value type, so plain assignment copies it.
				Retain = template.Retain;
            }
        }

		#endregion
		
		#region Private Fields
		private FieldHandle m_FieldHandles;
		#endregion
		
        #region Public Methods

		/// <summary>
		/// Recalculates the fields for an event from the most recent field values.
		/// </summary>
		public override void UpdateEvent(GenericEvent e)
		{
			// The base fields are written first. The condition fields below are added to the same
			// event.
			base.UpdateEvent(e);
			
			// The handle cache is created lazily on the first event, because a model built without
			// a template has none.
			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			// Zero means "not yet resolved". Each handle is looked up by field name once, then
			// reused for every later event.
			if (m_FieldHandles.BranchId == 0)
			{
				m_FieldHandles.BranchId = e.Manager.CreateFieldHandle("BranchId");
			}
			
			// BranchId
			if (e.Manager.IsSubscribed(m_FieldHandles.BranchId))
			{
				e.Set(m_FieldHandles.BranchId, BranchId);
			}

			if (m_FieldHandles.ClientUserId == 0)
			{
				m_FieldHandles.ClientUserId = e.Manager.CreateFieldHandle("ClientUserId");
			}
			
			// ClientUserId
			if (e.Manager.IsSubscribed(m_FieldHandles.ClientUserId))
			{
				e.Set(m_FieldHandles.ClientUserId, ClientUserId);
			}

			if (m_FieldHandles.Comment == 0)
			{
				m_FieldHandles.Comment = e.Manager.CreateFieldHandle("Comment");
			}
			
			// Comment
			if (e.Manager.IsSubscribed(m_FieldHandles.Comment))
			{
				e.Set(m_FieldHandles.Comment, Comment.Value);
			}

			if (m_FieldHandles.Comment_SourceTimestamp == 0)
			{
				// Nested fields use a path built from the parent and child names, here Comment
				// then SourceTimestamp, instead of a flat name.
				m_FieldHandles.Comment_SourceTimestamp = e.Manager.CreateFieldHandle(e.ToPath("Comment", "SourceTimestamp"));
			}
			
			// Comment.SourceTimestamp
			if (e.Manager.IsSubscribed(m_FieldHandles.Comment_SourceTimestamp))
			{
				e.Set(m_FieldHandles.Comment_SourceTimestamp, Comment.SourceTimestamp);
			}

			if (m_FieldHandles.ConditionClassId == 0)
			{
				m_FieldHandles.ConditionClassId = e.Manager.CreateFieldHandle("ConditionClassId");
			}
			
			// ConditionClassId
			if (e.Manager.IsSubscribed(m_FieldHandles.ConditionClassId))
			{
				e.Set(m_FieldHandles.ConditionClassId, ConditionClassId);
			}

			if (m_FieldHandles.ConditionClassName == 0)
			{
				m_FieldHandles.ConditionClassName = e.Manager.CreateFieldHandle("ConditionClassName");
			}
			
			// ConditionClassName
			if (e.Manager.IsSubscribed(m_FieldHandles.ConditionClassName))
			{
				e.Set(m_FieldHandles.ConditionClassName, ConditionClassName);
			}

			if (m_FieldHandles.ConditionName == 0)
			{
				m_FieldHandles.ConditionName = e.Manager.CreateFieldHandle("ConditionName");
			}
			
			// ConditionName
			if (e.Manager.IsSubscribed(m_FieldHandles.ConditionName))
			{
				e.Set(m_FieldHandles.ConditionName, ConditionName);
			}

			if (m_FieldHandles.EnabledState == 0)
			{
				m_FieldHandles.EnabledState = e.Manager.CreateFieldHandle("EnabledState");
			}
			
			// EnabledState
			if (e.Manager.IsSubscribed(m_FieldHandles.EnabledState))
			{
				e.Set(m_FieldHandles.EnabledState, EnabledState.Value);
			}

            // The effective display name is written only when it has text. After
            // UpdateEnabledEffectiveDisplayName clears it, the field is left unset on the event.
            if (!LocalizedText.IsNullOrEmpty(EnabledState.EffectiveDisplayName))
			{
				if (m_FieldHandles.EnabledState_EffectiveDisplayName == 0)
				{
					m_FieldHandles.EnabledState_EffectiveDisplayName = e.Manager.CreateFieldHandle(e.ToPath("EnabledState", "EffectiveDisplayName"));
				}
				
				// EnabledState.EffectiveDisplayName
				if (e.Manager.IsSubscribed(m_FieldHandles.EnabledState_EffectiveDisplayName))
				{
					e.Set(m_FieldHandles.EnabledState_EffectiveDisplayName, EnabledState.EffectiveDisplayName);
				}
			}
			
			// Nullable times are written only when set. The cast to DateTime below relies on this
			// check and would throw on null.
			if (EnabledState.EffectiveTransitionTime != null)
			{
				if (m_FieldHandles.EnabledState_EffectiveTransitionTime == 0)
				{
					m_FieldHandles.EnabledState_EffectiveTransitionTime = e.Manager.CreateFieldHandle(e.ToPath("EnabledState", "EffectiveTransitionTime"));
				}
				
				// EnabledState.EffectiveTransitionTime
				if (e.Manager.IsSubscribed(m_FieldHandles.EnabledState_EffectiveTransitionTime))
				{
					e.Set(m_FieldHandles.EnabledState_EffectiveTransitionTime, (DateTime)EnabledState.EffectiveTransitionTime);
				}
			}

			// Id is the boolean form of the enabled state. Enable and Disable test it before
			// changing the state.
			if (m_FieldHandles.EnabledState_Id == 0)
			{
				m_FieldHandles.EnabledState_Id = e.Manager.CreateFieldHandle(e.ToPath("EnabledState", "Id"));
			}
			
			// EnabledState.Id
			if (e.Manager.IsSubscribed(m_FieldHandles.EnabledState_Id))
			{
				e.Set(m_FieldHandles.EnabledState_Id, EnabledState.Id);
			}
			
			if (EnabledState.TransitionTime != null)
			{
				if (m_FieldHandles.EnabledState_TransitionTime == 0)
				{
					m_FieldHandles.EnabledState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("EnabledState", "TransitionTime"));
				}
				
				// EnabledState.TransitionTime
				if (e.Manager.IsSubscribed(m_FieldHandles.EnabledState_TransitionTime))
				{
					e.Set(m_FieldHandles.EnabledState_TransitionTime, (DateTime)EnabledState.TransitionTime);
				}
			}

			if (m_FieldHandles.LastSeverity == 0)
			{
				m_FieldHandles.LastSeverity = e.Manager.CreateFieldHandle("LastSeverity");
			}
			
			// LastSeverity
			if (e.Manager.IsSubscribed(m_FieldHandles.LastSeverity))
			{
				e.Set(m_FieldHandles.LastSeverity, LastSeverity.Value);
			}

			if (m_FieldHandles.LastSeverity_SourceTimestamp == 0)
			{
				m_FieldHandles.LastSeverity_SourceTimestamp = e.Manager.CreateFieldHandle(e.ToPath("LastSeverity", "SourceTimestamp"));
			}
			
			// LastSeverity.SourceTimestamp
			if (e.Manager.IsSubscribed(m_FieldHandles.LastSeverity_SourceTimestamp))
			{
				e.Set(m_FieldHandles.LastSeverity_SourceTimestamp, LastSeverity.SourceTimestamp);
			}

			if (m_FieldHandles.Quality == 0)
			{
				m_FieldHandles.Quality = e.Manager.CreateFieldHandle("Quality");
			}
			
			// Quality
			if (e.Manager.IsSubscribed(m_FieldHandles.Quality))
			{
				e.Set(m_FieldHandles.Quality, Quality.Value);
			}

			if (m_FieldHandles.Quality_SourceTimestamp == 0)
			{
				m_FieldHandles.Quality_SourceTimestamp = e.Manager.CreateFieldHandle(e.ToPath("Quality", "SourceTimestamp"));
			}
			
			// Quality.SourceTimestamp
			if (e.Manager.IsSubscribed(m_FieldHandles.Quality_SourceTimestamp))
			{
				e.Set(m_FieldHandles.Quality_SourceTimestamp, Quality.SourceTimestamp);
			}

			if (m_FieldHandles.Retain == 0)
			{
				m_FieldHandles.Retain = e.Manager.CreateFieldHandle("Retain");
			}
			
			// Retain
			if (e.Manager.IsSubscribed(m_FieldHandles.Retain))
			{
				e.Set(m_FieldHandles.Retain, Retain);
			}
		}
		
		/// <summary>
		/// Holds one resolved handle per event field. A value of 0 means the handle has not been
		/// created yet.
		/// </summary>
		private class FieldHandle
		{
		    public int BranchId;
			public int ClientUserId;
			public int Comment;
			public int Comment_SourceTimestamp;
			public int ConditionClassId;
			public int ConditionClassName;
			public int ConditionName;
			public int EnabledState;
			public int EnabledState_EffectiveDisplayName;
			public int EnabledState_EffectiveTransitionTime;
			public int EnabledState_Id;
			public int EnabledState_TransitionTime;
			public int LastSeverity;
			public int LastSeverity_SourceTimestamp;
			public int Quality;
			public int Quality_SourceTimestamp;
			public int Retain;
		}
		/// <summary>
        /// Called to enable a condition.
        /// </summary>
        public virtual StatusCode Enable(RequestContext context)
        {
	        // check enabled state.
	        if (EnabledState == null)
            {
                // A condition without an enabled state variable cannot be switched, so the call is
                // refused instead of failing on a null reference.
                return StatusCodes.BadNotSupported;
            }
	        
	        // check if already enabled.
	        if (EnabledState.Id)
            {
                // Enabling twice is reported as an error, and the event id and state stay
                // unchanged.
                return StatusCodes.BadConditionAlreadyEnabled;
            }

	        // A new event id is taken before the state changes, so the change is reported under a
	        // fresh id.
	        NewId();

            // save client user identifier.
            ClientUserId = context.UserIdentity.UserName;
            
            // enable condition.
            EnabledState.Value      = "Enabled";
            // Value is the display text and Id the boolean. Both are set together so they agree.
            EnabledState.Id         = true;
            EnabledState.TransitionTime = Time;

	        return StatusCodes.Good;
        }
        
        /// <summary>
        /// Called to disable a condition.
        /// </summary>
		public virtual StatusCode Disable(RequestContext context)
        {
			// check enabled state.
	        if (EnabledState == null)
            {
                // Same guard as Enable: without an enabled state there is nothing to disable.
                return StatusCodes.BadNotSupported;
            }

            // check that its already disabled.
            if (!EnabledState.Id)
            {
                // Disabling an already disabled condition is an error, and nothing is changed.
                return StatusCodes.BadConditionAlreadyDisabled;
            }
            
	        NewId();

            // save client user identifier.
            ClientUserId = context.UserIdentity.UserName;
            
			// disable the condition.
            EnabledState.Value      = "Disabled";
            // Clearing Id makes a later Enable pass its already-enabled check.
            EnabledState.Id         = false;
            EnabledState.TransitionTime = Time;

            // no point retaining the event if disabled.
            Retain = false;

	        return StatusCodes.Good;
        }

		/// <summary>
        /// Called to add a user comment to the condition.
        /// </summary>
		public virtual StatusCode AddComment(RequestContext context, byte[] eventId, LocalizedText comment)
        {
			// check the event id.
			if ((ByteString)EventId != eventId)
			{
                // A comment is accepted only for the current event id. After any NewId call,
                // clients holding the old id get this error.
                return StatusCodes.BadEventIdUnknown;
			}
			
	        // The new id is taken only after the old one has been checked, because the check above
	        // compares against the current id.
	        NewId();

            // update the comment.
            Comment.Value = comment;
            // The comment timestamp uses the condition's Time, so Comment.SourceTimestamp matches
            // the time of the new event.
            Comment.SourceTimestamp = Time;
            
            // save client user identifier.
            ClientUserId = context.UserIdentity.UserName;

	        // all done.
	        return StatusCodes.Good;
        }
        #endregion
        
        /// <summary>
        /// Updates the effective display name for the enabled state.
        /// </summary>
        public virtual void UpdateEnabledEffectiveDisplayName()
        {
            // The transition time is set while the name is cleared. UpdateEvent therefore still
            // publishes the time but skips the empty name.
            EnabledState.EffectiveTransitionTime = Time;
            EnabledState.EffectiveDisplayName = null;
        }

        #region Public Methods

        /// <summary>
        /// Returns <see cref="IMethodDispatcher">IMethodDispatcher</see> instance that will dispatch a method call some other method.
        /// </summary>
        public virtual CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
        {
            // The same dispatcher is returned for every object and method id. DispatchMethod tells
            // the methods apart.
            return DispatchMethod;
        }

        /// <summary>
        /// Begins the process of dispatching a method call, 
        /// </summary>
        public virtual StatusCode DispatchMethod(
            RequestContext context,
            MethodHandle methodHandle,
            IList<Variant> inputArguments,
            List<StatusCode> inputArgumentResults,
            List<Variant> outputArguments)
        {
            // An explicitly set ConditionMethods handler takes priority. Otherwise the condition
            // itself handles the call if it implements IConditionMethods.
            var methodObject = ConditionMethods;

            if (methodObject == null)
            {
                methodObject = this as IConditionMethods;
            }

            if (methodObject == null)
            {
                // With no handler available, the call is refused rather than run.
                return StatusCodes.BadUserAccessDenied;
            }
            
			//AddComment
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(9029u, Namespaces.OpcUa).ToNodeId(context.NamespaceUris)))
			{
				// The argument order is the event id and then the comment. inputArguments must
				// hold at least two entries here.
				StatusCode error = methodObject.AddComment(context, this, inputArguments[0].ToByteString(), inputArguments[1].ToLocalizedText());
			    error.IsGood();
				return error;
			}
			//Disable
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(9028u, Namespaces.OpcUa).ToNodeId(context.NamespaceUris)))
			{
				StatusCode error = methodObject.Disable(context, this);
			    error.IsGood();
				return error;
			}
			//Enable
			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(9027u, Namespaces.OpcUa).ToNodeId(context.NamespaceUris)))
			{
				StatusCode error = methodObject.Enable(context, this);
			    error.IsGood();
				return error;
			}
			// Any method id other than the three condition methods is rejected.
			return StatusCodes.BadMethodInvalid;
        }
		#endregion
         
		#region Public Properties

		/// <summary>
		/// The object that handles the method calls of the condition.
		/// </summary>
        public IConditionMethods ConditionMethods { get; set; }

		/// <summary>
		/// Identifies the current branch for the event.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public NodeId BranchId { get; set; }

		/// <summary>
		/// The user identifier for the client who last changed retained state for the <see cref="Condition">Condition</see>. The <see cref="Condition">Condition</see>
		/// Server obtains this user identifier with <see href="">UserIdentityToken</see> for the current session.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public string ClientUserId { get; set; }

		/// <summary>
		/// A comment provided by an Operator when the Server was requested to retain the <see cref="Condition">Condition</see>.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public ConditionVariableModel<LocalizedText> Comment { get; set;}

		/// <summary>
		/// An identifier for the class of the <see cref="Condition">Condition</see>.
		/// </summary>
		/// <remarks>
        /// The type for this Property is NodeId.
        /// </remarks>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public NodeId ConditionClassId { get; set; }

		/// <summary>
		/// The display name for the class of the <see cref="Condition">Condition</see>.
		/// </summary>
		/// <remarks>
        /// The type for this Property is LocalizedText.
        /// </remarks>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public LocalizedText ConditionClassName { get; set; }

		/// <summary>
		/// The name of the <see cref="Condition">Condition</see>.
		/// </summary>
		/// <remarks>
        /// The type for this Property is String.
        /// </remarks>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public string ConditionName { get; set; }

		/// <summary>
		/// Provides information if a <see cref="Condition">Condition</see> is currently enabled.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public TwoStateVariableModel EnabledState { get; set;}

		/// <summary>
		/// The last severity for the <see cref="Condition">Condition</see>. Clients use this value in combination with the <see cref="Condition">Condition</see>.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public ConditionVariableModel<ushort> LastSeverity { get; set;}

		/// <summary>
		/// The last known quality of the data/information used to evaluate a <see cref="Condition">Condition</see>.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public ConditionVariableModel<StatusCode> Quality { get; set;}

		/// <summary>
		/// Indicates whether the Server needs to keep track of this Condition as it is either ActiveState = true and/or
		///  AckedState = false.
		/// </summary>
		[UaInstanceDeclaration(
            NamespaceUri = Namespaces.OpcUa)]
        public bool Retain { get; set; }
		#endregion
    }
    #endregion
}
