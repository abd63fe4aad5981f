// Stand-in for the SDK base (NormeTra.UaBase): numeric ids of standard ObjectTypes (OPC UA specification, namespace 0) used as constants.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The numeric identifiers of standard ObjectTypes, for use in attributes.
    /// </summary>
    public static class ObjectTypes
    {
        public const uint ServerCapabilitiesType = 2013;
        public const uint ServerDiagnosticsType = 2020;
        public const uint SessionsDiagnosticsSummaryType = 2026;
        public const uint SessionDiagnosticsObjectType = 2029;
        public const uint ServerRedundancyType = 2034;
        public const uint TransparentRedundancyType = 2036;
        public const uint NonTransparentRedundancyType = 2039;
        public const uint StateMachineType = 2299;
        public const uint HistoryServerCapabilitiesType = 2330;
        public const uint FiniteStateMachineType = 2771;
        public const uint AlarmConditionType = 2915;
        public const uint ExclusiveLimitStateMachineType = 9318;
        public const uint ExclusiveLimitAlarmType = 9341;
        public const uint OperationLimitsType = 11564;
        public const uint NamespaceMetadataType = 11616;
        public const uint NamespacesType = 11645;
        public const uint TrustListType = 12522;
        public const uint ServerConfigurationType = 12581;
    }
}
