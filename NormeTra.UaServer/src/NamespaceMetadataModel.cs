#region Using Directives
using System;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region NamespaceMetadataModel Class
	/// <seealso cref="ObjectTypes.NamespaceMetadataType"/>
	/// <seealso cref="NamespaceMetadataState"/>
	/// <seealso cref="NamespaceMetadataNode"/>
	/// <summary>
	/// The type of the namespaceMetadata Object
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.NamespaceMetadataType, NamespaceUri = Namespaces.OpcUa)]
	public class NamespaceMetadataModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="NamespaceMetadataModel"/> class.
		/// </summary>
		public NamespaceMetadataModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="NamespaceMetadataModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public NamespaceMetadataModel(NamespaceMetadataModel template)
		: base (template)
		{
			// A null template leaves every property at its default, including a null
			// NamespaceFile, since no child here is created as mandatory.
			if (template == null)
			{
				return;
			}

			// copy properties.
			this.IsNamespaceSubset = template.IsNamespaceSubset;

			// defines if the non mandatory node shall be copied.
			bool copyNamespaceFile = false;

			// NamespaceFile is optional; it is copied only when the template has one, so a missing
			// file stays null instead of becoming an empty model.
			if (template.NamespaceFile != null)
			{
				copyNamespaceFile = true;
			}

			if (copyNamespaceFile)
			{
				this.NamespaceFile = new AddressSpaceFileModel(template.NamespaceFile);
			}

			// DateTime is a value type, so assignment copies it.
			this.NamespacePublicationDate = template.NamespacePublicationDate;
			// The null-conditional clone keeps a null value null instead of throwing.
			this.NamespaceUri = (string)template.NamespaceUri?.Clone();
			this.NamespaceVersion = (string)template.NamespaceVersion?.Clone();
			// Array Clone is shallow: the new array is separate, so resizing or replacing elements
			// in one instance does not affect the template.
			this.StaticNodeIdIdentifierTypes = (IdType[])template.StaticNodeIdIdentifierTypes?.Clone();
			this.StaticNumericNodeIdRange = (string[])template.StaticNumericNodeIdRange?.Clone();
			this.StaticStringNodeIdPattern = (string[])template.StaticStringNodeIdPattern?.Clone();
		}
		#endregion

		#region Public Properties
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool IsNamespaceSubset { get; set; }

		/// <summary>
		/// The address space export of the described namespace
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public AddressSpaceFileModel NamespaceFile { get; set; }

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public DateTime NamespacePublicationDate { get; set; }

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string NamespaceUri { get; set; }

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string NamespaceVersion { get; set; }

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public IdType[] StaticNodeIdIdentifierTypes { get; set; }

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string[] StaticNumericNodeIdRange { get; set; }

		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string[] StaticStringNodeIdPattern { get; set; }
		#endregion
	}
	#endregion
}
