// Stand-in for the SDK base (NormeTra.UaBase): node ids of the standard Methods (OPC UA specification, namespace 0) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The ids of the standard Methods used by the server; the server resolves them with its
    /// namespace table (ToNodeId).
    /// </summary>
    public static class MethodIds
    {
        public static readonly ExpandedNodeId ConditionType_ConditionRefresh = new ExpandedNodeId(new NodeId(3875u, 0));
        public static readonly ExpandedNodeId ConditionType_ConditionRefresh2 = new ExpandedNodeId(new NodeId(12912u, 0));
        public static readonly ExpandedNodeId TrustListType_OpenWithMasks = new ExpandedNodeId(new NodeId(12543u, 0));
        public static readonly ExpandedNodeId TrustListType_CloseAndUpdate = new ExpandedNodeId(new NodeId(12546u, 0));
        public static readonly ExpandedNodeId TrustListType_AddCertificate = new ExpandedNodeId(new NodeId(12548u, 0));
        public static readonly ExpandedNodeId TrustListType_RemoveCertificate = new ExpandedNodeId(new NodeId(12550u, 0));
    }
}
