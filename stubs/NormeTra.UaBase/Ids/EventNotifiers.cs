// Stand-in for the SDK base (NormeTra.UaBase): the EventNotifier bits (OPC UA specification, Part 3).
namespace NormeTra.UaBase
{
    /// <summary>
    /// The bits of the EventNotifier attribute.
    /// </summary>
    public static class EventNotifiers
    {
        public const byte SubscribeToEvents = 0x01;
    }

    /// <summary>
    /// The bits of the EventNotifier attribute.
    /// </summary>
    public static class EventNotifierTypes
    {
        public const byte SubscribeToEvents = 0x01;
        public const byte HistoryRead = 0x04;
        public const byte HistoryWrite = 0x08;
    }
}
