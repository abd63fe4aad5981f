using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the InitialStateType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2309u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class InitialStateModel : StateModel
	{
		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public InitialStateModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public InitialStateModel(InitialStateModel template) : base(template)
		{
		}
		#endregion

		#region Public Properties
		#endregion
	}
}
