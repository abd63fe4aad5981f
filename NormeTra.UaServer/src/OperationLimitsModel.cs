#region Using Directives
using System;
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region OperationLimitsModel Class
	/// <summary>
	/// A type that describes the operation limits for the server.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.OperationLimitsType, NamespaceUri = Namespaces.OpcUa)]
	public class OperationLimitsModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="OperationLimitsModel"/> class.
		/// </summary>
		public OperationLimitsModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="OperationLimitsModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public OperationLimitsModel(OperationLimitsModel template)
		: base (template)
		{
			// With no template every limit stays null, meaning the limit is left unset.
			if (template == null)
			{
				return;
			}

			// copy properties.
			if (template.MaxMonitoredItemsPerCall != null)
			{
				// Each limit is nullable; the null check keeps an unset limit unset, and a value
				// of zero is copied like any other value. Since the new instance already starts
				// null, skipping the assignment has the same effect as copying the null.
				this.MaxMonitoredItemsPerCall = template.MaxMonitoredItemsPerCall;
			}

			// The same rule applies to every limit below: a present value is copied and null is
			// left as is.
			if (template.MaxNodesPerBrowse != null)
			{
				this.MaxNodesPerBrowse = template.MaxNodesPerBrowse;
			}

			if (template.MaxNodesPerHistoryReadData != null)
			{
				this.MaxNodesPerHistoryReadData = template.MaxNodesPerHistoryReadData;
			}

			if (template.MaxNodesPerHistoryReadEvents != null)
			{
				this.MaxNodesPerHistoryReadEvents = template.MaxNodesPerHistoryReadEvents;
			}

			if (template.MaxNodesPerHistoryUpdateData != null)
			{
				this.MaxNodesPerHistoryUpdateData = template.MaxNodesPerHistoryUpdateData;
			}

			if (template.MaxNodesPerHistoryUpdateEvents != null)
			{
				this.MaxNodesPerHistoryUpdateEvents = template.MaxNodesPerHistoryUpdateEvents;
			}

			if (template.MaxNodesPerMethodCall != null)
			{
				this.MaxNodesPerMethodCall = template.MaxNodesPerMethodCall;
			}

			if (template.MaxNodesPerNodeManagement != null)
			{
				this.MaxNodesPerNodeManagement = template.MaxNodesPerNodeManagement;
			}

			if (template.MaxNodesPerRead != null)
			{
				this.MaxNodesPerRead = template.MaxNodesPerRead;
			}

			if (template.MaxNodesPerRegisterNodes != null)
			{
				this.MaxNodesPerRegisterNodes = template.MaxNodesPerRegisterNodes;
			}

			if (template.MaxNodesPerTranslateBrowsePathsToNodeIds != null)
			{
				this.MaxNodesPerTranslateBrowsePathsToNodeIds = template.MaxNodesPerTranslateBrowsePathsToNodeIds;
			}

			if (template.MaxNodesPerWrite != null)
			{
				this.MaxNodesPerWrite = template.MaxNodesPerWrite;
			}
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// The maximum number of monitored items that a client can submit in a single request.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxMonitoredItemsPerCall { get; set; }

		/// <summary>
		/// The maximum number of operations per browse service call.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerBrowse { get; set; }

		/// <summary>
		/// The maximum number of operations per history read service call for data.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerHistoryReadData { get; set; }

		/// <summary>
		/// The maximum number of operations per history read service call for events.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerHistoryReadEvents { get; set; }

		/// <summary>
		/// The maximum number of operations per history update service call for data.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerHistoryUpdateData { get; set; }

		/// <summary>
		/// The maximum number of operations per history update service call for events.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerHistoryUpdateEvents { get; set; }

		/// <summary>
		/// The maximum number of operations per method service call.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerMethodCall { get; set; }

		/// <summary>
		/// The maximum number of operations per node management service call.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerNodeManagement { get; set; }

		/// <summary>
		/// The maximum number of operations per read service call.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerRead { get; set; }

		/// <summary>
		/// The maximum number of operations per register nodes service call.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerRegisterNodes { get; set; }

		/// <summary>
		/// The maximum number of operations per translate browse paths to node ids service call.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerTranslateBrowsePathsToNodeIds { get; set; }

		/// <summary>
		/// The maximum number of operations per write service call.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public Nullable<uint> MaxNodesPerWrite { get; set; }
		#endregion
	}
	#endregion
}
