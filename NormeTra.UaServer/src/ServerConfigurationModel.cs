#region Using Directives
using System;
using System.Collections.Generic;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region ServerConfigurationModel Class
	/// <seealso cref="ObjectTypes.ServerConfigurationType"/>
	/// <seealso cref="ServerConfigurationState"/>
	/// <seealso cref="ServerConfigurationNode"/>
	/// <summary>
	/// The type definiton for the ServerConfiguration Object.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.ServerConfigurationType, NamespaceUri = Namespaces.OpcUa)]
	public class ServerConfigurationModel : BaseObjectModel, IMethodDispatcher
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="ServerConfigurationModel"/> class.
		/// </summary>
		public ServerConfigurationModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="ServerConfigurationModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public ServerConfigurationModel(ServerConfigurationModel template)
		: base (template)
		{
			// Without a template only the mandatory CertificateGroups folder is created.
			if (template == null)
			{
				// create mandatory child nodes.
				this.CertificateGroups = new CertificateGroupFolderModel();
				return;
			}

			// copy properties.
			this.CertificateGroups = new CertificateGroupFolderModel(template.CertificateGroups);
			this.MaxTrustListSize = template.MaxTrustListSize;
			this.MulticastDnsEnabled = template.MulticastDnsEnabled;
			// Arrays are shallow-cloned, and null stays null.
			this.ServerCapabilities = (string[])template.ServerCapabilities?.Clone();
			this.SupportedPrivateKeyFormats = (string[])template.SupportedPrivateKeyFormats?.Clone();
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// A folder that contains a node for each CertificateGroup.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public CertificateGroupFolderModel CertificateGroups { get; set; }

		/// <summary>
		/// The maximum size for a trust list.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public UInt32 MaxTrustListSize { get; set; }

		/// <summary>
		/// Whether Multicast DNS is enabled.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool MulticastDnsEnabled { get; set; }

		/// <summary>
		/// A list of optional capabilities provided by the server.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string[] ServerCapabilities { get; set; }

		/// <summary>
		/// The supported private key formats.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public string[] SupportedPrivateKeyFormats { get; set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Returns the method call dispatcher of the object.
		/// </summary>
		public virtual CallMethodEventHandler GetMethodDispatcher(RequestContext context, NodeId objectId, NodeId methodId)
		{
			// Every object and method id gets the same dispatcher, which picks the method by its
			// declaration id.
			return DispatchMethod;
		}

		/// <summary>
		/// Dispatches method calls.
		/// </summary>
		public virtual StatusCode DispatchMethod(
			RequestContext context,
			MethodHandle methodHandle,
			IList<Variant> inputArguments,
			List<StatusCode> inputArgumentResults,
			List<Variant> outputArguments)
		{
			// An explicitly assigned handler takes priority; if none is set, the model itself
			// serves when a subclass implements IServerConfigurationMethods.
			IServerConfigurationMethods callback = this.ServerConfigurationMethods;

			if (callback == null)
			{
				callback = this as IServerConfigurationMethods;
			}

			if (callback == null)
			{
				// With no handler at all, every call is refused with BadUserAccessDenied, before
				// the method id is even checked.
				return StatusCodes.BadUserAccessDenied;
			}

			// Each standard method id is resolved against the request's namespace table, so the
			// comparison holds whatever index the server assigned to the OPC UA namespace.
			if (methodHandle.MethodDeclarationId.Equals((new ExpandedNodeId(Methods.ServerConfigurationType_ApplyChanges, Namespaces.OpcUa)).ToNodeId(context.NamespaceUris)))
			{
				StatusCode error = callback.ApplyChanges(context, this);
				error.IsGood();
				return error;
			}

			if (methodHandle.MethodDeclarationId.Equals((new ExpandedNodeId(Methods.ServerConfigurationType_CreateSigningRequest, Namespaces.OpcUa)).ToNodeId(context.NamespaceUris)))
			{
				byte[] certificateSigningRequest = null;
				// The input arguments are read by fixed position in the method's declared order; a
				// null subject name is passed on as null rather than as a string.
				StatusCode error = callback.CreateSigningRequest(
					context,
					this,
					inputArguments[0].ToNodeId(),
					inputArguments[1].ToNodeId(),
					(inputArguments[2].IsNull)?(null):(inputArguments[2].ToString()),
					inputArguments[3].ToBoolean(),
					inputArguments[4].ToByteString(),
					out certificateSigningRequest);

				// Output is written only on success, so a failed call leaves outputArguments
				// untouched.
				if (error.IsGood())
				{
					outputArguments[0] = new Variant(certificateSigningRequest);
				}

				return error;
			}

			if (methodHandle.MethodDeclarationId.Equals((new ExpandedNodeId(Methods.ServerConfigurationType_GetRejectedList, Namespaces.OpcUa)).ToNodeId(context.NamespaceUris)))
			{
				byte[][] certificates = null;
				StatusCode error = callback.GetRejectedList(
					context,
					this,
					out certificates);

				if (error.IsGood())
				{
					outputArguments[0] = new Variant(certificates);
				}

				return error;
			}

			if (methodHandle.MethodDeclarationId.Equals((new ExpandedNodeId(Methods.ServerConfigurationType_UpdateCertificate, Namespaces.OpcUa)).ToNodeId(context.NamespaceUris)))
			{
				Boolean applyChangesRequired = false;
				// The certificate arguments are read by fixed position, with a null private key
				// format passed through as null.
				StatusCode error = callback.UpdateCertificate(
					context,
					this,
					inputArguments[0].ToNodeId(),
					inputArguments[1].ToNodeId(),
					inputArguments[2].ToByteString(),
					inputArguments[3].ToByteStringArray(),
					(inputArguments[4].IsNull)?(null):(inputArguments[4].ToString()),
					inputArguments[5].ToByteString(),
					out applyChangesRequired);

				if (error.IsGood())
				{
					outputArguments[0] = new Variant(applyChangesRequired);
				}

				return error;
			}

			// A method id that matches none of the four declarations is answered with
			// BadMethodInvalid.
			return StatusCodes.BadMethodInvalid;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// An implementation of the methods associated with the object type.
		/// </summary>
		public IServerConfigurationMethods ServerConfigurationMethods {get; set;}
		#endregion
	}
	#endregion
}
