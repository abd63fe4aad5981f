// Stand-in for the SDK base (NormeTra.UaBase): node ids of the standard ReferenceTypes (OPC UA specification, namespace 0) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The NodeIds of the standard ReferenceTypes used by the server.
    /// </summary>
    public static class ReferenceTypeIds
    {
        public static readonly NodeId References = new NodeId(31u, 0);
        public static readonly NodeId NonHierarchicalReferences = new NodeId(32u, 0);
        public static readonly NodeId HierarchicalReferences = new NodeId(33u, 0);
        public static readonly NodeId HasChild = new NodeId(34u, 0);
        public static readonly NodeId Organizes = new NodeId(35u, 0);
        public static readonly NodeId HasModellingRule = new NodeId(37u, 0);
        public static readonly NodeId HasEncoding = new NodeId(38u, 0);
        public static readonly NodeId HasDescription = new NodeId(39u, 0);
        public static readonly NodeId HasTypeDefinition = new NodeId(40u, 0);
        public static readonly NodeId Aggregates = new NodeId(44u, 0);
        public static readonly NodeId HasSubtype = new NodeId(45u, 0);
        public static readonly NodeId HasProperty = new NodeId(46u, 0);
        public static readonly NodeId HasComponent = new NodeId(47u, 0);
        public static readonly NodeId HasNotifier = new NodeId(48u, 0);
    }
}
