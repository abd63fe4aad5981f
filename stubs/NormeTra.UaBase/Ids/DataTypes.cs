// Stand-in for the SDK base (NormeTra.UaBase): numeric ids of standard DataTypes (OPC UA specification, namespace 0) used as constants.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The numeric identifiers of the service request DataTypes, for use in switch statements.
    /// </summary>
    public static class DataTypes
    {
        public const uint BrowseRequest = 525;
        public const uint BrowseNextRequest = 531;
        public const uint TranslateBrowsePathsToNodeIdsRequest = 552;
        public const uint QueryFirstRequest = 613;
        public const uint QueryNextRequest = 619;
        public const uint ReadRequest = 629;
        public const uint HistoryReadRequest = 662;
        public const uint WriteRequest = 671;
        public const uint HistoryUpdateRequest = 698;
        public const uint CallRequest = 710;
        public const uint CreateMonitoredItemsRequest = 749;
        public const uint ModifyMonitoredItemsRequest = 761;
        public const uint SetMonitoringModeRequest = 767;
        public const uint DeleteMonitoredItemsRequest = 779;
        public const uint PublishRequest = 824;
    }
}
