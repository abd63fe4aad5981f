#region Using Directives
using NormeTra.UaBase;
#endregion

namespace NormeTra.UaServer
{
	#region HistoryServerCapabilitiesModel Class
	/// <summary>
	/// A type that describes the capabilities and limits of the history server.
	/// </summary>
	[UaTypeDefinition(NodeId = ObjectTypes.HistoryServerCapabilitiesType, NamespaceUri = Namespaces.OpcUa)]
	public class HistoryServerCapabilitiesModel : BaseObjectModel
	{
		#region Public Constructors
		/// <summary>
		/// Constructs a new instance of the <see cref="HistoryServerCapabilitiesModel"/> class.
		/// </summary>
		public HistoryServerCapabilitiesModel()
		: this(null)
		{}

		/// <summary>
		/// Constructs a new instance of the <see cref="HistoryServerCapabilitiesModel"/> class optionally initialized with a template.
		/// </summary>
		/// <param name="template">The model used to create the new instance (may be null).</param>
		public HistoryServerCapabilitiesModel(HistoryServerCapabilitiesModel template)
		: base (template)
		{
			// A null template builds a fresh instance: only the mandatory AggregateFunctions
			// folder is created and every flag and limit keeps its default of false or zero.
			if (template == null)
			{
				// create mandatory child nodes.
				this.AggregateFunctions = new FolderModel();
				// Returning here skips the copy below, which would otherwise dereference the null
				// template.
				return;
			}

			// copy properties.
			this.AccessHistoryDataCapability = template.AccessHistoryDataCapability;
			// Booleans and unsigned counts are value types, so plain assignment already gives an
			// independent copy.
			this.AccessHistoryEventsCapability = template.AccessHistoryEventsCapability;
			// The folder is rebuilt from the template's folder rather than shared, so changes to
			// one instance's folder do not reach the other.
			this.AggregateFunctions = new FolderModel(template.AggregateFunctions);
			this.DeleteAtTimeCapability = template.DeleteAtTimeCapability;
			this.DeleteEventCapability = template.DeleteEventCapability;
			this.DeleteRawCapability = template.DeleteRawCapability;
			this.InsertAnnotationCapability = template.InsertAnnotationCapability;
			this.InsertDataCapability = template.InsertDataCapability;
			this.InsertEventCapability = template.InsertEventCapability;
			// Zero is copied as is; these counts have no separate "not set" state, unlike the
			// nullable limits in OperationLimitsModel.
			this.MaxReturnDataValues = template.MaxReturnDataValues;
			this.MaxReturnEventValues = template.MaxReturnEventValues;
			this.ReplaceDataCapability = template.ReplaceDataCapability;
			this.ReplaceEventCapability = template.ReplaceEventCapability;
			this.UpdateDataCapability = template.UpdateDataCapability;
			this.UpdateEventCapability = template.UpdateEventCapability;
		}
		#endregion

		#region Public Properties
		/// <summary>
		/// Whether the server supports the OPC UA history service Read (HistoryReadDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool AccessHistoryDataCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service ReadEvent (HistoryEventDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool AccessHistoryEventsCapability { get; set; }

		/// <summary>
		/// A folder used to organize the list of functions that the server supports.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public FolderModel AggregateFunctions { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service DeleteAtTime (HistoryUpdateActions).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool DeleteAtTimeCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service DeleteEvent (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool DeleteEventCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service DeleteRaw (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool DeleteRawCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service InsertAnnotation (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool InsertAnnotationCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service InsertData (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool InsertDataCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service InsertEvent (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool InsertEventCapability { get; set; }

		/// <summary>
		/// The maximum number of data value objects the server will return in a single history read operation.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public uint MaxReturnDataValues { get; set; }

		/// <summary>
		/// The maximum number of events the server will return in a single history read operation.
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public uint MaxReturnEventValues { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service ReplaceData (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool ReplaceDataCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service ReplaceEvent (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool ReplaceEventCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service UpdateData (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool UpdateDataCapability { get; set; }

		/// <summary>
		/// Whether the server supports the OPC UA history service UpdateEvent (HistoryUpdateDetails).
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public bool UpdateEventCapability { get; set; }
		#endregion
	}
	#endregion
}
