#region Using Directives
using System;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region ServerCapabilitiesModel Class
	/// <seealso cref="ObjectTypes.ServerCapabilitiesType"/>
	/// <seealso cref="ServerCapabilitiesState"/>
	/// <seealso cref="ServerCapabilitiesNode"/>
	/// <summary>
	/// The type definition that describes the ServerCapabilities object.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.ServerCapabilitiesType, NamespaceUri = Namespaces.OpcUa)]
	public class ServerCapabilitiesModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="ServerCapabilitiesModel"/> class.
		/// </summary>
		public ServerCapabilitiesModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="ServerCapabilitiesModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public ServerCapabilitiesModel(ServerCapabilitiesModel template)
		: base (template)
		{
			// Without a template both mandatory folders are created, so AggregateFunctions and
			// ModellingRules are never null after construction; all other members keep their
			// defaults.
			if (template == null)
			{
				// create mandatory child nodes.
				this.AggregateFunctions = new FolderModel();
				this.ModellingRules = new FolderModel();
				return;
			}

			// copy properties.
			this.AggregateFunctions = new FolderModel(template.AggregateFunctions);
			// The array is cloned shallowly, and a null source stays null.
			this.LocaleIdArray = (string[])template.LocaleIdArray?.Clone();

			// The nullable length limits are copied only when set, so an unset limit stays null.
			if (template.MaxArrayLength != null)
			{
				this.MaxArrayLength = template.MaxArrayLength;
			}

			// The continuation-point counts are UInt16 values and are always copied, including
			// zero.
			this.MaxBrowseContinuationPoints = template.MaxBrowseContinuationPoints;

			if (template.MaxByteStringLength != null)
			{
				this.MaxByteStringLength = template.MaxByteStringLength;
			}

			this.MaxHistoryContinuationPoints = template.MaxHistoryContinuationPoints;
			this.MaxQueryContinuationPoints = template.MaxQueryContinuationPoints;

			if (template.MaxStringLength != null)
			{
				this.MaxStringLength = template.MaxStringLength;
			}

			this.MinSupportedSampleRate = template.MinSupportedSampleRate;
			this.ModellingRules = new FolderModel(template.ModellingRules);

			// defines if the non mandatory node shall be copied.
			bool copyOperationLimits = false;

			// OperationLimits is optional and is deep-copied through its own template constructor
			// only when the template has it.
			if (template.OperationLimits != null)
			{
				copyOperationLimits = true;
			}

			if (copyOperationLimits)
			{
				this.OperationLimits = new OperationLimitsModel(template.OperationLimits);
			}

			this.ServerProfileArray = (string[])template.ServerProfileArray?.Clone();
			// The certificate array is cloned, but the shallow clone shares the element objects
			// with the template.
			this.SoftwareCertificates = (SignedSoftwareCertificate[])template.SoftwareCertificates?.Clone();
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A folder used to organize the list of aggregate functions that the server supports.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public FolderModel AggregateFunctions { get; set; }

		/// <summary>
		/// The LocaleIds that the server is capable of returning localized text in.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string[] LocaleIdArray { get; set; }

		/// <summary>
		/// The maximum length of an array that the Server supports.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxArrayLength { get; set; }

		/// <summary>
		/// The maximum number of continuation points for browse operations simultaneously handled by the server for a Session.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public UInt16 MaxBrowseContinuationPoints { get; set; }

		/// <summary>
		/// The maximum length of a byte string that the server supports.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxByteStringLength { get; set; }

		/// <summary>
		/// The maximum number of continuation points for history operations simultaneously handled by the server for a Session.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public UInt16 MaxHistoryContinuationPoints { get; set; }

		/// <summary>
		/// The maximum number of QueryNext continuation points per Session supported by a Server.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public UInt16 MaxQueryContinuationPoints { get; set; }

		/// <summary>
		/// The maximum length of a string that the server supports.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxStringLength { get; set; }

		/// <summary>
		/// The minimum supported sample rate supported by the server for MonitoredItems.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public double MinSupportedSampleRate { get; set; }

		/// <summary>
		/// A folder used to organize the list of ModellingRules that the server supports.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public FolderModel ModellingRules { get; set; }

		/// <summary>
		/// A type that describes the operation limits for the server.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public OperationLimitsModel OperationLimits { get; set; }

		/// <summary>
		/// The profiles supported by the server.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string[] ServerProfileArray { get; set; }

		/// <summary>
		/// The software certificates for the software used to generate the server's InstanceCertificate.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public SignedSoftwareCertificate[] SoftwareCertificates { get; set; }
		#endregion
	}
	#endregion
}
