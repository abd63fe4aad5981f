// Stand-in for the SDK base (NormeTra.UaBase): node ids of the standard VariableTypes (OPC UA specification, namespace 0) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The NodeIds of the standard VariableTypes used by the server.
    /// </summary>
    public static class VariableTypeIds
    {
        public static readonly NodeId BaseVariableType = new NodeId(62u, 0);
        public static readonly NodeId BaseDataVariableType = new NodeId(63u, 0);
        public static readonly NodeId PropertyType = new NodeId(68u, 0);
        public static readonly NodeId DataTypeDescriptionType = new NodeId(69u, 0);
        public static readonly NodeId DataTypeDictionaryType = new NodeId(72u, 0);
        public static readonly NodeId SubscriptionDiagnosticsType = new NodeId(2172u, 0);
    }
}
