#region Using Directives
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region FiniteStateMachineModel Class
	/// <summary>
	/// The type definition for a finite state machine.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.FiniteStateMachineType, NamespaceUri = Namespaces.OpcUa)]
	public class FiniteStateMachineModel : StateMachineModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="FiniteStateMachineModel"/> class.
		/// </summary>
		public FiniteStateMachineModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="FiniteStateMachineModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public FiniteStateMachineModel(FiniteStateMachineModel template)
		: base (template)
		{
			// The base constructor has already set StateVariableModel children; they are replaced
			// here by the finite variants so that the cast in the CurrentState getter succeeds.
			if (template == null)
			{
				// create mandatory child nodes.
				this.CurrentState = new FiniteStateVariableModel();
				return;
			}

			// copy properties.
			this.CurrentState = new FiniteStateVariableModel(template.CurrentState);

			// defines if the non mandatory node shall be copied.
			bool copyLastTransition = false;

			// The base constructor may already have set a plain TransitionVariableModel; it is
			// overwritten here by the finite variant.
			if (template.LastTransition != null)
			{
				copyLastTransition = true;
			}

			if (copyLastTransition)
			{
				this.LastTransition = new FiniteTransitionVariableModel(template.LastTransition);
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// The current state value.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new FiniteStateVariableModel CurrentState
		{
			// This cast throws if the base property holds a plain StateVariableModel, for example
			// one assigned through a StateMachineModel reference.
			get {return (FiniteStateVariableModel)base.CurrentState;}
			set {base.CurrentState = value;}
		}

		/// <summary>
		/// The last transition that occurred within the state machine.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public new FiniteTransitionVariableModel LastTransition
		{
			// This getter throws in the same way if the stored transition is not a
			// FiniteTransitionVariableModel.
			get {return (FiniteTransitionVariableModel)base.LastTransition;}
			set {base.LastTransition = value;}
		}
		#endregion
	}
	#endregion
}
