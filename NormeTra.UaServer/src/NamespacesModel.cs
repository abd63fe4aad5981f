#region Using Directives
using System;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region NamespacesModel Class
	/// <seealso cref="ObjectTypes.NamespacesType"/>
	/// <seealso cref="NamespacesState"/>
	/// <seealso cref="NamespacesNode"/>
	/// <summary>
	/// The type of the namespaces Object
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.NamespacesType, NamespaceUri = Namespaces.OpcUa)]
	public class NamespacesModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="NamespacesModel"/> class.
		/// </summary>
		public NamespacesModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="NamespacesModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public NamespacesModel(NamespacesModel template)
		: base (template)
		{
			// With no template the optional AddressSpaceFile stays null.
			if (template == null)
			{
				return;
			}

			// defines if the non mandatory node shall be copied.
			bool copyAddressSpaceFile = false;

			// AddressSpaceFile is optional and copied only when present, so a template without it
			// yields an instance without it.
			if (template.AddressSpaceFile != null)
			{
				copyAddressSpaceFile = true;
			}

			if (copyAddressSpaceFile)
			{
				// A new model is built from the template's file so the two instances do not share
				// one child object.
				this.AddressSpaceFile = new AddressSpaceFileModel(template.AddressSpaceFile);
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// The address space export of the described namespace
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public AddressSpaceFileModel AddressSpaceFile { get; set; }
		#endregion
	}
	#endregion
}
