using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the TransitionType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2310u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class TransitionModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public TransitionModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public TransitionModel(TransitionModel template) : base(template)
		{
			// Without a template TransitionNumber stays 0.
			if (template != null)
			{
				TransitionNumber = template.TransitionNumber;
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A description for the TransitionNumber Variable.
		/// </summary>
		[UaInstanceDeclarationAttribute(
			NamespaceUri = "http://opcfoundation.org/UA/")]
		public uint TransitionNumber
		{
			get; set;
		}
		#endregion
	}
}
