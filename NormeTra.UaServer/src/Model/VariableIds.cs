#region Using directives


using NormeTra.UaBase;

#endregion

namespace NormeTra.UaServer.Model
{
	#pragma warning disable 1591

	/// <summary>
	/// A class that declares constants for NodeIds uses in the model.
	/// </summary>
    [System.CodeDom.Compiler.GeneratedCode("UaModeler", "1.4.2")]
	public static class VariableIds
	{
		public static readonly ExpandedNodeId TraceLevel_EnumStrings = new ExpandedNodeId(6010u, "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_Configure_InputArguments = new ExpandedNodeId("Server.Trace.Configure.InputArguments", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_DefaultTraceLevel = new ExpandedNodeId("Server.Trace.DefaultTraceLevel", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_FastTrace = new ExpandedNodeId("Server.Trace.FastTrace", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_MasterTraceEnabled = new ExpandedNodeId("Server.Trace.MasterTraceEnabled", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_MaxEntriesPerLog = new ExpandedNodeId("Server.Trace.MaxEntriesPerLog", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_MaxLogFileBackups = new ExpandedNodeId("Server.Trace.MaxLogFileBackups", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_SetTraceLevel_InputArguments = new ExpandedNodeId("Server.Trace.SetTraceLevel.InputArguments", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_TraceFilePath = new ExpandedNodeId("Server.Trace.TraceFilePath", "http://normetra.com/schemas/uaserver/model");
	}
	#pragma warning restore 1591
}
