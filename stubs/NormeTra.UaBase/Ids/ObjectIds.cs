// Stand-in for the SDK base (NormeTra.UaBase): node ids of the standard Objects (OPC UA specification, namespace 0) that this project uses.
namespace NormeTra.UaBase
{
    /// <summary>
    /// The NodeIds of the standard Objects used by the server.
    /// </summary>
    public static class ObjectIds
    {
        public static readonly NodeId ModellingRule_Mandatory = new NodeId(78u, 0);
        public static readonly NodeId ModellingRule_MandatoryShared = new NodeId(79u, 0);
        public static readonly NodeId ModellingRule_Optional = new NodeId(80u, 0);
        public static readonly NodeId ModellingRule_ExposesItsArray = new NodeId(83u, 0);
        public static readonly NodeId ModellingRule_OptionalPlaceholder = new NodeId(11508u, 0);
        public static readonly NodeId ModellingRule_MandatoryPlaceholder = new NodeId(11510u, 0);

        public static readonly NodeId ObjectsFolder = new NodeId(85u, 0);
        public static readonly NodeId XmlSchema_TypeSystem = new NodeId(92u, 0);
        public static readonly NodeId OPCBinarySchema_TypeSystem = new NodeId(93u, 0);

        public static readonly NodeId Server = new NodeId(2253u, 0);
        public static readonly NodeId Server_ServerDiagnostics = new NodeId(2274u, 0);
        public static readonly NodeId Server_VendorServerInfo = new NodeId(2295u, 0);
        public static readonly NodeId Server_ServerCapabilities_ModellingRules = new NodeId(2996u, 0);
        public static readonly NodeId Server_ServerCapabilities_AggregateFunctions = new NodeId(2997u, 0);
        public static readonly NodeId Server_ServerDiagnostics_SessionsDiagnosticsSummary = new NodeId(3706u, 0);
        public static readonly NodeId HistoryServerCapabilities_AggregateFunctions = new NodeId(11201u, 0);

        public static readonly NodeId ServerConfiguration = new NodeId(12637u, 0);
        public static readonly NodeId ServerConfiguration_CertificateGroups_DefaultApplicationGroup = new NodeId(14156u, 0);
        public static readonly NodeId ServerConfiguration_CertificateGroups_DefaultApplicationGroup_TrustList = new NodeId(12642u, 0);

