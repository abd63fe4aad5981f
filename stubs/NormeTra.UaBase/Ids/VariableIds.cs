// Stand-in for the SDK base (NormeTra.UaBase): node ids of the standard Variables (OPC UA specification, namespace 0) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The NodeIds of the standard Variables used by the server.
    /// </summary>
    public static class VariableIds
    {
        public static readonly NodeId Server_ServerCapabilities_ServerProfileArray = new NodeId(2269u, 0);
        public static readonly NodeId Server_ServerCapabilities_LocaleIdArray = new NodeId(2271u, 0);
        public static readonly NodeId Server_ServerCapabilities_MaxBrowseContinuationPoints = new NodeId(2735u, 0);
        public static readonly NodeId Server_ServerCapabilities_MaxQueryContinuationPoints = new NodeId(2736u, 0);
        public static readonly NodeId Server_ServerCapabilities_MaxHistoryContinuationPoints = new NodeId(2737u, 0);
        public static readonly NodeId Server_ServerCapabilities_MaxArrayLength = new NodeId(11702u, 0);
        public static readonly NodeId Server_ServerCapabilities_MaxStringLength = new NodeId(11703u, 0);
        public static readonly NodeId Server_ServerCapabilities_MaxByteStringLength = new NodeId(12911u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerRead = new NodeId(11705u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerWrite = new NodeId(11707u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerMethodCall = new NodeId(11709u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerBrowse = new NodeId(11710u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerRegisterNodes = new NodeId(11711u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerTranslateBrowsePathsToNodeIds = new NodeId(11712u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerNodeManagement = new NodeId(11713u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxMonitoredItemsPerCall = new NodeId(11714u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryReadData = new NodeId(12165u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryReadEvents = new NodeId(12166u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryUpdateData = new NodeId(12167u, 0);
        public static readonly NodeId Server_ServerCapabilities_OperationLimits_MaxNodesPerHistoryUpdateEvents = new NodeId(12168u, 0);

        public static readonly NodeId Server_ServerDiagnostics_SamplingIntervalDiagnosticsArray = new NodeId(2289u, 0);
        public static readonly NodeId Server_ServerDiagnostics_SubscriptionDiagnosticsArray = new NodeId(2290u, 0);
        public static readonly NodeId Server_ServerDiagnostics_EnabledFlag = new NodeId(2294u, 0);
        public static readonly NodeId Server_ServerDiagnostics_SessionsDiagnosticsSummary_SessionSecurityDiagnosticsArray = new NodeId(3708u, 0);

        public static readonly NodeId Server_GetMonitoredItems_OutputArguments = new NodeId(11494u, 0);

        public static readonly NodeId SubscriptionDiagnosticsType_EventQueueOverFlowCount = new NodeId(8902u, 0);
    }
}
