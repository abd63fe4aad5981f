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
	public static class MethodIds
	{
		public static readonly ExpandedNodeId Server_Trace_Configure = new ExpandedNodeId("Server.Trace.Configure", "http://normetra.com/schemas/uaserver/model");

		public static readonly ExpandedNodeId Server_Trace_SetTraceLevel = new ExpandedNodeId("Server.Trace.SetTraceLevel", "http://normetra.com/schemas/uaserver/model");
	}
	#pragma warning restore 1591
}
