#region Using Directives
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region NonTransparentRedundancyModel Class
	/// <seealso cref="ObjectTypes.NonTransparentRedundancyType"/>
	/// <seealso cref="NonTransparentRedundancyState"/>
	/// <seealso cref="NonTransparentRedundancyNode"/>
	/// <summary>
	/// A node that describes a redundant server.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.NonTransparentRedundancyType, NamespaceUri = Namespaces.OpcUa)]
	public class NonTransparentRedundancyModel : ServerRedundancyModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="NonTransparentRedundancyModel"/> class.
		/// </summary>
		public NonTransparentRedundancyModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="NonTransparentRedundancyModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public NonTransparentRedundancyModel(NonTransparentRedundancyModel template)
		: base (template)
		{
			// The base constructor has already copied RedundancySupport; this class adds only its
			// own array.
			if (template == null)
			{
				return;
			}

			// copy properties.
			this.ServerUriArray = (string[])template.ServerUriArray?.Clone();
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// The URIs for the server that are part of the redundant set.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string[] ServerUriArray { get; set; }
		#endregion
	}
	#endregion
}
