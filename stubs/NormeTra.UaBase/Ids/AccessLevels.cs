// Stand-in for the SDK base (NormeTra.UaBase): the AccessLevel bits (OPC UA specification, Part 3).
namespace NormeTra.UaBase
{
    /// <summary>
    /// The bits of the AccessLevel and UserAccessLevel attributes.
    /// </summary>
    public static class AccessLevels
    {
        public const byte CurrentRead = 0x01;
        public const byte CurrentWrite = 0x02;
        public const byte HistoryRead = 0x04;
        public const byte HistoryWrite = 0x08;
    }
}
