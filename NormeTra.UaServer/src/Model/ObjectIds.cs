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
	public static class ObjectIds
	{
		public static readonly ExpandedNodeId Server_Trace = new ExpandedNodeId("Server.Trace", "http://normetra.com/schemas/uaserver/model");
	}
	#pragma warning restore 1591
}
