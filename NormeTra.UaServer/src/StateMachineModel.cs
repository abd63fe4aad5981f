#region Using Directives
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region StateMachineModel Class
	/// <seealso cref="ObjectTypes.StateMachineType"/>
	/// <seealso cref="StateMachineState"/>
	/// <seealso cref="StateMachineNode"/>
	/// <summary>
	/// The type definition for a state machine.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.StateMachineType, NamespaceUri = Namespaces.OpcUa)]
	public class StateMachineModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="StateMachineModel"/> class.
		/// </summary>
		public StateMachineModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="StateMachineModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public StateMachineModel(StateMachineModel template)
		: base (template)
		{
			// CurrentState is mandatory and is created when there is no template; LastTransition
			// stays null.
			if (template == null)
			{
				// create mandatory child nodes.
				this.CurrentState = new StateVariableModel();
				return;
			}

			// copy properties.
			this.CurrentState = new StateVariableModel(template.CurrentState);

			// defines if the non mandatory node shall be copied.
			bool copyLastTransition = false;

			// LastTransition is optional and is copied only when the template has one.
			if (template.LastTransition != null)
			{
				copyLastTransition = true;
			}

			if (copyLastTransition)
			{
				this.LastTransition = new TransitionVariableModel(template.LastTransition);
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// The current state.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public StateVariableModel CurrentState { get; set; }

		/// <summary>
		/// The last transition that occurred within the state machine.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public TransitionVariableModel LastTransition { get; set; }
		#endregion
	}
	#endregion
}
