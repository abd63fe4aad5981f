namespace NormeTra.UaServer
{
	using System;
	using System.Collections.Generic;

	using NormeTra.UaBase;

	#region NonExclusiveLimitAlarmModel Class
	#if (!OPCUA_EXCLUDE_NonExclusiveLimitAlarmModel)

	/// <summary>
	/// An instance declaration for a NonExclusiveLimitAlarm object.
	/// </summary>
	[UaTypeDefinition(NodeId = 9906u, NamespaceUri = Namespaces.OpcUa)]
	public class NonExclusiveLimitAlarmModel : LimitAlarmModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public NonExclusiveLimitAlarmModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public NonExclusiveLimitAlarmModel(NonExclusiveLimitAlarmModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;

			if (template != null)
			{
				ActiveState = new TwoStateVariableModel(template.ActiveState);

				if (template.HighHighState != null)
				{
					HighHighState = new TwoStateVariableModel(template.HighHighState);
				}

				if (template.HighState != null)
				{
					HighState = new TwoStateVariableModel(template.HighState);
				}

				if (template.LowLowState != null)
				{
					LowLowState = new TwoStateVariableModel(template.LowLowState);
				}

				if (template.LowState != null)
				{
					LowState = new TwoStateVariableModel(template.LowState);
				}

			}
			else
			{
				ActiveState = new TwoStateVariableModel();
			}
		}
		#endregion
		
		#region Public Properties

		/// <summary cref="Opc.Ua.IType.ActiveState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new TwoStateVariableModel ActiveState
		{
			get { return base.ActiveState; }
			set { base.ActiveState = value; }
		}

		/// <summary cref="Opc.Ua.IType.HighHighState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel HighHighState { get; set; }

		/// <summary cref="Opc.Ua.IType.HighState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel HighState { get; set; }

		/// <summary cref="Opc.Ua.IType.LowLowState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel LowLowState { get; set; }

		/// <summary cref="Opc.Ua.IType.LowState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel LowState { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			if (HighHighState != null)
			{
				if (m_FieldHandles.HighHighState == 0)
				{
					m_FieldHandles.HighHighState = e.Manager.CreateFieldHandle("HighHighState");
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.HighHighState))
				{
			e.Set(m_FieldHandles.HighHighState, HighHighState.Value);
				}

				if (m_FieldHandles.HighHighState_Id == 0)
				{
					m_FieldHandles.HighHighState_Id = e.Manager.CreateFieldHandle(e.ToPath("HighHighState", "Id"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.HighHighState_Id))
				{
			e.Set(m_FieldHandles.HighHighState_Id, HighHighState.Id);
				}
				if (HighHighState.TransitionTime != null)
				{
				if (m_FieldHandles.HighHighState_TransitionTime == 0)
				{
					m_FieldHandles.HighHighState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("HighHighState", "TransitionTime"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.HighHighState_TransitionTime))
				{
			e.Set(m_FieldHandles.HighHighState_TransitionTime, HighHighState.TransitionTime.Value);
				}
				}
			}

			if (HighState != null)
			{
				if (m_FieldHandles.HighState == 0)
				{
					m_FieldHandles.HighState = e.Manager.CreateFieldHandle("HighState");
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.HighState))
				{
			e.Set(m_FieldHandles.HighState, HighState.Value);
				}

				if (m_FieldHandles.HighState_Id == 0)
				{
					m_FieldHandles.HighState_Id = e.Manager.CreateFieldHandle(e.ToPath("HighState", "Id"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.HighState_Id))
				{
			e.Set(m_FieldHandles.HighState_Id, HighState.Id);
				}
				if (HighState.TransitionTime != null)
				{
				if (m_FieldHandles.HighState_TransitionTime == 0)
				{
					m_FieldHandles.HighState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("HighState", "TransitionTime"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.HighState_TransitionTime))
				{
			e.Set(m_FieldHandles.HighState_TransitionTime, HighState.TransitionTime.Value);
				}
				}
			}

			if (LowLowState != null)
			{
				if (m_FieldHandles.LowLowState == 0)
				{
					m_FieldHandles.LowLowState = e.Manager.CreateFieldHandle("LowLowState");
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LowLowState))
				{
			e.Set(m_FieldHandles.LowLowState, LowLowState.Value);
				}

				if (m_FieldHandles.LowLowState_Id == 0)
				{
					m_FieldHandles.LowLowState_Id = e.Manager.CreateFieldHandle(e.ToPath("LowLowState", "Id"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LowLowState_Id))
				{
			e.Set(m_FieldHandles.LowLowState_Id, LowLowState.Id);
				}
				if (LowLowState.TransitionTime != null)
				{
				if (m_FieldHandles.LowLowState_TransitionTime == 0)
				{
					m_FieldHandles.LowLowState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("LowLowState", "TransitionTime"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LowLowState_TransitionTime))
				{
			e.Set(m_FieldHandles.LowLowState_TransitionTime, LowLowState.TransitionTime.Value);
				}
				}
			}

			if (LowState != null)
			{
				if (m_FieldHandles.LowState == 0)
				{
					m_FieldHandles.LowState = e.Manager.CreateFieldHandle("LowState");
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LowState))
				{
			e.Set(m_FieldHandles.LowState, LowState.Value);
				}

				if (m_FieldHandles.LowState_Id == 0)
				{
					m_FieldHandles.LowState_Id = e.Manager.CreateFieldHandle(e.ToPath("LowState", "Id"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LowState_Id))
				{
			e.Set(m_FieldHandles.LowState_Id, LowState.Id);
				}
				if (LowState.TransitionTime != null)
				{
				if (m_FieldHandles.LowState_TransitionTime == 0)
				{
					m_FieldHandles.LowState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("LowState", "TransitionTime"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LowState_TransitionTime))
				{
			e.Set(m_FieldHandles.LowState_TransitionTime, LowState.TransitionTime.Value);
				}
				}
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
			public int HighHighState = 0;
			public int HighHighState_Id = 0;
			public int HighHighState_TransitionTime = 0;
			public int HighState = 0;
			public int HighState_Id = 0;
			public int HighState_TransitionTime = 0;
			public int LowLowState = 0;
			public int LowLowState_Id = 0;
			public int LowLowState_TransitionTime = 0;
			public int LowState = 0;
			public int LowState_Id = 0;
			public int LowState_TransitionTime = 0;
		}
		#endregion
	}
	#endif
	#endregion

	#region NonExclusiveDeviationAlarmModel Class
	#if (!OPCUA_EXCLUDE_NonExclusiveDeviationAlarmModel)

	/// <summary>
	/// An instance declaration for a NonExclusiveDeviationAlarmType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 10368u, NamespaceUri = Namespaces.OpcUa)]
	public class NonExclusiveDeviationAlarmModel : NonExclusiveLimitAlarmModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public NonExclusiveDeviationAlarmModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public NonExclusiveDeviationAlarmModel(NonExclusiveDeviationAlarmModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;

			if (template != null)
			{
				SetpointNode = (template.SetpointNode == null) ? null : template.SetpointNode.Clone() as NodeId;

			}
		}
		#endregion
		
		#region Public Properties

		/// <summary cref="Opc.Ua.IType.SetpointNode" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NodeId SetpointNode { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			if (m_FieldHandles.SetpointNode == 0)
			{
				m_FieldHandles.SetpointNode = e.Manager.CreateFieldHandle("SetpointNode");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.SetpointNode))
			{
			e.Set(m_FieldHandles.SetpointNode, SetpointNode);
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
			public int SetpointNode = 0;
		}
		#endregion
	}
	#endif
	#endregion

	#region NonExclusiveLevelAlarmModel Class
	#if (!OPCUA_EXCLUDE_NonExclusiveLevelAlarmModel)

	/// <summary>
	/// An instance declaration for a NonExclusiveLevelAlarmType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 10060u, NamespaceUri = Namespaces.OpcUa)]
	public class NonExclusiveLevelAlarmModel : NonExclusiveLimitAlarmModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public NonExclusiveLevelAlarmModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public NonExclusiveLevelAlarmModel(NonExclusiveLevelAlarmModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region NonExclusiveRateOfChangeAlarmModel Class
	#if (!OPCUA_EXCLUDE_NonExclusiveRateOfChangeAlarmModel)

	/// <summary>
	/// An instance declaration for a NonExclusiveRateOfChangeAlarmType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 10214u, NamespaceUri = Namespaces.OpcUa)]
	public class NonExclusiveRateOfChangeAlarmModel : NonExclusiveLimitAlarmModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public NonExclusiveRateOfChangeAlarmModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public NonExclusiveRateOfChangeAlarmModel(NonExclusiveRateOfChangeAlarmModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region DialogConditionModel Class
	#if (!OPCUA_EXCLUDE_DialogConditionModel)

	/// <summary>
	/// An instance declaration for a DialogConditionType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 2830u, NamespaceUri = Namespaces.OpcUa)]
	public class DialogConditionModel : ConditionModel, IMethodDispatcher 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public DialogConditionModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public DialogConditionModel(DialogConditionModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;

			if (template != null)
			{
				CancelResponse = template.CancelResponse;
				DefaultResponse = template.DefaultResponse;
				DialogState = new TwoStateVariableModel(template.DialogState);
				EnabledState = new TwoStateVariableModel(template.EnabledState);
				LastResponse = template.LastResponse;
				OkResponse = template.OkResponse;
				Prompt = (template.Prompt == null) ? null : template.Prompt.Clone() as LocalizedText;
				ResponseOptionSet = (template.ResponseOptionSet == null) ? null : template.ResponseOptionSet.Clone() as LocalizedText[];

			}
			else
			{
				DialogState = new TwoStateVariableModel();
				EnabledState = new TwoStateVariableModel();
			}
		}
		#endregion
		
		#region Public Properties

		/// <summary cref="Opc.Ua.IType.CancelResponse" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public int CancelResponse { get; set; }

		/// <summary cref="Opc.Ua.IType.DefaultResponse" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public int DefaultResponse { get; set; }

		/// <summary cref="Opc.Ua.IType.DialogState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel DialogState { get; set; }

		/// <summary cref="Opc.Ua.IType.EnabledState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new TwoStateVariableModel EnabledState
		{
			get { return base.EnabledState; }
			set { base.EnabledState = value; }
		}

		/// <summary cref="Opc.Ua.IType.LastResponse" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public int LastResponse { get; set; }

		/// <summary cref="Opc.Ua.IType.OkResponse" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public int OkResponse { get; set; }

		/// <summary cref="Opc.Ua.IType.Prompt" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public LocalizedText Prompt { get; set; }

		/// <summary cref="Opc.Ua.IType.ResponseOptionSet" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public LocalizedText[] ResponseOptionSet { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			if (m_FieldHandles.CancelResponse == 0)
			{
				m_FieldHandles.CancelResponse = e.Manager.CreateFieldHandle("CancelResponse");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.CancelResponse))
			{
			e.Set(m_FieldHandles.CancelResponse, CancelResponse);
			}

			if (m_FieldHandles.DefaultResponse == 0)
			{
				m_FieldHandles.DefaultResponse = e.Manager.CreateFieldHandle("DefaultResponse");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.DefaultResponse))
			{
			e.Set(m_FieldHandles.DefaultResponse, DefaultResponse);
			}

			if (m_FieldHandles.DialogState == 0)
			{
				m_FieldHandles.DialogState = e.Manager.CreateFieldHandle("DialogState");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.DialogState))
			{
			e.Set(m_FieldHandles.DialogState, DialogState.Value);
			}

			if (m_FieldHandles.DialogState_Id == 0)
			{
				m_FieldHandles.DialogState_Id = e.Manager.CreateFieldHandle(e.ToPath("DialogState", "Id"));
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.DialogState_Id))
			{
			e.Set(m_FieldHandles.DialogState_Id, DialogState.Id);
			}
			if (DialogState.TransitionTime != null)
			{
			if (m_FieldHandles.DialogState_TransitionTime == 0)
			{
				m_FieldHandles.DialogState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("DialogState", "TransitionTime"));
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.DialogState_TransitionTime))
			{
			e.Set(m_FieldHandles.DialogState_TransitionTime, DialogState.TransitionTime.Value);
			}
			}

			if (m_FieldHandles.LastResponse == 0)
			{
				m_FieldHandles.LastResponse = e.Manager.CreateFieldHandle("LastResponse");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.LastResponse))
			{
			e.Set(m_FieldHandles.LastResponse, LastResponse);
			}

			if (m_FieldHandles.OkResponse == 0)
			{
				m_FieldHandles.OkResponse = e.Manager.CreateFieldHandle("OkResponse");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.OkResponse))
			{
			e.Set(m_FieldHandles.OkResponse, OkResponse);
			}

			if (m_FieldHandles.Prompt == 0)
			{
				m_FieldHandles.Prompt = e.Manager.CreateFieldHandle("Prompt");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.Prompt))
			{
			e.Set(m_FieldHandles.Prompt, Prompt);
			}

			if (m_FieldHandles.ResponseOptionSet == 0)
			{
				m_FieldHandles.ResponseOptionSet = e.Manager.CreateFieldHandle("ResponseOptionSet");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.ResponseOptionSet))
			{
				e.Set(m_FieldHandles.ResponseOptionSet, new Variant(ResponseOptionSet));
			}
		}

		/// <remarks />
		public override CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
		{
			return new CallMethodEventHandler(DispatchMethod);
		}

		/// <remarks />
		public override StatusCode DispatchMethod(
			RequestContext context,
			MethodHandle methodHandle,
			IList<Variant> inputArguments,
			List<StatusCode> inputArgumentResults,
			List<Variant> outputArguments)
		{           
			IDialogConditionMethods handler = ConditionMethods as IDialogConditionMethods;

			if (handler == null)
			{
				handler = this as IDialogConditionMethods;
			}

			if (handler == null)
			{
				return StatusCodes.BadUserAccessDenied;
			}

			if (methodHandle.MethodDeclarationId.Equals(new ExpandedNodeId(9069, Namespaces.OpcUa).ToNodeId(context.NamespaceUris)))
			{
				StatusCode status = handler.Respond(
					context,
					this,
					inputArguments[0].ToInt32());

				return status;
			}

			return base.DispatchMethod(
				context,
				methodHandle,
			    inputArguments,
			    inputArgumentResults,
				outputArguments);
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
			public int CancelResponse = 0;
			public int DefaultResponse = 0;
			public int DialogState = 0;
			public int DialogState_Id = 0;
			public int DialogState_TransitionTime = 0;
			public int LastResponse = 0;
			public int OkResponse = 0;
			public int Prompt = 0;
			public int ResponseOptionSet = 0;
		}
		#endregion
	}
	#endif
	#endregion

	#region EventQueueOverflowEvent Class
	#if (!OPCUA_EXCLUDE_EventQueueOverflowEvent)

	/// <summary>
	/// An instance declaration for a EventQueueOverflowEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 3035u, NamespaceUri = Namespaces.OpcUa)]
	public class EventQueueOverflowEventModel : BaseEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public EventQueueOverflowEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public EventQueueOverflowEventModel(EventQueueOverflowEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region ProgressEventModel Class
	#if (!OPCUA_EXCLUDE_ProgressEventModel)

	/// <summary>
	/// An instance declaration for a ProgressEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 11436u, NamespaceUri = Namespaces.OpcUa)]
	public class ProgressEventModel : BaseEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public ProgressEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public ProgressEventModel(ProgressEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;

			if (template != null)
			{
				Context = template.Context;
				Progress = template.Progress;

			}
		}
		#endregion
		
		#region Public Properties

		/// <summary cref="Opc.Ua.IType.Context" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public object Context { get; set; }

		/// <summary cref="Opc.Ua.IType.Progress" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public ushort Progress { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			if (m_FieldHandles.Context == 0)
			{
				m_FieldHandles.Context = e.Manager.CreateFieldHandle("Context");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.Context))
			{
			e.Set(m_FieldHandles.Context, new Variant(Context));
			}

			if (m_FieldHandles.Progress == 0)
			{
				m_FieldHandles.Progress = e.Manager.CreateFieldHandle("Progress");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.Progress))
			{
			e.Set(m_FieldHandles.Progress, Progress);
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
			public int Context = 0;
			public int Progress = 0;
		}
		#endregion
	}
	#endif
	#endregion

	#region SystemEventModel Class
	#if (!OPCUA_EXCLUDE_SystemEventModel)

	/// <summary>
	/// An instance declaration for a SystemEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 2130u, NamespaceUri = Namespaces.OpcUa)]
	public class SystemEventModel : BaseEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public SystemEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public SystemEventModel(SystemEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region DeviceFailureEventModel Class
	#if (!OPCUA_EXCLUDE_DeviceFailureEventModel)

	/// <summary>
	/// An instance declaration for a DeviceFailureEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 2131u, NamespaceUri = Namespaces.OpcUa)]
	public class DeviceFailureEventModel : SystemEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public DeviceFailureEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public DeviceFailureEventModel(DeviceFailureEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region RefreshEndEventModel Class
	#if (!OPCUA_EXCLUDE_RefreshEndEventModel)

	/// <summary>
	/// An instance declaration for a RefreshEndEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 2788u, NamespaceUri = Namespaces.OpcUa)]
	public class RefreshEndEventModel : SystemEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public RefreshEndEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public RefreshEndEventModel(RefreshEndEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region RefreshRequiredEventModel Class
	#if (!OPCUA_EXCLUDE_RefreshRequiredEventModel)

	/// <summary>
	/// An instance declaration for a RefreshRequiredEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 2789u, NamespaceUri = Namespaces.OpcUa)]
	public class RefreshRequiredEventModel : SystemEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public RefreshRequiredEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public RefreshRequiredEventModel(RefreshRequiredEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region RefreshStartEventModel Class
	#if (!OPCUA_EXCLUDE_RefreshStartEventModel)

	/// <summary>
	/// An instance declaration for a RefreshStartEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 2787u, NamespaceUri = Namespaces.OpcUa)]
	public class RefreshStartEventModel : SystemEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public RefreshStartEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public RefreshStartEventModel(RefreshStartEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
		}
		#endregion
	}
	#endif
	#endregion

	#region SystemStatusChangeEventModel Class
	#if (!OPCUA_EXCLUDE_SystemStatusChangeEventModel)

	/// <summary>
	/// An instance declaration for a SystemStatusChangeEventType object.
	/// </summary>
	[UaTypeDefinition(NodeId = 11446u, NamespaceUri = Namespaces.OpcUa)]
	public class SystemStatusChangeEventModel : SystemEventModel 
	{
		#region Constructors
		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		public SystemStatusChangeEventModel()
		:
			this(null)
		{
		}

		/// <summary>
		/// Initializes the object with its default attribute values.
		/// </summary>
		/// <param name="template">An initialization templete to use when constructing the object.</param>
		public SystemStatusChangeEventModel(SystemStatusChangeEventModel template)
		:
			base(template)
		{
			m_FieldHandles = (template != null) ? template.m_FieldHandles : null;

			if (template != null)
			{
				SystemState = template.SystemState;

			}
		}
		#endregion
		
		#region Public Properties

		/// <summary cref="Opc.Ua.IType.SystemState" />
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public ServerState SystemState { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Stores the instance declarations as event fields.
		/// </summary>
		/// <param name="e">The event to update.</param>
		public override void UpdateEvent(GenericEvent e)
		{
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			if (m_FieldHandles.SystemState == 0)
			{
				m_FieldHandles.SystemState = e.Manager.CreateFieldHandle("SystemState");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.SystemState))
			{
			e.Set(m_FieldHandles.SystemState, (int)SystemState);
			}
		}
		#endregion

		#region Private Fields
		private FieldHandle m_FieldHandles;

		private class FieldHandle
		{
			public int SystemState = 0;
		}
		#endregion
	}
	#endif
	#endregion
}
