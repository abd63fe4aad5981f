/*
 * Models an alarm condition whose shelving, suppression and activation states change through
 * request methods and are then copied into events. Each state-changing method checks that the
 * needed sub-model exists and rejects a request that would change nothing. It then calls NewId,
 * rewrites the state's value, Id and transition time from Time, and calls
 * UpdateEnabledEffectiveDisplayName so EnabledState names the condition that currently matters
 * most. Deactivating a one-shot shelved alarm also unshelves it. UpdateEvent writes each
 * subscribed field into a GenericEvent and caches field handles in m_FieldHandles, which objects
 * built from a template share with it.
 */
using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
	[UaTypeDefinition(NodeId = ObjectTypes.AlarmConditionType, NamespaceUri = Namespaces.OpcUa)]
	public class AlarmConditionModel : AcknowledgeableConditionModel
	{
		#region Public Methods
		/// <summary>
		/// Returns BadNotSupported when there is no shelving state machine and
		/// BadConditionAlreadyShelved when it is already one-shot shelved. Otherwise it records the
		/// transition and moves CurrentState to OneShotShelved.
		/// </summary>
		public StatusCode OneShotShelve(RequestContext context)
		{
			if (ShelvingState == null)
			{
				return StatusCodes.BadNotSupported;
			}

			if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_OneShotShelved)
			{
				return StatusCodes.BadConditionAlreadyShelved;
			}

			// NewId runs only after both checks pass, so a rejected request leaves the condition
			// untouched.
			NewId();

			// Only the Unshelved and TimedShelved origins name a transition. From any other
			// current state, LastTransition keeps its old value and Id, but CurrentState and the
			// transition time still change.
			if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_Unshelved)
			{
				ShelvingState.LastTransition.Value   = "UnshelvedToOneShotShelved";
				ShelvingState.LastTransition.Id = ObjectIds.ShelvedStateMachineType_UnshelvedToOneShotShelved;
			}
			else if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_TimedShelved)
			{
				ShelvingState.LastTransition.Value   = "TimedShelvedToOneShotShelved";
				ShelvingState.LastTransition.Id = ObjectIds.ShelvedStateMachineType_TimedShelvedToOneShotShelved;
			}

			ShelvingState.CurrentState.Value   = "OneShotShelved";
			ShelvingState.CurrentState.Id = ObjectIds.ShelvedStateMachineType_OneShotShelved;

			ShelvingState.LastTransition.TransitionTime = Time;

			// Shelving sets SuppressedOrShelved to true whatever SuppressedState holds. Unshelve
			// is where the suppressed flag is taken into account again.
			SuppressedOrShelved = true;

			// Runs after CurrentState is updated because the display-name logic reads
			// ShelvingState.CurrentState.
			UpdateEnabledEffectiveDisplayName();

			return StatusCode.Good;
		}

		/// <summary>
		/// Same flow as OneShotShelve, targeting TimedShelved. It rejects only when the condition
		/// is already timed shelved, so a one-shot shelved condition can be switched to timed
		/// shelving.
		/// </summary>
		public StatusCode TimedShelve(RequestContext context, double shelvingTime)
		{
			if (ShelvingState == null)
			{
				return StatusCodes.BadNotSupported;
			}

			if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_TimedShelved)
			{
				return StatusCodes.BadConditionAlreadyShelved;
			}

			NewId();

			if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_Unshelved)
			{
				ShelvingState.LastTransition.Value   = "UnshelvedToTimedShelved";
				ShelvingState.LastTransition.Id = ObjectIds.ShelvedStateMachineType_UnshelvedToTimedShelved;
			}
			else if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_OneShotShelved)
			{
				ShelvingState.LastTransition.Value   = "OneShotShelvedToTimedShelved";
				ShelvingState.LastTransition.Id = ObjectIds.ShelvedStateMachineType_OneShotShelvedToTimedShelved;
			}

			ShelvingState.CurrentState.Value = "TimedShelved";
			ShelvingState.CurrentState.Id = ObjectIds.ShelvedStateMachineType_TimedShelved;

			ShelvingState.LastTransition.TransitionTime = Time;
			
			SuppressedOrShelved = true;

			UpdateEnabledEffectiveDisplayName();

			return StatusCode.Good;
		}

		/// <summary>
		/// Returns BadConditionNotShelved when already Unshelved. From TimedShelved or
		/// OneShotShelved it records the matching transition back to Unshelved.
		/// </summary>
		public StatusCode Unshelve(RequestContext context)
		{
			if (ShelvingState == null)
			{
				return StatusCodes.BadNotSupported;
			}

			if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_Unshelved)
			{
				return StatusCodes.BadConditionNotShelved;
			}

			NewId();

			if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_TimedShelved)
			{
				ShelvingState.LastTransition.Value   = "TimedShelvedToUnshelved";
				ShelvingState.LastTransition.Id = ObjectIds.ShelvedStateMachineType_TimedShelvedToUnshelved;
			}
			else if (ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_OneShotShelved)
			{
				ShelvingState.LastTransition.Value   = "OneShotShelvedToUnshelved";
				ShelvingState.LastTransition.Id = ObjectIds.ShelvedStateMachineType_OneShotShelvedToUnshelved;
			}

			ShelvingState.CurrentState.Value = "Unshelved";
			ShelvingState.CurrentState.Id = ObjectIds.ShelvedStateMachineType_Unshelved;

			ShelvingState.LastTransition.TransitionTime = Time;
			
			// Once shelving ends, the flag falls back to suppression alone. With SuppressedState
			// null the result is false; with SuppressedState.Id true it stays true.
			SuppressedOrShelved = SuppressedState != null && SuppressedState.Id;

			UpdateEnabledEffectiveDisplayName();

			return StatusCode.Good;
		}

		/// <summary>
		/// Returns BadInvalidState when the requested value equals the current one; for example,
		/// suppress=true on an already suppressed alarm. A real change updates the value text, Id
		/// and transition time, then the display name.
		/// </summary>
		public virtual StatusCode Suppress(RequestContext context, bool suppress)
		{
			if (SuppressedState == null)
			{
				return StatusCodes.BadNotSupported;
			}

			if (SuppressedState.Id == suppress)
			{
				return StatusCodes.BadInvalidState;
			}

			NewId();

			SuppressedState.Value          = suppress?"Suppressed":"Unsuppressed";
			SuppressedState.Id = suppress;
			SuppressedState.TransitionTime = Time;

			UpdateEnabledEffectiveDisplayName();
			
			return StatusCode.Good;
		}

		/// <summary>
		/// Returns BadInvalidState when ActiveState.Id already equals active. Otherwise it flips
		/// the state and stamps it with Time.
		/// </summary>
		public virtual StatusCode Activate(RequestContext context, bool active)
		{
			if (ActiveState == null)
			{
				return StatusCodes.BadNotSupported;
			}

			if (ActiveState.Id == active)
			{
				return StatusCodes.BadInvalidState;
			}

			NewId();

			ActiveState.Value          = active?"Active":"Inactive";
			ActiveState.Id = active;
			ActiveState.TransitionTime = Time;

			// Going inactive ends a one-shot shelve. Unshelve calls NewId again and refreshes the
			// display name itself, and its status result is discarded here.
			if (!active && ShelvingState != null && ShelvingState.CurrentState.Id == ObjectIds.ShelvedStateMachineType_OneShotShelved)
			{
				Unshelve(context);
			}

			// Refreshed after the optional Unshelve so the name reflects the final shelving state.
			UpdateEnabledEffectiveDisplayName();

			return StatusCode.Good;
		}

		/// <summary>
		/// Chooses EnabledState's effective name by priority: Suppressed, then any shelving state
		/// name, then Unacknowledged, then Unconfirmed, then ActiveState's value. For example, a
		/// suppressed and timed-shelved alarm shows "Suppressed", and an unshelved, acknowledged
		/// but unconfirmed one shows "Unconfirmed".
		/// </summary>
		public override void UpdateEnabledEffectiveDisplayName()
		{
			// The effective transition time is refreshed on every call, even when the chosen name
			// does not change.
			EnabledState.EffectiveTransitionTime = Time;

			if (SuppressedState != null && SuppressedState.Id)
			{
				EnabledState.EffectiveDisplayName = "Suppressed";
			}
			else if (ShelvingState != null && ShelvingState.CurrentState.Id != ObjectIds.ShelvedStateMachineType_Unshelved)
			{
				EnabledState.EffectiveDisplayName = ShelvingState.CurrentState.Value;
			}
			else if (AckedState != null && !AckedState.Id)
			{
				EnabledState.EffectiveDisplayName = "Unacknowledged";
			}
			else if (ConfirmedState != null && !ConfirmedState.Id)
			{
				EnabledState.EffectiveDisplayName = "Unconfirmed";
			}
			else
			{
				// ActiveState is read without a null check; both constructors assign it.
				EnabledState.EffectiveDisplayName = ActiveState.Value;
			}
		}

		/// <summary>
		/// Clears the active effective name and stamps the time. Derived classes override this to
		/// supply a name, and UpdateEvent omits the field while the name is empty.
		/// </summary>
		public virtual void UpdateActiveEffectiveDisplayName()
		{
			ActiveState.EffectiveTransitionTime = Time;
			ActiveState.EffectiveDisplayName    = null;
		}
		#endregion

		#region Constructors
		/// <summary>
		/// With no template, only fresh ActiveState and EnabledState are created. All optional
		/// parts stay unset, so the shelving and suppression methods return BadNotSupported.
		/// </summary>
		public AlarmConditionModel() : this(null)
		{
		}

		/// <summary>
		/// Copies a template. State variables and the shelving machine go through their own copy
		/// constructors, InputNode is cloned, and MaxTimeShelved and SuppressedOrShelved are copied
		/// as values.
		/// </summary>
		public AlarmConditionModel(AlarmConditionModel template) : base(template)
		{
			// FieldHandle is a class, so the copy and its template share one handle cache, and
			// handles created by either are seen by both.
			m_FieldHandles = template != null ? template.m_FieldHandles : null;

			if (template == null)
			{
				ActiveState          = new TwoStateVariableModel();
				EnabledState = new TwoStateVariableModel();
				return;
			}

			ActiveState          = new TwoStateVariableModel(template.ActiveState);
			EnabledState = new TwoStateVariableModel(template.EnabledState);
			// A null InputNode stays null; otherwise the Clone result is cast back to NodeId.
			InputNode            = template.InputNode == null ? null : template.InputNode.Clone() as NodeId;

			// Optional members are copied only when the template has them, so an absent feature
			// stays absent in the copy.
			if (template.MaxTimeShelved != null)
			{
				MaxTimeShelved = template.MaxTimeShelved;
			}

			if (template.ShelvingState != null)
			{
				ShelvingState = new ShelvedStateMachineModel(template.ShelvingState);
			}

			SuppressedOrShelved = template.SuppressedOrShelved;

			if (template.SuppressedState != null)
			{
				SuppressedState = new TwoStateVariableModel(template.SuppressedState);
			}
		}
		#endregion

		#region Public Properties
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel ActiveState
		{
			get;
			set;
		}

		/// <summary>
		/// Re-declares the inherited EnabledState with this type's instance-declaration attribute;
		/// the storage stays in the base class.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new TwoStateVariableModel EnabledState
		{
			get { return base.EnabledState; }
			set { base.EnabledState = value; }
		}

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NodeId InputNode
		{
			get;
			set;
		}

		/// <summary>
		/// Null means the alarm declares no maximum shelving time, and UpdateEvent then skips this
		/// field.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public double? MaxTimeShelved
		{
			get;
			set;
		}

		/// <summary>
		/// Null means shelving is unsupported: all three shelving methods return BadNotSupported,
		/// and UpdateEvent writes no shelving fields.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public ShelvedStateMachineModel ShelvingState
		{
			get;
			set;
		}

		/// <summary>
		/// Written by the shelving methods and recomputed on Unshelve. Suppress does not write it.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Boolean SuppressedOrShelved
		{
			get;
			set;
		}

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TwoStateVariableModel SuppressedState
		{
			get;
			set;
		}
		#endregion

		#region Private Declarations
		/// <summary>
		/// One cached event-field handle per reported field. A value of 0 means the handle has not
		/// been created yet.
		/// </summary>
		private class FieldHandle
		{
			public Int32 ActiveState;
			public Int32 ActiveState_EffectiveDisplayName;
			public Int32 ActiveState_EffectiveTransitionTime;
			public Int32 ActiveState_Id;
			public Int32 ActiveState_TransitionTime;
			public Int32 InputNode;
			public Int32 MaxTimeShelved;
			public Int32 ShelvingState_CurrentState;
			public Int32 ShelvingState_CurrentState_Id;
			public Int32 ShelvingState_LastTransition;
			public Int32 ShelvingState_LastTransition_Id;
			public Int32 ShelvingState_LastTransition_TransitionTime;
			public Int32 ShelvingState_UnshelveTime;
			public Int32 SuppressedOrShelved;
			public Int32 SuppressedState;
			public Int32 SuppressedState_Id;
			public Int32 SuppressedState_TransitionTime;
		}
		#endregion
	
		#region Private Fields
		private FieldHandle m_FieldHandles;
		#endregion
	
		#region IEncodeable Members
		// updates the contents of the event.
		public override void UpdateEvent(GenericEvent e)
		{
			// The base fields are filled first; this method then adds only the alarm-specific
			// ones.
			base.UpdateEvent(e);

			// The cache is created lazily; a model built from a template may already share a
			// populated one.
			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			// Each field follows the same pattern: create the handle on first use, then set the
			// value only when the event manager reports a subscription to that handle.
			if (m_FieldHandles.ActiveState == 0)
			{
				m_FieldHandles.ActiveState = e.Manager.CreateFieldHandle("ActiveState");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.ActiveState))
			{
				e.Set(m_FieldHandles.ActiveState, ActiveState.Value);
			}

			// The effective display name is sent only when it is non-empty, so after
			// UpdateActiveEffectiveDisplayName clears it, the field is left out.
			if (!LocalizedText.IsNullOrEmpty(ActiveState.EffectiveDisplayName))
			{
				if (m_FieldHandles.ActiveState_EffectiveDisplayName == 0)
				{
					m_FieldHandles.ActiveState_EffectiveDisplayName = e.Manager.CreateFieldHandle(e.ToPath("ActiveState", "EffectiveDisplayName"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ActiveState_EffectiveDisplayName))
				{
					e.Set(m_FieldHandles.ActiveState_EffectiveDisplayName, ActiveState.EffectiveDisplayName);
				}
			}

			// Nullable times are cast to DateTime only after the null check, and the field is
			// skipped when no time has been set.
			if (ActiveState.EffectiveTransitionTime != null)
			{
				if (m_FieldHandles.ActiveState_EffectiveTransitionTime == 0)
				{
					m_FieldHandles.ActiveState_EffectiveTransitionTime = e.Manager.CreateFieldHandle(e.ToPath("ActiveState", "EffectiveTransitionTime"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ActiveState_EffectiveTransitionTime))
				{
					e.Set(m_FieldHandles.ActiveState_EffectiveTransitionTime, (DateTime)ActiveState.EffectiveTransitionTime);
				}
			}

			if (m_FieldHandles.ActiveState_Id == 0)
			{
				m_FieldHandles.ActiveState_Id = e.Manager.CreateFieldHandle(e.ToPath("ActiveState", "Id"));
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.ActiveState_Id))
			{
				e.Set(m_FieldHandles.ActiveState_Id, ActiveState.Id);
			}

			if (ActiveState.TransitionTime != null)
			{
				if (m_FieldHandles.ActiveState_TransitionTime == 0)
				{
					m_FieldHandles.ActiveState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("ActiveState", "TransitionTime"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ActiveState_TransitionTime))
				{
					e.Set(m_FieldHandles.ActiveState_TransitionTime, (DateTime)ActiveState.TransitionTime);
				}
			}

			if (m_FieldHandles.InputNode == 0)
			{
				m_FieldHandles.InputNode = e.Manager.CreateFieldHandle("InputNode");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.InputNode))
			{
				e.Set(m_FieldHandles.InputNode, InputNode);
			}

			// MaxTimeShelved is unwrapped to Double only when present.
			if (MaxTimeShelved != null)
			{
				if (m_FieldHandles.MaxTimeShelved == 0)
				{
					m_FieldHandles.MaxTimeShelved = e.Manager.CreateFieldHandle("MaxTimeShelved");
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.MaxTimeShelved))
				{
					e.Set(m_FieldHandles.MaxTimeShelved, (Double)MaxTimeShelved);
				}
			}

			// All shelving fields depend on ShelvingState; LastTransition and its time add nested
			// null checks of their own.
			if (ShelvingState != null)
			{
				if (m_FieldHandles.ShelvingState_CurrentState == 0)
				{
					m_FieldHandles.ShelvingState_CurrentState = e.Manager.CreateFieldHandle(e.ToPath("ShelvingState", "CurrentState"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ShelvingState_CurrentState))
				{
					e.Set(m_FieldHandles.ShelvingState_CurrentState, ShelvingState.CurrentState.Value);
				}

				if (m_FieldHandles.ShelvingState_CurrentState_Id == 0)
				{
					m_FieldHandles.ShelvingState_CurrentState_Id = e.Manager.CreateFieldHandle(e.ToPath("ShelvingState", "CurrentState", "Id"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ShelvingState_CurrentState_Id))
				{
					e.Set(m_FieldHandles.ShelvingState_CurrentState_Id, ShelvingState.CurrentState.Id);
				}

				if (ShelvingState.LastTransition != null)
				{
					if (m_FieldHandles.ShelvingState_LastTransition == 0)
					{
						m_FieldHandles.ShelvingState_LastTransition = e.Manager.CreateFieldHandle(e.ToPath("ShelvingState", "LastTransition"));
					}

					if (e.Manager.IsSubscribed(m_FieldHandles.ShelvingState_LastTransition))
					{
						e.Set(m_FieldHandles.ShelvingState_LastTransition, ShelvingState.LastTransition.Value);
					}

					if (m_FieldHandles.ShelvingState_LastTransition_Id == 0)
					{
						m_FieldHandles.ShelvingState_LastTransition_Id = e.Manager.CreateFieldHandle(e.ToPath("ShelvingState", "LastTransition", "Id"));
					}

					if (e.Manager.IsSubscribed(m_FieldHandles.ShelvingState_LastTransition_Id))
					{
						e.Set(m_FieldHandles.ShelvingState_LastTransition_Id, ShelvingState.LastTransition.Id);
					}

					if (ShelvingState.LastTransition.TransitionTime != null)
					{
						if (m_FieldHandles.ShelvingState_LastTransition_TransitionTime == 0)
						{
							m_FieldHandles.ShelvingState_LastTransition_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("ShelvingState", "LastTransition", "TransitionTime"));
						}

						if (e.Manager.IsSubscribed(m_FieldHandles.ShelvingState_LastTransition_TransitionTime))
						{
							e.Set(m_FieldHandles.ShelvingState_LastTransition_TransitionTime, (DateTime)ShelvingState.LastTransition.TransitionTime);
						}
					}
				}

				// UnshelveTime is written whenever ShelvingState exists, without a null check on
				// the value.
				if (m_FieldHandles.ShelvingState_UnshelveTime == 0)
				{
					m_FieldHandles.ShelvingState_UnshelveTime = e.Manager.CreateFieldHandle(e.ToPath("ShelvingState", "UnshelveTime"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.ShelvingState_UnshelveTime))
				{
					e.Set(m_FieldHandles.ShelvingState_UnshelveTime, ShelvingState.UnshelveTime);
				}
			}

			// SuppressedOrShelved is a plain bool and is written whenever it is subscribed.
			if (m_FieldHandles.SuppressedOrShelved == 0)
			{
				m_FieldHandles.SuppressedOrShelved = e.Manager.CreateFieldHandle("SuppressedOrShelved");
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.SuppressedOrShelved))
			{
				e.Set(m_FieldHandles.SuppressedOrShelved, SuppressedOrShelved);
			}

			// Suppression fields are sent only when the alarm supports suppression.
			if (SuppressedState != null)
			{
				if (m_FieldHandles.SuppressedState == 0)
				{
					m_FieldHandles.SuppressedState = e.Manager.CreateFieldHandle("SuppressedState");
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.SuppressedState))
				{
					e.Set(m_FieldHandles.SuppressedState, SuppressedState.Value);
				}

				if (m_FieldHandles.SuppressedState_Id == 0)
				{
					m_FieldHandles.SuppressedState_Id = e.Manager.CreateFieldHandle(e.ToPath("SuppressedState", "Id"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.SuppressedState_Id))
				{
					e.Set(m_FieldHandles.SuppressedState_Id, SuppressedState.Id);
				}

				if (SuppressedState.TransitionTime != null)
				{
					if (m_FieldHandles.SuppressedState_TransitionTime == 0)
					{
						m_FieldHandles.SuppressedState_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("SuppressedState", "TransitionTime"));
					}

					if (e.Manager.IsSubscribed(m_FieldHandles.SuppressedState_TransitionTime))
					{
						e.Set(m_FieldHandles.SuppressedState_TransitionTime, (DateTime)SuppressedState.TransitionTime);
					}
				}
			}
		}
		#endregion
	}
}
