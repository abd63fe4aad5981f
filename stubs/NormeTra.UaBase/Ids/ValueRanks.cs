// Stand-in for the SDK base (NormeTra.UaBase): the ValueRank values (OPC UA specification, Part 3).
namespace NormeTra.UaBase
{
    /// <summary>
    /// The special values of the ValueRank attribute.
    /// </summary>
    public static class ValueRanks
    {
        public const int Any = -2;
        public const int Scalar = -1;
        public const int OneDimension = 1;
    }
}
