#region Using Directives
using System;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region TransparentRedundancyModel Class
	/// <seealso cref="ObjectTypes.TransparentRedundancyType"/>
	/// <seealso cref="TransparentRedundancyState"/>
	/// <seealso cref="TransparentRedundancyNode"/>
	/// <summary>
	/// A type that describes a redundant server.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.TransparentRedundancyType, NamespaceUri = Namespaces.OpcUa)]
	public class TransparentRedundancyModel : ServerRedundancyModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="TransparentRedundancyModel"/> class.
		/// </summary>
		public TransparentRedundancyModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="TransparentRedundancyModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public TransparentRedundancyModel(TransparentRedundancyModel template)
		: base (template)
		{
			// The base constructor has already copied RedundancySupport before this point.
			if (template == null)
			{
				return;
			}

			// copy properties.
			this.CurrentServerId = (string)template.CurrentServerId?.Clone();
			// The shallow clone shares the RedundantServerDataType elements with the template.
			this.RedundantServerArray = (RedundantServerDataType[])template.RedundantServerArray?.Clone();
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A unique identifier for the server instance in the redundancy set.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public String CurrentServerId { get; set; }

		/// <summary>
		/// The list of RedundantServerDataType values for each server in the redundant set.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public RedundantServerDataType[] RedundantServerArray { get; set; }
		#endregion
	}
	#endregion
}
