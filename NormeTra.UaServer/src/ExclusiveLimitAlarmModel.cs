/*
 * Extends the alarm with a limit state machine in which one of HighHigh, High, Low and LowLow, or
 * none, is current. SetLimit moves to a new limit state and names a transition only between the
 * adjacent pairs LowLow and Low, and High and HighHigh. It also drives activation: entering a
 * limit activates the alarm and clearing the limit deactivates it, through the inherited Activate,
 * which refreshes the display names. The display-name overrides show the limit state name when one
 * is set and otherwise defer to the base logic, and UpdateEvent adds the limit state fields to the
 * event.
 */
using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
	[UaTypeDefinition(NodeId = ObjectTypes.ExclusiveLimitAlarmType, NamespaceUri = Namespaces.OpcUa)]
	public class ExclusiveLimitAlarmModel : LimitAlarmModel
	{
		#region Public Methods
		/// <summary>
		/// Returns BadNotSupported without a limit state machine and BadInvalidState when the
		/// requested state is already current. A null state clears the limit; any other state sets
		/// it and activates the alarm.
		/// </summary>
		public StatusCode SetLimit(RequestContext context, NodeId state)
		{
			if (LimitState == null)
			{
				return StatusCodes.BadNotSupported;
			}

			if (LimitState.CurrentState.Id == state)
			{
				return StatusCodes.BadInvalidState;
			}

			NewId();

			// Clearing wipes CurrentState. When LastTransition exists, its time is stamped and its
			// value and Id are wiped.
			if (NodeId.IsNull(state))
			{
				LimitState.CurrentState.Value     = null;
				LimitState.CurrentState.Id  = null;

				if (LimitState.LastTransition != null)
				{
					LimitState.LastTransition.TransitionTime = Time;
					LimitState.LastTransition.Value   = null;
					LimitState.LastTransition.Id = null;
				}

				// Activate(false) is called only when the alarm is active, because on an inactive
				// alarm it would return BadInvalidState without refreshing the display name. The
				// else branch does that refresh directly.
				if (ActiveState.Id)
				{
					Activate(context, false);
				}
				else
				{
					UpdateEnabledEffectiveDisplayName();
				}

				return StatusCode.Good;
			}

			// Only the moves Low to LowLow, HighHigh to High, High to HighHigh and LowLow to Low
			// get a named transition. For example, High to HighHigh records HighToHighHigh, while
			// Low to HighHigh or an entry from no limit clears LastTransition.
			if (LimitState.LastTransition != null)
			{
				if (state == ObjectIds.ExclusiveLimitStateMachineType_LowLow)
				{
					if (LimitState.CurrentState.Id == ObjectIds.ExclusiveLimitStateMachineType_Low)
					{
						LimitState.LastTransition.Value = "LowToLowLow";
						LimitState.LastTransition.Id = ObjectIds.ExclusiveLimitStateMachineType_LowToLowLow;
					}
					else
					{
						LimitState.LastTransition.Value     = null;
						LimitState.LastTransition.Id = null;
					}
				}
				else if (state == ObjectIds.ExclusiveLimitStateMachineType_HighHigh)
				{
					if (LimitState.CurrentState.Id == ObjectIds.ExclusiveLimitStateMachineType_High)
					{
						LimitState.LastTransition.Value = "HighToHighHigh";
						LimitState.LastTransition.Id = ObjectIds.ExclusiveLimitStateMachineType_HighToHighHigh;
					}
					else
					{
						LimitState.LastTransition.Value     = null;
						LimitState.LastTransition.Id = null;
					}
				}    
				else if (state == ObjectIds.ExclusiveLimitStateMachineType_High)
				{
					if (LimitState.CurrentState.Id == ObjectIds.ExclusiveLimitStateMachineType_HighHigh)
					{
						LimitState.LastTransition.Value = "HighHighToHigh";
						LimitState.LastTransition.Id = ObjectIds.ExclusiveLimitStateMachineType_HighHighToHigh;
					}
					else
					{
						LimitState.LastTransition.Value     = null;
						LimitState.LastTransition.Id = null;
					}
				}
				else if (state == ObjectIds.ExclusiveLimitStateMachineType_Low)
				{
					if (LimitState.CurrentState.Id == ObjectIds.ExclusiveLimitStateMachineType_LowLow)
					{
						LimitState.LastTransition.Value = "LowLowToLow";
						LimitState.LastTransition.Id = ObjectIds.ExclusiveLimitStateMachineType_LowLowToLow;
					}
					else
					{
						LimitState.LastTransition.Value     = null;
						LimitState.LastTransition.Id = null;
					}
				} 
			}

			// The identifier is cast to UInt32 and matched against the four limit states to set
			// the display text.
			switch ((UInt32)state.Identifier)
			{
				case Objects.ExclusiveLimitStateMachineType_HighHigh:
				{
					LimitState.CurrentState.Value = "HighHigh";
					break;
				}

				case Objects.ExclusiveLimitStateMachineType_High:
				{
					LimitState.CurrentState.Value = "High";
					break;
				}

				case Objects.ExclusiveLimitStateMachineType_Low:
				{
					LimitState.CurrentState.Value = "Low";
					break;
				}

				case Objects.ExclusiveLimitStateMachineType_LowLow:
				{
					LimitState.CurrentState.Value = "LowLow";
					break;
				}
			}

			// The Id is assigned after the transition logic above, because that logic compares
			// against the previous CurrentState.Id.
			LimitState.CurrentState.Id = state;

			if (LimitState.LastTransition != null)
			{
				LimitState.LastTransition.TransitionTime = Time;
			}

			// Mirrors the clearing branch: an inactive alarm is activated through Activate, which
			// also refreshes names, and an already active one is refreshed directly.
			if (!ActiveState.Id)
			{
				Activate(context, true);
			}
			else
			{
				UpdateEnabledEffectiveDisplayName();
			}

			return StatusCode.Good;
		}

		/// <summary>
		/// While a limit is current, its name replaces the base priority chain entirely. For
		/// example, a suppressed alarm in High shows "High", not "Suppressed".
		/// </summary>
		public override void UpdateEnabledEffectiveDisplayName()
		{
			if (LimitState != null && !NodeId.IsNull(LimitState.CurrentState.Id))
			{
				EnabledState.EffectiveTransitionTime = Time;
				EnabledState.EffectiveDisplayName    = LimitState.CurrentState.Value;
			}
			else
			{
				base.UpdateEnabledEffectiveDisplayName();
			}
		}

		/// <summary>
		/// The active effective name follows the current limit and is null when there is none. The
		/// time is stamped in both cases.
		/// </summary>
		public override void UpdateActiveEffectiveDisplayName()
		{
			ActiveState.EffectiveTransitionTime = Time;

			if (LimitState != null && !NodeId.IsNull(LimitState.CurrentState.Id))
			{
				ActiveState.EffectiveDisplayName    = LimitState.CurrentState.Value;
			}
			else
			{
				ActiveState.EffectiveDisplayName = null;
			}
		}
		#endregion

		#region Constructors
		public ExclusiveLimitAlarmModel() : this(null)
		{
		}

		/// <summary>
		/// The base constructor already copies ActiveState from the template; it is copied again
		/// here, and LimitState is copied or created fresh. LimitState is therefore set by both
		/// constructors, which UpdateEvent relies on.
		/// </summary>
		public ExclusiveLimitAlarmModel(ExclusiveLimitAlarmModel template) : base(template)
		{
			// Shares the template's handle cache, which is separate from the base class's private
			// cache of the same type name.
			m_FieldHandles = template != null ? template.m_FieldHandles : null;

			if (template == null)
			{
				ActiveState = new TwoStateVariableModel();
				LimitState  = new ExclusiveLimitStateMachineModel();
				return;
			}

			ActiveState = new TwoStateVariableModel(template.ActiveState);
			LimitState  = new ExclusiveLimitStateMachineModel(template.LimitState);
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Re-declares the inherited ActiveState with this type's instance-declaration attribute;
		/// the storage stays in the base class.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new TwoStateVariableModel ActiveState
		{
			get { return base.ActiveState; }
			set { base.ActiveState = value; }
		}

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public ExclusiveLimitStateMachineModel LimitState
		{
			get;
			set;
		}
		#endregion

		#region Private Declarations
		/// <summary>
		/// Handles for the limit-state fields only; the base class caches its own fields
		/// separately.
		/// </summary>
		private class FieldHandle
		{
			public Int32 LimitState_CurrentState;
			public Int32 LimitState_CurrentState_Id;
			public Int32 LimitState_LastTransition;
			public Int32 LimitState_LastTransition_Id;
			public Int32 LimitState_LastTransition_TransitionTime;
		}
		#endregion
	
		#region Private Fields
		private FieldHandle m_FieldHandles;
		#endregion
	
		#region IEncodeable Members
		// updates the contents of the event.
		public override void UpdateEvent(GenericEvent e)
		{
			// The base fills all alarm fields first; LimitState is then read without a null check,
			// relying on the constructors.
			base.UpdateEvent(e);

			if (m_FieldHandles == null)
			{
				m_FieldHandles = new FieldHandle();
			}

			if (m_FieldHandles.LimitState_CurrentState == 0)
			{
				m_FieldHandles.LimitState_CurrentState = e.Manager.CreateFieldHandle(e.ToPath("LimitState", "CurrentState"));
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.LimitState_CurrentState))
			{
				e.Set(m_FieldHandles.LimitState_CurrentState, LimitState.CurrentState.Value);
			}

			if (m_FieldHandles.LimitState_CurrentState_Id == 0)
			{
				m_FieldHandles.LimitState_CurrentState_Id = e.Manager.CreateFieldHandle(e.ToPath("LimitState", "CurrentState", "Id"));
			}

			if (e.Manager.IsSubscribed(m_FieldHandles.LimitState_CurrentState_Id))
			{
				e.Set(m_FieldHandles.LimitState_CurrentState_Id, LimitState.CurrentState.Id);
			}

			// Last-transition fields are sent only when the state machine has a LastTransition,
			// and its time only when that time has been set.
			if (LimitState.LastTransition != null)
			{
				if (m_FieldHandles.LimitState_LastTransition == 0)
				{
					m_FieldHandles.LimitState_LastTransition = e.Manager.CreateFieldHandle(e.ToPath("LimitState", "LastTransition"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LimitState_LastTransition))
				{
					e.Set(m_FieldHandles.LimitState_LastTransition, LimitState.LastTransition.Value);
				}

				if (m_FieldHandles.LimitState_LastTransition_Id == 0)
				{
					m_FieldHandles.LimitState_LastTransition_Id = e.Manager.CreateFieldHandle(e.ToPath("LimitState", "LastTransition", "Id"));
				}

				if (e.Manager.IsSubscribed(m_FieldHandles.LimitState_LastTransition_Id))
				{
					e.Set(m_FieldHandles.LimitState_LastTransition_Id, LimitState.LastTransition.Id);
				}

				if (LimitState.LastTransition.TransitionTime != null)
				{
					if (m_FieldHandles.LimitState_LastTransition_TransitionTime == 0)
					{
						m_FieldHandles.LimitState_LastTransition_TransitionTime = e.Manager.CreateFieldHandle(e.ToPath("LimitState", "LastTransition", "TransitionTime"));
					}

					if (e.Manager.IsSubscribed(m_FieldHandles.LimitState_LastTransition_TransitionTime))
					{
						e.Set(m_FieldHandles.LimitState_LastTransition_TransitionTime, (DateTime)LimitState.LastTransition.TransitionTime);
					}
				}
			}
		}
		#endregion
	}
}
