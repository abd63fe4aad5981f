#region Using Directives
using System;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region ServerRedundancyModel Class
	/// <seealso cref="ObjectTypes.ServerRedundancyType"/>
	/// <seealso cref="ServerRedundancyState"/>
	/// <seealso cref="ServerRedundancyNode"/>
	/// <summary>
	/// The type for the ServerRedundancy Object.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.ServerRedundancyType, NamespaceUri = Namespaces.OpcUa)]
	public class ServerRedundancyModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="ServerRedundancyModel"/> class.
		/// </summary>
		public ServerRedundancyModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="ServerRedundancyModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public ServerRedundancyModel(ServerRedundancyModel template)
		: base (template)
		{
			// With no template RedundancySupport keeps the enum default.
			if (template == null)
			{
				return;
			}

			// copy properties.
			this.RedundancySupport = template.RedundancySupport;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Describes the type of redundancy that the server supports.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public RedundancySupport RedundancySupport { get; set; }
		#endregion
	}
	#endregion
}
