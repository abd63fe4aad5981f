using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the StateType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2307u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class StateModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public StateModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public StateModel(StateModel template) : base(template)
		{
			// Without a template StateNumber stays 0.
			if (template != null)
			{
				StateNumber = template.StateNumber;
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the StateNumber Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public uint StateNumber
		{
			get; set;
		}
		#endregion
	}
}