        public static readonly NodeId AggregateFunction_Interpolative = new NodeId(2341u, 0);
        public static readonly NodeId AggregateFunction_Average = new NodeId(2342u, 0);
        public static readonly NodeId AggregateFunction_TimeAverage = new NodeId(2343u, 0);
        public static readonly NodeId AggregateFunction_Total = new NodeId(2344u, 0);
        public static readonly NodeId AggregateFunction_Minimum = new NodeId(2346u, 0);
        public static readonly NodeId AggregateFunction_Maximum = new NodeId(2347u, 0);
        public static readonly NodeId AggregateFunction_MinimumActualTime = new NodeId(2348u, 0);
        public static readonly NodeId AggregateFunction_MaximumActualTime = new NodeId(2349u, 0);
        public static readonly NodeId AggregateFunction_Range = new NodeId(2350u, 0);
        public static readonly NodeId AggregateFunction_AnnotationCount = new NodeId(2351u, 0);
        public static readonly NodeId AggregateFunction_Count = new NodeId(2352u, 0);
        public static readonly NodeId AggregateFunction_NumberOfTransitions = new NodeId(2355u, 0);
        public static readonly NodeId AggregateFunction_Start = new NodeId(2357u, 0);
        public static readonly NodeId AggregateFunction_End = new NodeId(2358u, 0);
        public static readonly NodeId AggregateFunction_Delta = new NodeId(2359u, 0);
        public static readonly NodeId AggregateFunction_DurationGood = new NodeId(2360u, 0);
        public static readonly NodeId AggregateFunction_DurationBad = new NodeId(2361u, 0);
        public static readonly NodeId AggregateFunction_PercentGood = new NodeId(2362u, 0);
        public static readonly NodeId AggregateFunction_PercentBad = new NodeId(2363u, 0);
        public static readonly NodeId AggregateFunction_WorstQuality = new NodeId(2364u, 0);
        public static readonly NodeId AggregateFunction_TimeAverage2 = new NodeId(11285u, 0);
        public static readonly NodeId AggregateFunction_Minimum2 = new NodeId(11286u, 0);
        public static readonly NodeId AggregateFunction_Maximum2 = new NodeId(11287u, 0);
        public static readonly NodeId AggregateFunction_Range2 = new NodeId(11288u, 0);
        public static readonly NodeId AggregateFunction_WorstQuality2 = new NodeId(11292u, 0);
        public static readonly NodeId AggregateFunction_Total2 = new NodeId(11304u, 0);
        public static readonly NodeId AggregateFunction_MinimumActualTime2 = new NodeId(11305u, 0);
        public static readonly NodeId AggregateFunction_MaximumActualTime2 = new NodeId(11306u, 0);
        public static readonly NodeId AggregateFunction_DurationInStateZero = new NodeId(11307u, 0);
        public static readonly NodeId AggregateFunction_DurationInStateNonZero = new NodeId(11308u, 0);
        public static readonly NodeId AggregateFunction_StandardDeviationSample = new NodeId(11426u, 0);
        public static readonly NodeId AggregateFunction_VarianceSample = new NodeId(11427u, 0);
        public static readonly NodeId AggregateFunction_StandardDeviationPopulation = new NodeId(11428u, 0);
        public static readonly NodeId AggregateFunction_VariancePopulation = new NodeId(11429u, 0);
        public static readonly NodeId AggregateFunction_StartBound = new NodeId(11505u, 0);
        public static readonly NodeId AggregateFunction_EndBound = new NodeId(11506u, 0);
        public static readonly NodeId AggregateFunction_DeltaBounds = new NodeId(11507u, 0);

        public static readonly NodeId ShelvedStateMachineType_Unshelved = new NodeId(2930u, 0);
        public static readonly NodeId ShelvedStateMachineType_TimedShelved = new NodeId(2932u, 0);
        public static readonly NodeId ShelvedStateMachineType_OneShotShelved = new NodeId(2933u, 0);
        public static readonly NodeId ShelvedStateMachineType_UnshelvedToTimedShelved = new NodeId(2935u, 0);
        public static readonly NodeId ShelvedStateMachineType_UnshelvedToOneShotShelved = new NodeId(2936u, 0);
        public static readonly NodeId ShelvedStateMachineType_TimedShelvedToUnshelved = new NodeId(2940u, 0);
        public static readonly NodeId ShelvedStateMachineType_TimedShelvedToOneShotShelved = new NodeId(2942u, 0);
        public static readonly NodeId ShelvedStateMachineType_OneShotShelvedToUnshelved = new NodeId(2943u, 0);
        public static readonly NodeId ShelvedStateMachineType_OneShotShelvedToTimedShelved = new NodeId(2945u, 0);

        public static readonly NodeId ExclusiveLimitStateMachineType_HighHigh = new NodeId(Objects.ExclusiveLimitStateMachineType_HighHigh, 0);
        public static readonly NodeId ExclusiveLimitStateMachineType_High = new NodeId(Objects.ExclusiveLimitStateMachineType_High, 0);
        public static readonly NodeId ExclusiveLimitStateMachineType_Low = new NodeId(Objects.ExclusiveLimitStateMachineType_Low, 0);
        public static readonly NodeId ExclusiveLimitStateMachineType_LowLow = new NodeId(Objects.ExclusiveLimitStateMachineType_LowLow, 0);
        public static readonly NodeId ExclusiveLimitStateMachineType_LowLowToLow = new NodeId(9337u, 0);
        public static readonly NodeId ExclusiveLimitStateMachineType_LowToLowLow = new NodeId(9338u, 0);
        public static readonly NodeId ExclusiveLimitStateMachineType_HighHighToHigh = new NodeId(9339u, 0);
        public static readonly NodeId ExclusiveLimitStateMachineType_HighToHighHigh = new NodeId(9340u, 0);
    }
}
