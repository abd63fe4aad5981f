#region Using Directives
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region ExclusiveLimitStateMachineModel Class
	/// <seealso cref="ObjectTypes.ExclusiveLimitStateMachineType"/>
	/// <seealso cref="ExclusiveLimitStateMachineState"/>
	/// <seealso cref="ExclusiveLimitStateMachineNode"/>
	/// <summary>
	/// The type definition for an exclusive limit state machine.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.ExclusiveLimitStateMachineType, NamespaceUri = Namespaces.OpcUa)]
	public class ExclusiveLimitStateMachineModel : FiniteStateMachineModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="ExclusiveLimitStateMachineModel"/> class.
		/// </summary>
		public ExclusiveLimitStateMachineModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="ExclusiveLimitStateMachineModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public ExclusiveLimitStateMachineModel(ExclusiveLimitStateMachineModel template)
		: base (template)
		{
		}
		#endregion
	}
	#endregion
}
