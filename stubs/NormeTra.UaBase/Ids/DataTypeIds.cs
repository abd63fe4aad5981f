// Stand-in for the SDK base (NormeTra.UaBase): node ids of the standard DataTypes (OPC UA specification, namespace 0) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The NodeIds of the standard DataTypes used by the server.
    /// </summary>
    public static class DataTypeIds
    {
        public static readonly NodeId Boolean = new NodeId(1u, 0);
        public static readonly NodeId UInt32 = new NodeId(7u, 0);
        public static readonly NodeId Double = new NodeId(11u, 0);
        public static readonly NodeId String = new NodeId(12u, 0);
        public static readonly NodeId ByteString = new NodeId(15u, 0);
        public static readonly NodeId Structure = new NodeId(22u, 0);
        public static readonly NodeId BaseDataType = new NodeId(24u, 0);
        public static readonly NodeId Enumeration = new NodeId(29u, 0);
        public static readonly NodeId Argument = new NodeId(296u, 0);
        public static readonly NodeId AnonymousIdentityToken = new NodeId(321u, 0);
        public static readonly NodeId UserNameIdentityToken = new NodeId(322u, 0);
        public static readonly NodeId X509IdentityToken = new NodeId(325u, 0);
        public static readonly NodeId EnumValueType = new NodeId(7594u, 0);
        public static readonly NodeId Union = new NodeId(12756u, 0);
    }
}
