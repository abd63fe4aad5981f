using NormeTra.UaBase;
using NormeTra.UaServer;

namespace NormeTra.UaServer
{
	/// <summary>
	/// Represents the data for an instance of the VendorServerInfoType.
	/// </summary>
	[UaTypeDefinitionAttribute(
		NodeId = 2033u,
		NamespaceUri = "http://opcfoundation.org/UA/")]
	public class VendorServerInfoModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Initializes the instance with its default attribute values.
		/// </summary>
		public VendorServerInfoModel() : this(null)
		{
		}

		/// <summary>
		/// Initializes the instance with the default values from a template.
		/// </summary>
		/// <param name="template">The template.</param>
		public VendorServerInfoModel(VendorServerInfoModel template) : base(template)
		{
		}
		#endregion

		#region Public Properties
		#endregion
	}
}
