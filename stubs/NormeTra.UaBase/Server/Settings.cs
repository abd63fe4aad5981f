// Stand-in for the SDK base (NormeTra.UaBase): configuration extensions of a server application (session and subscription limits). Zero means "not set".
namespace NormeTra.UaBase
{
    /// <summary>
    /// The session limits a server application may configure.
    /// </summary>
    public class SessionSettings
    {
        public uint MaxRequestAge { get; set; }
        public uint MaxSessionCount { get; set; }
        public uint MinSessionTimeout { get; set; }
        public uint MaxSessionTimeout { get; set; }
        public uint MinNonceLength { get; set; }
        public bool DisableNonceLengthCheck { get; set; }
        public uint MaxNodesPerBrowse { get; set; }
        public uint MaxNodesPerTranslateBrowsePathsToNodeIds { get; set; }
        public uint MaxNodesPerRead { get; set; }
        public uint MaxNodesPerWrite { get; set; }
        public uint MaxNodesPerMethodCall { get; set; }
        public uint MaxNodesPerHistoryDataRead { get; set; }
        public uint MaxNodesPerHistoryDataUpdate { get; set; }
        public uint MaxNodesPerHistoryEventRead { get; set; }
        public uint MaxNodesPerHistoryEventUpdate { get; set; }
        public uint MaxMonitoredItemsPerCall { get; set; }
        public uint MaxNodesPerNodeManagement { get; set; }
        public uint MaxNodesPerRegisterNodes { get; set; }
        public uint MaxBrowseContinuationPoints { get; set; }
        public uint MaxHistoryContinuationPoints { get; set; }
        public uint MaxQueryContinuationPoints { get; set; }
        public uint MaxHistoryDataValuesPerRead { get; set; }
        public uint MaxHistoryEventsPerRead { get; set; }
    }

    /// <summary>
    /// The subscription limits a server application may configure.
    /// </summary>
    public class SubscriptionSettings
    {
        public uint MaxNotificationsPerPublish { get; set; }
        public uint MaxSubscriptionCount { get; set; }
        public uint MaxSubscriptionsPerSession { get; set; }
        public uint MaxPublishRequestCount { get; set; }
        public uint PublishingIntervalResolution { get; set; }
        public uint MinPublishingInterval { get; set; }
        public uint MaxPublishingInterval { get; set; }
        public uint MinKeepAliveInterval { get; set; }
        public uint MaxKeepAliveInterval { get; set; }
        public uint MinLifetime { get; set; }
        public uint MaxLifetime { get; set; }
        public uint MaxMessageQueueSize { get; set; }
        public uint MaxDataValueQueueSize { get; set; }
        public uint MinEventQueueSize { get; set; }
        public uint MaxEventQueueSize { get; set; }
    }
}
