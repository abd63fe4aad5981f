// Stand-in for the SDK base (NormeTra.UaBase): the standard namespace URIs (OPC UA specification).
namespace NormeTra.UaBase
{
    /// <summary>
    /// The namespace URIs defined by the specification.
    /// </summary>
    public static class Namespaces
    {
        /// <summary>
        /// The URI of namespace 0.
        /// </summary>
        public const string OpcUa = "http://opcfoundation.org/UA/";
    }
}
