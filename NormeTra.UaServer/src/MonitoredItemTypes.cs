namespace NormeTra.UaServer.Subscriptions
{
    /// <summary>
    /// The kinds of monitored items by the names the subscription services use.
    /// </summary>
    public static class MonitoredItemTypes
    {
        /// <summary>
        /// A monitored item on an attribute of a node (data changes).
        /// </summary>
        public const MonitoredItemType DataItem = MonitoredItemType.Data;
    }
}
