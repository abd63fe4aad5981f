// Stand-in for the SDK base (NormeTra.UaBase): numeric ids of standard nodes (OPC UA specification, namespace 0) used as constants.
namespace NormeTra.UaBase
{
    /// <summary>
    /// Numeric identifiers of standard nodes.
    /// </summary>
    public static class Constants
    {
        public const uint AcknowledgeableConditionType_NumericId = 2881;
    }
}
