#region Using Directives

using System;
using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer
{
	#region SamplingIntervalDiagnosticsArrayModel Class

	/// <summary>
	/// A class that declares a variable of type "SamplingIntervalDiagnosticsArrayType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2164, NamespaceUri = Namespaces.OpcUa)]
	public class SamplingIntervalDiagnosticsArrayModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public SamplingIntervalDiagnosticsArrayModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public SamplingIntervalDiagnosticsArrayModel(SamplingIntervalDiagnosticsArrayModel template)
			: base(template)
		{
		}
		#endregion

		#region Methods

		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "SamplingIntervalDiagnosticsDataType[]".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new NormeTra.UaBase.SamplingIntervalDiagnosticsDataTypeCollection Value
		{
			// The cast passes null through but throws InvalidCastException if the underlying value
			// holds any other type.
			get { return (NormeTra.UaBase.SamplingIntervalDiagnosticsDataTypeCollection)base.Value; }
			set { base.Value = value; }
		}

		#endregion
	}
	#endregion

	#region SamplingIntervalDiagnosticsModel Class

	/// <summary>
	/// A class that declares a variable of type "SamplingIntervalDiagnosticsType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2165, NamespaceUri = Namespaces.OpcUa)]
	public class SamplingIntervalDiagnosticsModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public SamplingIntervalDiagnosticsModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public SamplingIntervalDiagnosticsModel(SamplingIntervalDiagnosticsModel template)
			: base(template)
		{
			// These are value types, so the copy is independent of the template. With a null
			// template, every count and the interval start at zero.
			if (template != null)
			{
				this.DisabledMonitoredItemsSamplingCount = template.DisabledMonitoredItemsSamplingCount;
				this.MaxSampledMonitoredItemsCount = template.MaxSampledMonitoredItemsCount;
				this.SampledMonitoredItemsCount = template.SampledMonitoredItemsCount;
				this.SamplingInterval = template.SamplingInterval;
			}
		}
		#endregion

		#region Methods

		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "SamplingIntervalDiagnosticsDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new NormeTra.UaBase.SamplingIntervalDiagnosticsDataType Value
		{
			// The cast passes null through and throws InvalidCastException if the underlying value
			// is not a SamplingIntervalDiagnosticsDataType.
			get { return (NormeTra.UaBase.SamplingIntervalDiagnosticsDataType)base.Value; }
			set { base.Value = value; }
		}

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 DisabledMonitoredItemsSamplingCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 MaxSampledMonitoredItemsCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 SampledMonitoredItemsCount { get; set; }

		/// <summary>
		/// A named property with the type "System.Double".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.Double SamplingInterval { get; set; }
		#endregion
	}
	#endregion

	#region ServerDiagnosticsSummaryModel Class

	/// <summary>
	/// A class that declares a variable of type "ServerDiagnosticsSummaryType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2150, NamespaceUri = Namespaces.OpcUa)]
	public class ServerDiagnosticsSummaryModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public ServerDiagnosticsSummaryModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public ServerDiagnosticsSummaryModel(ServerDiagnosticsSummaryModel template)
			: base(template)
		{
			// All summary counts are UInt32 value types, so field-by-field assignment gives a
			// fully independent copy. With a null template, all counts start at zero.
			if (template != null)
			{
				this.CumulatedSessionCount = template.CumulatedSessionCount;
				this.CumulatedSubscriptionCount = template.CumulatedSubscriptionCount;
				this.CurrentSessionCount = template.CurrentSessionCount;
				this.CurrentSubscriptionCount = template.CurrentSubscriptionCount;
				this.PublishingIntervalCount = template.PublishingIntervalCount;
				this.RejectedRequestsCount = template.RejectedRequestsCount;
				this.RejectedSessionCount = template.RejectedSessionCount;
				this.SecurityRejectedRequestsCount = template.SecurityRejectedRequestsCount;
				this.SecurityRejectedSessionCount = template.SecurityRejectedSessionCount;
				this.ServerViewCount = template.ServerViewCount;
				this.SessionAbortCount = template.SessionAbortCount;
				this.SessionTimeoutCount = template.SessionTimeoutCount;
			}
		}
		#endregion

		#region Methods

		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "ServerDiagnosticsSummaryDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new NormeTra.UaBase.ServerDiagnosticsSummaryDataType Value
		{
			// The cast passes null through and throws InvalidCastException if the underlying value
			// is not a ServerDiagnosticsSummaryDataType.
			get { return (NormeTra.UaBase.ServerDiagnosticsSummaryDataType)base.Value; }
			set { base.Value = value; }
		}

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 CumulatedSessionCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 CumulatedSubscriptionCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 CurrentSessionCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 CurrentSubscriptionCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 PublishingIntervalCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 RejectedRequestsCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 RejectedSessionCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 SecurityRejectedRequestsCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 SecurityRejectedSessionCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 ServerViewCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 SessionAbortCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 SessionTimeoutCount { get; set; }
		#endregion
	}
	#endregion

	#region ServerStatusModel Class

	/// <summary>
	/// A class that declares a variable of type "ServerStatusType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2138, NamespaceUri = Namespaces.OpcUa)]
	public class ServerStatusModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public ServerStatusModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public ServerStatusModel(ServerStatusModel template)
			: base(template)
		{
			// With a null template, CurrentTime, StartTime, SecondsTillShutdown and State keep
			// their type defaults and ShutdownReason stays null.
			if (template != null)
			{
				// The BuildInfo is rebuilt from the template's rather than assigned, so the new
				// status does not share that model instance with the template.
				this.BuildInfo = new BuildInfoModel(template.BuildInfo);
				this.CurrentTime = template.CurrentTime;
				this.SecondsTillShutdown = template.SecondsTillShutdown;
				// ShutdownReason is cloned rather than shared, and a null reason stays null.
				this.ShutdownReason = (NormeTra.UaBase.LocalizedText)((NormeTra.UaBase.LocalizedText)((template.ShutdownReason == null) ? null : template.ShutdownReason.Clone()));
				this.StartTime = template.StartTime;
				this.State = template.State;
			}
			else
			{
				// With no template, an empty BuildInfo is still created, so BuildInfo is never
				// null right after construction.
				this.BuildInfo = new BuildInfoModel();
			}
		}
		#endregion

		#region Methods

		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "ServerStatusDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new NormeTra.UaBase.ServerStatusDataType Value
		{
			// The cast passes null through and throws InvalidCastException if the underlying value
			// is not a ServerStatusDataType.
			get { return (NormeTra.UaBase.ServerStatusDataType)base.Value; }
			set { base.Value = value; }
		}

		/// <summary>
		/// A named property with the type "BuildInfo".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public BuildInfoModel BuildInfo { get; set; }

		/// <summary>
		/// A named property with the type "System.DateTime".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.DateTime CurrentTime { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 SecondsTillShutdown { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.LocalizedText".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.LocalizedText ShutdownReason { get; set; }

		/// <summary>
		/// A named property with the type "System.DateTime".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.DateTime StartTime { get; set; }

		/// <summary>
		/// A named property with the type "ServerState".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServerState State { get; set; }
		#endregion
	}
	#endregion

	#region ServerVendorCapabilityModel Class

	/// <summary>
	/// A class that declares a variable of type "ServerVendorCapabilityType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2137, NamespaceUri = Namespaces.OpcUa)]
	public class ServerVendorCapabilityModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public ServerVendorCapabilityModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public ServerVendorCapabilityModel(ServerVendorCapabilityModel template)
			: base(template)
		{
		}
		#endregion
	}
	#endregion

	#region ServerVendorCapabilityModel Class

	/// <summary>
	/// A class that declares a variable of type "ServerVendorCapabilityType".
	/// </summary>
	public class ServerVendorCapabilityModel<T> : ServerVendorCapabilityModel
	{
		#region Constructors
		/// <summary>
		/// Initializes the object.
		/// </summary>
		public ServerVendorCapabilityModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public ServerVendorCapabilityModel(ServerVendorCapabilityModel<T> template)
			: base(template)
		{
			if (template != null)
			{
				// This is a plain assignment, so when T is a reference type the copy and the
				// template share one instance. Only value-type T gets an independent copy.
				this.Value = template.Value;
			}
		}
		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "T".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new T Value
		{
			// A null underlying value yields default(T): zero or false for value types, null for
			// reference types. Without the fallback, unboxing null into a value type would throw.
			// A value of any other type still throws InvalidCastException.
			get { return (T)(base.Value ?? default(T)); }
			set { base.Value = value; }
		}

		#endregion
	}
	#endregion

	#region SessionDiagnosticsArrayModel Class

	/// <summary>
	/// A class that declares a variable of type "SessionDiagnosticsArrayType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2196, NamespaceUri = Namespaces.OpcUa)]
	public class SessionDiagnosticsArrayModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public SessionDiagnosticsArrayModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public SessionDiagnosticsArrayModel(SessionDiagnosticsArrayModel template)
			: base(template)
		{
		}
		#endregion

		#region Methods

		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "SessionDiagnosticsDataType[]".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new NormeTra.UaBase.SessionDiagnosticsDataTypeCollection Value
		{
			// The cast passes null through and throws InvalidCastException if the underlying value
			// is not a SessionDiagnosticsDataTypeCollection.
			get { return (NormeTra.UaBase.SessionDiagnosticsDataTypeCollection)base.Value; }
			set { base.Value = value; }
		}

		#endregion
	}
	#endregion

	#region SessionDiagnosticsVariableModel Class

	/// <summary>
	/// A class that declares a variable of type "SessionDiagnosticsVariableType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2197, NamespaceUri = Namespaces.OpcUa)]
	public class SessionDiagnosticsVariableModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public SessionDiagnosticsVariableModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public SessionDiagnosticsVariableModel(SessionDiagnosticsVariableModel template)
			: base(template)
		{
			// With a null template, every reference-typed property stays null and the numeric and
			// time properties stay zero or default. Readers of a fresh instance must handle null
			// counters.
			if (template != null)
			{
				// ActualSessionTimeout, the DateTime fields and the UInt32 counts are value types,
				// so assignment already copies them.
				this.ActualSessionTimeout = template.ActualSessionTimeout;
				// Each ServiceCounterDataType is cloned, so updating a counter on the copy does
				// not change the template's counter. A null counter stays null.
				this.AddNodesCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.AddNodesCount == null) ? null : template.AddNodesCount.Clone()));
				this.AddReferencesCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.AddReferencesCount == null) ? null : template.AddReferencesCount.Clone()));
				this.BrowseCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.BrowseCount == null) ? null : template.BrowseCount.Clone()));
				this.BrowseNextCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.BrowseNextCount == null) ? null : template.BrowseNextCount.Clone()));
				this.CallCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.CallCount == null) ? null : template.CallCount.Clone()));
				this.ClientConnectionTime = template.ClientConnectionTime;
				// ClientDescription is cloned like the counters, and null is preserved.
				this.ClientDescription = (NormeTra.UaBase.ApplicationDescription)((NormeTra.UaBase.ApplicationDescription)((template.ClientDescription == null) ? null : template.ClientDescription.Clone()));
				this.ClientLastContactTime = template.ClientLastContactTime;
				this.CreateMonitoredItemsCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.CreateMonitoredItemsCount == null) ? null : template.CreateMonitoredItemsCount.Clone()));
				this.CreateSubscriptionCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.CreateSubscriptionCount == null) ? null : template.CreateSubscriptionCount.Clone()));
				this.CurrentMonitoredItemsCount = template.CurrentMonitoredItemsCount;
				this.CurrentPublishRequestsInQueue = template.CurrentPublishRequestsInQueue;
				this.CurrentSubscriptionsCount = template.CurrentSubscriptionsCount;
				this.DeleteMonitoredItemsCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.DeleteMonitoredItemsCount == null) ? null : template.DeleteMonitoredItemsCount.Clone()));
				this.DeleteNodesCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.DeleteNodesCount == null) ? null : template.DeleteNodesCount.Clone()));
				this.DeleteReferencesCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.DeleteReferencesCount == null) ? null : template.DeleteReferencesCount.Clone()));
				this.DeleteSubscriptionsCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.DeleteSubscriptionsCount == null) ? null : template.DeleteSubscriptionsCount.Clone()));
				// String.Clone returns the same instance, so this equals a plain assignment. The
				// null check only avoids calling Clone on null.
				this.EndpointUrl = (template.EndpointUrl == null) ? null : (string)template.EndpointUrl.Clone();
				this.HistoryReadCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.HistoryReadCount == null) ? null : template.HistoryReadCount.Clone()));
				this.HistoryUpdateCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.HistoryUpdateCount == null) ? null : template.HistoryUpdateCount.Clone()));
				// Clone on an array is shallow. The copy gets its own array, so replacing an entry
				// does not touch the template, but the string elements are the same instances.
				// That is harmless because strings are immutable.
				this.LocaleIds = (template.LocaleIds == null) ? null : (string[])template.LocaleIds.Clone();
				this.MaxResponseMessageSize = template.MaxResponseMessageSize;
				this.ModifyMonitoredItemsCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.ModifyMonitoredItemsCount == null) ? null : template.ModifyMonitoredItemsCount.Clone()));
				this.ModifySubscriptionCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.ModifySubscriptionCount == null) ? null : template.ModifySubscriptionCount.Clone()));
				this.PublishCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.PublishCount == null) ? null : template.PublishCount.Clone()));
				this.QueryFirstCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.QueryFirstCount == null) ? null : template.QueryFirstCount.Clone()));
				this.QueryNextCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.QueryNextCount == null) ? null : template.QueryNextCount.Clone()));
				this.ReadCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.ReadCount == null) ? null : template.ReadCount.Clone()));
				this.RegisterNodesCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.RegisterNodesCount == null) ? null : template.RegisterNodesCount.Clone()));
				this.RepublishCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.RepublishCount == null) ? null : template.RepublishCount.Clone()));
				this.ServerUri = (template.ServerUri == null) ? null : (string)template.ServerUri.Clone();
				// SessionId is cloned, and a null id stays null.
				this.SessionId = (NormeTra.UaBase.NodeId)((NormeTra.UaBase.NodeId)((template.SessionId == null) ? null : template.SessionId.Clone()));
				this.SessionName = (template.SessionName == null) ? null : (string)template.SessionName.Clone();
				this.SetMonitoringModeCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.SetMonitoringModeCount == null) ? null : template.SetMonitoringModeCount.Clone()));
				this.SetPublishingModeCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.SetPublishingModeCount == null) ? null : template.SetPublishingModeCount.Clone()));
				this.SetTriggeringCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.SetTriggeringCount == null) ? null : template.SetTriggeringCount.Clone()));
				this.TotalRequestCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.TotalRequestCount == null) ? null : template.TotalRequestCount.Clone()));
				this.TransferSubscriptionsCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.TransferSubscriptionsCount == null) ? null : template.TransferSubscriptionsCount.Clone()));
				this.TranslateBrowsePathsToNodeIdsCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.TranslateBrowsePathsToNodeIdsCount == null) ? null : template.TranslateBrowsePathsToNodeIdsCount.Clone()));
				this.UnauthorizedRequestCount = template.UnauthorizedRequestCount;
				this.UnregisterNodesCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.UnregisterNodesCount == null) ? null : template.UnregisterNodesCount.Clone()));
				this.WriteCount = (NormeTra.UaBase.ServiceCounterDataType)((NormeTra.UaBase.ServiceCounterDataType)((template.WriteCount == null) ? null : template.WriteCount.Clone()));
			}
		}
		#endregion

		#region Methods

		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "SessionDiagnosticsDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new NormeTra.UaBase.SessionDiagnosticsDataType Value
		{
			// The cast passes null through and throws InvalidCastException if the underlying value
			// is not a SessionDiagnosticsDataType.
			get { return (NormeTra.UaBase.SessionDiagnosticsDataType)base.Value; }
			set { base.Value = value; }
		}

		/// <summary>
		/// A named property with the type "System.Double".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.Double ActualSessionTimeout { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType AddNodesCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType AddReferencesCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType BrowseCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType BrowseNextCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType CallCount { get; set; }

		/// <summary>
		/// A named property with the type "System.DateTime".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.DateTime ClientConnectionTime { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ApplicationDescription".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ApplicationDescription ClientDescription { get; set; }

		/// <summary>
		/// A named property with the type "System.DateTime".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.DateTime ClientLastContactTime { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType CreateMonitoredItemsCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType CreateSubscriptionCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 CurrentMonitoredItemsCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 CurrentPublishRequestsInQueue { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 CurrentSubscriptionsCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType DeleteMonitoredItemsCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType DeleteNodesCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType DeleteReferencesCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType DeleteSubscriptionsCount { get; set; }

		/// <summary>
		/// A named property with the type "System.String".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.String EndpointUrl { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType HistoryReadCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType HistoryUpdateCount { get; set; }

		/// <summary>
		/// A named property with the type "System.String[]".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.String[] LocaleIds { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 MaxResponseMessageSize { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType ModifyMonitoredItemsCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType ModifySubscriptionCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType PublishCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType QueryFirstCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType QueryNextCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType ReadCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType RegisterNodesCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType RepublishCount { get; set; }

		/// <summary>
		/// A named property with the type "System.String".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.String ServerUri { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.NodeId".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.NodeId SessionId { get; set; }

		/// <summary>
		/// A named property with the type "System.String".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.String SessionName { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType SetMonitoringModeCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType SetPublishingModeCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType SetTriggeringCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType TotalRequestCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType TransferSubscriptionsCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType TranslateBrowsePathsToNodeIdsCount { get; set; }

		/// <summary>
		/// A named property with the type "System.UInt32".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public System.UInt32 UnauthorizedRequestCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType UnregisterNodesCount { get; set; }

		/// <summary>
		/// A named property with the type "NormeTra.UaBase.ServiceCounterDataType".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa)]
		public NormeTra.UaBase.ServiceCounterDataType WriteCount { get; set; }
		#endregion
	}
	#endregion

	#region SessionSecurityDiagnosticsArrayModel Class

	/// <summary>
	/// A class that declares a variable of type "SessionSecurityDiagnosticsArrayType".
	/// </summary>
	[UaTypeDefinition(NodeId = 2243, NamespaceUri = Namespaces.OpcUa)]
	public class SessionSecurityDiagnosticsArrayModel : BaseDataVariableModel
	{
		#region Constructors

		/// <summary>
		/// Initializes the object.
		/// </summary>
		public SessionSecurityDiagnosticsArrayModel()
			: this(null)
		{
		}

		/// <summary>
		/// Intializes the object.
		/// </summary>
		public SessionSecurityDiagnosticsArrayModel(SessionSecurityDiagnosticsArrayModel template)
			: base(template)
		{
		}
		#endregion

		#region Methods

		#endregion

		#region Properties

		/// <summary>
		/// A named variable with the type "SessionSecurityDiagnosticsDataType[]".
		/// </summary>
		[UaInstanceDeclaration(NamespaceUri = Namespaces.OpcUa, IsValue = true)]
		public new NormeTra.UaBase.SessionSecurityDiagnosticsDataTypeCollection Value
		{
			// The cast passes null through and throws InvalidCastException if the underlying value
			// is not a SessionSecurityDiagnosticsDataTypeCollection.
			get { return (NormeTra.UaBase.SessionSecurityDiagnosticsDataTypeCollection)base.Value; }
			set { base.Value = value; }
		}

		#endregion
	}
	#endregion
}
